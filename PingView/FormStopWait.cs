using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// The modal wait shown by Actions > Stop. It asks the collection to stop, shows how many
    /// worker threads have ended, and closes once the collection thread releases s4ThreadDone.
    /// </summary>
    public class FormStopWait : Form
    {
        Semaphore                   s4ThreadDone;
        PingCollection              pngColl;
        Label                       lblStatus;
        System.Windows.Forms.Timer  tmrPoll;

        public FormStopWait(Semaphore s4ThreadDone, PingCollection pngColl)
        {
            this.s4ThreadDone = s4ThreadDone;
            this.pngColl = pngColl;

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Text = "Stopping, please wait...";
            Controls.Add(lblStatus);

            tmrPoll = new System.Windows.Forms.Timer();
            tmrPoll.Interval = 100;
            tmrPoll.Tick += new EventHandler(tmrPoll_Tick);

            Text = "Stopping";
            ClientSize = new Size(300, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The collection may have ended its last cycle on its own since the menu was used.
            if (pngColl.Busy)
                pngColl.Stop();
            tmrPoll.Start();
        }

        void tmrPoll_Tick(object sender, EventArgs e)
        {
            // The collection thread releases s4ThreadDone once Process() has returned.
            if (s4ThreadDone.WaitOne(0, false))
            {
                tmrPoll.Stop();
                DialogResult = DialogResult.OK;
                return;
            }

            int cThreadsTotal, cThreadsStopped;
            pngColl.ThreadStoppingStatus(out cThreadsTotal, out cThreadsStopped);
            if (cThreadsTotal > 0)
                lblStatus.Text = string.Format("Stopping, please wait... {0} of {1} threads stopped", cThreadsStopped, cThreadsTotal);
        }

        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
                tmrPoll.Dispose();
            base.Dispose(bDisposing);
        }
    }
}
