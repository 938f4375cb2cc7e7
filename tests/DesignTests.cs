/*
 * Hosts Comm on a Form design surface and checks that it finds its form, will not open a port, and
 * hides its EOF properties from the designer.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Comm64;
using Xunit;

namespace Comm64.Tests {
    public class DesignTests 
{
        [Fact]
        public void OnADesignSurfaceCommKnowsItsFormOpensNothingAndHidesEof() 
{
            var surface = new DesignSurface(typeof(Form));
            var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
            var comm = (Comm)host.CreateComponent(typeof(Comm));
            Assert.Same(host.RootComponent, comm.ParentForm);
            // In the designer, setting PortOpen leaves the port closed instead of throwing.
            comm.PortOpen = true;
            Assert.False(comm.PortOpen);
            // TypeDescriptor returns the designer-filtered property set, so the EOF entries are
            // missing while Settings remains.
            var properties = TypeDescriptor.GetProperties(comm);
            Assert.Null(properties["EOFEnable"]);
            Assert.Null(properties["EOFChar"]);
            Assert.NotNull(properties["Settings"]);
        }
    }
}
