using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Comm64 {
    [Designer(typeof(CommDesigner))]
    public partial class Comm 
{
        /// <summary>
        /// A designer asks its own PostFilterProperties, never the component's; this one hands the
        /// list on to Comm's.
        /// </summary>
        internal class CommDesigner:ComponentDesigner 
{
            protected override void PostFilterProperties(IDictionary properties) 
{
                base.PostFilterProperties(properties);
                ((Comm)Component).PostFilterProperties(properties);
            }
        }
    }
}
