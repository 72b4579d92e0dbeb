using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CenterDlg
{
    // While alive, moves the dialog that opens next on the owner's thread (a MessageBox, or a form shown
    // with ShowDialog) to the centre of the owner. Its timer ticks inside the dialog's own message loop.
    public class CenterDlg : IDisposable
    {
        private readonly Form owner;
        private readonly List<Form> formsBefore = new List<Form>();
        private readonly Timer timer = new Timer();

        public CenterDlg(Form owner)
        {
            this.owner = owner;
            foreach (Form form in Application.OpenForms)
            {
                formsBefore.Add(form);
            }
            timer.Interval = 10;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            foreach (Form dialog in Application.OpenForms)
            {
                if (!formsBefore.Contains(dialog) && dialog.Visible)
                {
                    timer.Stop();
                    Rectangle bounds = owner.Bounds;
                    dialog.Location = new Point(bounds.Left + (bounds.Width - dialog.Width) / 2, bounds.Top + (bounds.Height - dialog.Height) / 2);
                    return;
                }
            }
        }
    }
}
