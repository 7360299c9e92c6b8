/*
 * On load, the dialog either calls RescanNetwork at once with no discoveries, when the range size
 * is outside 1 to 500, or starts PingDiscoverer.Discover on a background thread. A 200 ms timer
 * then polls the discoverer's tallies on the UI thread. Once the thread has ended, the dialog
 * closes with Abort if Stop was pressed; otherwise it merges the discoveries through RescanNetwork
 * and closes with OK. The caller sets Prune before showing the dialog and reads GetScanResults
 * after it closes.
 */
namespace PingView
{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Rescans the collection's scan range and merges the hosts found into the collection. It
    /// closes by itself with OK once the scan is merged, or with Abort when the user stops it.
    /// </summary>
    public class FormRescan : System.Windows.Forms.Form
    {
        PingCollection pngColl;
        PingDiscoverer pngFind;
        Thread thrdFind;
        bool bPrune;
        bool bStopped;
        /// <summary>
        /// Stays UnknownError after Stop, because RescanNetwork is not called in that case.
        /// </summary>
        PingCollection.EScanResult escan = PingCollection.EScanResult.UnknownError;
        /// <summary>
        /// Replaced by the table RescanNetwork returns, and left empty after Stop.
        /// </summary>
        Hashtable hshChanges = new Hashtable();

        private System.Windows.Forms.Label lblRange;
        private System.Windows.Forms.Label lblTally;
        private System.Windows.Forms.Button butnStop;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor.
        /// </summary>
        public FormRescan(PingCollection pngColl)
        {
            this.pngColl = pngColl;
            InitializeComponent();
            lblRange.Text = string.Format("Scanning {0} - {1} for changes, please wait...",
                pngColl.IPScanStart, pngColl.IPScanStop);
        }

        #region Clean up

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Designer generated code

        /// <summary>
        /// ControlBox is off, so during a scan the Stop button is the only way to end the dialog;
        /// the timer is created in components and freed by Dispose.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblRange = new System.Windows.Forms.Label();
            this.lblTally = new System.Windows.Forms.Label();
            this.butnStop = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblRange
            // 
            this.lblRange.Location = new System.Drawing.Point(8, 8);
            this.lblRange.Name = "lblRange";
            this.lblRange.Size = new System.Drawing.Size(400, 23);
            // 
            // lblTally
            // 
            this.lblTally.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblTally.Location = new System.Drawing.Point(8, 36);
            this.lblTally.Name = "lblTally";
            this.lblTally.Size = new System.Drawing.Size(400, 23);
            // 
            // butnStop
            // 
            this.butnStop.Location = new System.Drawing.Point(424, 36);
            this.butnStop.Name = "butnStop";
            this.butnStop.Text = "Stop";
            this.butnStop.Click += new System.EventHandler(this.butnStop_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // FormRescan
            // 
            this.ClientSize = new System.Drawing.Size(512, 88);
            this.ControlBox = false;
            this.Controls.Add(this.butnStop);
            this.Controls.Add(this.lblTally);
            this.Controls.Add(this.lblRange);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormRescan";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Rescan Network";
            this.Load += new System.EventHandler(this.FormRescan_Load);
            this.ResumeLayout(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets whether targets in the scan range that no longer answer are deleted.
        /// </summary>
        public bool Prune { get { return bPrune; } set { bPrune = value; } }

        /// <summary>
        /// The scan's result; tbl maps each changed PingTarget to its PingCollection.EUpdParams.
        /// </summary>
        public PingCollection.EScanResult GetScanResults(out Hashtable tbl)
        {
            // Hands out the form's own table rather than a copy.
            tbl = hshChanges;
            return escan;
        }

        #endregion

        #region Controller

        void HandleStart()
        {
            // The limits of RescanNetwork: outside them it answers InvalidConfiguration at once,
            // and no sweep is started.
            long cRange = PingCollection.IPRangeSize(pngColl.IPScanStart, pngColl.IPScanStop);
            if (cRange < 1 || cRange > 500)
            {
                escan = pngColl.RescanNetwork(null, null, bPrune, out hshChanges);
                DialogResult = DialogResult.OK;
                return;
            }
            pngFind = new PingDiscoverer(pngColl.IPScanStart, pngColl.IPScanStop, null);
            thrdFind = new Thread(new ThreadStart(pngFind.Discover));
            // A background thread does not keep the process alive if the application exits
            // mid-scan.
            thrdFind.IsBackground = true;
            thrdFind.Start();
            // The timer starts after the thread, so the IsAlive check never mistakes a thread that
            // has not started yet for one that has finished.
            timer1.Start();
        }

        void HandleStop()
        {
            // HandleTick reads this flag once Discover returns; the button is disabled so Stop is
            // sent only once.
            bStopped = true;
            butnStop.Enabled = false;
            pngFind.Stop();
        }

        /// <summary>
        /// Called by timer1: shows the tally, and once Discover has returned merges its
        /// discoveries into the collection on this thread and closes.
        /// </summary>
        void HandleTick()
        {
            int tPending, tDone, tActive;
            pngFind.Tallies(out tPending, out tDone, out tActive);
            lblTally.Text = string.Format("{0} completed ({1} in process)", tDone, tActive);
            // The tally is refreshed on every tick, including the last one.
            if (thrdFind.IsAlive)
                return;
            // The timer is stopped first, so no later tick repeats the merge or the close.
            timer1.Stop();
            if (bStopped)
            {
                DialogResult = DialogResult.Abort;
                return;
            }
            // The scan thread has ended, so its results are read here on the UI thread after all
            // its work is done.
            escan = pngColl.RescanNetwork(pngFind.Discoveries, pngFind.NetBiosNames, bPrune, out hshChanges);
            DialogResult = DialogResult.OK;
        }

        #endregion

        private void FormRescan_Load(object sender, System.EventArgs e)
        {
            HandleStart();
        }

        private void butnStop_Click(object sender, System.EventArgs e)
        {
            HandleStop();
        }

        private void timer1_Tick(object sender, System.EventArgs e)
        {
            HandleTick();
        }
    }
}
