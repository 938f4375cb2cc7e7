/*
 * Opens COM1 and COM2 when the form loads and closes both when it starts closing. The send button
 * writes the text box through comm1, and comm2's OnComm handler reads comm2.CommEvent to choose
 * what to append to the read-only box. Both components are held in the components container, so
 * disposing the form disposes them too.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Comm64;

namespace Example {
    /// <summary>
    /// Two Comm components on the two ends of one cable: what is typed is sent from COM1, and
    /// what COM2 receives, or sees happen, is shown below.
    /// </summary>
    public class FormMain:Form 
{
        private readonly IContainer components = new Container();
        private readonly Comm comm1;
        private readonly Comm comm2;
        private readonly TextBox textSend = new TextBox { Dock = DockStyle.Top };
        private readonly Button buttonSend = new Button { Text = "Send from COM1", Dock = DockStyle.Top };
        private readonly TextBox textReceived = new TextBox 
{
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill
        };

        public FormMain() 
{
            Text = "Comm64 example: COM1 to COM2";
            ClientSize = new Size(420, 300);
            // Docking is laid out from the last control added back to the first. So textSend takes
            // the top edge, buttonSend goes under it, and textReceived, added first, fills what is
            // left.
            Controls.Add(textReceived);
            Controls.Add(buttonSend);
            Controls.Add(textSend);
            // Made here, after the form has set up the UI thread's context, so that OnComm is
            // raised on the UI thread.
            comm1 = new Comm { CommPort = 1 };
            comm2 = new Comm { CommPort = 2 };
            components.Add(comm1);
            components.Add(comm2);
            comm2.OnComm += Comm2_OnComm;
            buttonSend.Click += (sender, e) => comm1.Output = textSend.Text;
            Load += (sender, e) => 
{
                comm1.PortOpen = true;
                comm2.PortOpen = true;
            };
            FormClosing += (sender, e) => 
{
                comm1.PortOpen = false;
                comm2.PortOpen = false;
            };
        }

        private void Comm2_OnComm() 
{
            // Code 2 appends the received text unchanged. Codes 3, 4 and 5 each show one modem
            // line's holding state in brackets, and any other code is shown by its number.
            switch (comm2.CommEvent) 
{
                case 2:
                    textReceived.AppendText(comm2.Input);
                    break;
                case 3:
                    ShowLine("CTS " + comm2.CTSHolding);
                    break;
                case 4:
                    ShowLine("DSR " + comm2.DSRHolding);
                    break;
                case 5:
                    ShowLine("CD " + comm2.CDHolding);
                    break;
                default:
                    ShowLine("event " + comm2.CommEvent);
                    break;
            }
        }

        private void ShowLine(string text) 
{
            textReceived.AppendText(Environment.NewLine + "[" + text + "]" + Environment.NewLine);
        }

        protected override void Dispose(bool disposing) 
{
            if (disposing) 
{
                // The container, and with it both Comm components, is disposed only on an explicit
                // Dispose and not from a finalizer.
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
