using System.Drawing;
using System.Windows.Forms;

namespace Comm64 {
    /// <summary>
    /// The dialog Check_tVersion shows. Its art is a blank placeholder.
    /// </summary>
    public class FormIcon:Form 
{
        public FormIcon() 
{
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(256, 256);
            Controls.Add(new PictureBox { Dock = DockStyle.Fill });
        }
    }
}
