/*
 * Lets the user pick an address range, scans it on a worker thread, lists each host found and, on
 * OK, turns that list into a new PingCollection. HandleStart creates a PingDiscoverer and a thread
 * running StartFind, and each host found arrives through DiscoverNotifyEvent into the list box.
 * The worker's only signal back is the s4Done semaphore, which HandleActivation polls on each 200
 * ms timer tick to decide when a run has ended and which controls to enable. The cFiddle counter
 * mutes change handlers while the constructor sets up controls.
 */
namespace PingView
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Represents the GUI/dialog which discovers networked hosts.
    /// </summary>
    public class FormDiscover : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the bounds of one offered range; each entry in aipRanges sits at the same index as
        /// its text in cbxRanges.
        /// </summary>
        struct IPPair
        {
            public IPAddress ipStart;
            public IPAddress ipEnd;
        }
        IPPair[] aipRanges;

        /// <summary>
        /// Non-null from HandleStart until HandleActivation takes the worker's signal; whether it
        /// is null is what HandleActivation and HandleTally use to tell a running scan from an idle
        /// dialog.
        /// </summary>
        PingDiscoverer pngFind;
        /// <summary>
        /// Starts at zero with a maximum count of 10; each finished run adds one, and a Release
        /// past the maximum would throw SemaphoreFullException.
        /// </summary>
        Semaphore s4Done;
        Thread thrdFind;

        bool bAdd;
        bool bAddAllowed;

        /// <summary>
        /// Null until HandleFinish runs on OK; Cancel leaves it as it was.
        /// </summary>
        PingCollection pngColl;
        int cFiddle;
        /// <summary>
        /// Stays -1 until the first HandleStart; after that, it is the total that the tally text
        /// shows.
        /// </summary>
        long lIPRangeSize;

        private System.Windows.Forms.Button butnOK;
        private System.Windows.Forms.Button butnCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbxIpStart;
        private System.Windows.Forms.TextBox tbxIpEnd;
        private System.Windows.Forms.ListBox lbxIps;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button butnStart;
        private System.Windows.Forms.Button butnStop;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblTally;
        private System.Windows.Forms.CheckBox ckbxAdd;
        private System.Windows.Forms.ComboBox cbxRanges;
        private System.Windows.Forms.Label label4;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public FormDiscover(bool bAddAllowed)
        {
            s4Done = new Semaphore(0, 10);
            bAdd = true;
            this.bAddAllowed = true;
            lIPRangeSize = -1;

            // Required for Windows Form Designer support
            InitializeComponent();
            // cFiddle is non-zero while controls are set up, so the change handlers do not react
            // to these settings.
            cFiddle++;
            // The checkbox and bAdd both take the argument's value, and when it is false the box
            // is also greyed out so the user cannot switch adding on.
            ckbxAdd.Checked = bAddAllowed;
            bAdd = bAddAllowed;
            if (!bAddAllowed)
            {
                ckbxAdd.Enabled = false;
            }

            IPAddress ipStart;
            IPAddress ipEnd;
            // An ArrayList gathers the pairs because their count is known only when PrivateIPRange
            // returns false; they are copied into a fixed array afterwards.
            ArrayList alPairs = new ArrayList();
            int i = 0;
            cbxRanges.Items.Clear();
            // PrivateIPRange returning false ends the list of offered ranges.
            while (PingCollection.PrivateIPRange(i, out ipStart, out ipEnd))
            {
                IPPair pr;
                cbxRanges.Items.Add(string.Format("{0} - {1}", ipStart.ToString(), ipEnd.ToString()));
                pr.ipStart = ipStart;
                pr.ipEnd = ipEnd;
                alPairs.Add(pr);
                i++;
            }
            this.aipRanges = new IPPair[alPairs.Count];
            for (i = 0; i < alPairs.Count; i++)
            {
                this.aipRanges[i] = (IPPair) alPairs[i];
            }
            cFiddle--;
        }

        #region Clean up 

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Managed parts are released only on an explicit Dispose; components owns timer1, so
            // disposing it stops the ticks.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #endregion

        #region Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.butnOK = new System.Windows.Forms.Button();
            this.butnCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tbxIpStart = new System.Windows.Forms.TextBox();
            this.tbxIpEnd = new System.Windows.Forms.TextBox();
            this.lbxIps = new System.Windows.Forms.ListBox();
            this.label3 = new System.Windows.Forms.Label();
            this.butnStart = new System.Windows.Forms.Button();
            this.butnStop = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lblTally = new System.Windows.Forms.Label();
            this.ckbxAdd = new System.Windows.Forms.CheckBox();
            this.cbxRanges = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // butnOK
            // 
            this.butnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butnOK.Location = new System.Drawing.Point(520, 8);
            this.butnOK.Name = "butnOK";
            this.butnOK.TabIndex = 0;
            this.butnOK.Text = "OK";
            this.butnOK.Click += new System.EventHandler(this.butnOK_Click);
            // 
            // butnCancel
            // 
            this.butnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butnCancel.Location = new System.Drawing.Point(520, 40);
            this.butnCancel.Name = "butnCancel";
            this.butnCancel.TabIndex = 1;
            this.butnCancel.Text = "Cancel";
            this.butnCancel.Click += new System.EventHandler(this.butnCancel_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Start Address:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(264, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 23);
            this.label2.TabIndex = 3;
            this.label2.Text = "End address:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // tbxIpStart
            // 
            this.tbxIpStart.Location = new System.Drawing.Point(104, 8);
            this.tbxIpStart.Name = "tbxIpStart";
            this.tbxIpStart.Size = new System.Drawing.Size(152, 22);
            this.tbxIpStart.TabIndex = 4;
            this.tbxIpStart.Text = "";
            // 
            // tbxIpEnd
            // 
            this.tbxIpEnd.Location = new System.Drawing.Point(352, 8);
            this.tbxIpEnd.Name = "tbxIpEnd";
            this.tbxIpEnd.Size = new System.Drawing.Size(152, 22);
            this.tbxIpEnd.TabIndex = 5;
            this.tbxIpEnd.Text = "";
            // 
            // lbxIps
            // 
            this.lbxIps.ItemHeight = 14;
            this.lbxIps.Location = new System.Drawing.Point(8, 64);
            this.lbxIps.Name = "lbxIps";
            this.lbxIps.Size = new System.Drawing.Size(496, 200);
            this.lbxIps.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(152, 23);
            this.label3.TabIndex = 7;
            this.label3.Text = "IP addresses discovered:";
            // 
            // butnStart
            // 
            this.butnStart.Location = new System.Drawing.Point(520, 208);
            this.butnStart.Name = "butnStart";
            this.butnStart.TabIndex = 8;
            this.butnStart.Text = "Start";
            this.butnStart.Click += new System.EventHandler(this.butnStart_Click);
            // 
            // butnStop
            // 
            this.butnStop.Location = new System.Drawing.Point(520, 240);
            this.butnStop.Name = "butnStop";
            this.butnStop.TabIndex = 9;
            this.butnStop.Text = "Stop";
            this.butnStop.Click += new System.EventHandler(this.butnStop_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lblTally
            // 
            this.lblTally.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblTally.Location = new System.Drawing.Point(176, 36);
            this.lblTally.Name = "lblTally";
            this.lblTally.Size = new System.Drawing.Size(328, 23);
            this.lblTally.TabIndex = 10;
            // 
            // ckbxAdd
            // 
            this.ckbxAdd.Location = new System.Drawing.Point(8, 272);
            this.ckbxAdd.Name = "ckbxAdd";
            this.ckbxAdd.Size = new System.Drawing.Size(256, 24);
            this.ckbxAdd.TabIndex = 11;
            this.ckbxAdd.Text = "Add discoveries to current collection";
            this.ckbxAdd.CheckedChanged += new System.EventHandler(this.ckbxAdd_CheckedChanged);
            // 
            // cbxRanges
            // 
            this.cbxRanges.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxRanges.Location = new System.Drawing.Point(272, 288);
            this.cbxRanges.Name = "cbxRanges";
            this.cbxRanges.Size = new System.Drawing.Size(232, 22);
            this.cbxRanges.TabIndex = 12;
            this.cbxRanges.SelectedIndexChanged += new System.EventHandler(this.cbxRanges_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(280, 270);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(224, 17);
            this.label4.TabIndex = 13;
            this.label4.Text = "Common LAN IP Ranges";
            // 
            // FormDiscover
            // 
            this.AcceptButton = this.butnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6, 15);
            this.CancelButton = this.butnCancel;
            this.ClientSize = new System.Drawing.Size(608, 319);
            this.ControlBox = false;
            this.Controls.Add(this.label4);
            this.Controls.Add(this.cbxRanges);
            this.Controls.Add(this.ckbxAdd);
            this.Controls.Add(this.lblTally);
            this.Controls.Add(this.butnStop);
            this.Controls.Add(this.butnStart);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.lbxIps);
            this.Controls.Add(this.tbxIpEnd);
            this.Controls.Add(this.tbxIpStart);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.butnCancel);
            this.Controls.Add(this.butnOK);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormDiscover";
            this.Text = "Discover Local Network";
            this.Load += new System.EventHandler(this.FormDiscover_Load);
            this.ResumeLayout(false);

        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether or not the discovered addresses
        /// should be added to the existing collection.
        /// </summary>
        public bool Add
        {
            get
            {
                return bAdd;
            }
        }
        /// <summary>
        /// Gets the collection of discovered addresses.
        /// </summary>
        public PingCollection Collection
        {
            get
            {
                return pngColl;
            }
        }
        #endregion

        #region Controller

        void HandleStop()
        {
            // pngFind is kept here. The controls stay in the running state until the worker
            // returns and HandleActivation takes its signal.
            pngFind.Stop();
            Cursor.Current = Cursors.Default;
            HandleActivation();
            return;
        }
        void HandleStart()
        {
            IPAddress ipStart = GetAddress(tbxIpStart.Text);
            IPAddress ipEnd = GetAddress(tbxIpEnd.Text);
            // Both addresses went through GetAddress, so a box with bad text reaches IPRangeSize
            // as AddressVoid.
            lIPRangeSize = PingCollection.IPRangeSize(ipStart, ipEnd);
            // Ranges over 500 addresses need the user's consent; on "No" nothing is cleared or
            // started.
            if (lIPRangeSize > 500)
            {
                string sQuestion = string.Format("You have selected a large range of {0} addresses.  Are you sure you wish to continue?", lIPRangeSize);
                if (!FormPingView.YesNoQuestion(
                    this,
                    sQuestion,
                    "Scan Range Warning")) return;
            }

            // Old results are cleared only after the run is confirmed, so answering No keeps the
            // previous list.
            lbxIps.Items.Clear();
            thrdFind = new Thread(new ThreadStart(StartFind));
            pngFind = new PingDiscoverer(ipStart, ipEnd, this);
            // The handler is attached before thrdFind.Start, so hosts found from the first probe
            // onward reach the list.
            pngFind.DiscoverNotifyEvent += new PingDiscoverer.DiscoverNotify(DiscoverNotifyEvent);

            // get rid of all the signals
            while (s4Done.WaitOne(0, false)) ;

            // The worker may start only after the drain above and after pngFind is assigned,
            // because StartFind calls pngFind and its single Release marks the end of this run
            // alone.
            thrdFind.Start();
            Cursor.Current = Cursors.AppStarting;
            return;
        }
        /// <summary>
        /// Runs on the worker thread; the Release tells HandleActivation that Discover has
        /// returned.
        /// </summary>
        void StartFind()
        {
            // Blocks the worker for the whole scan.
            pngFind.Discover();
            s4Done.Release();
            return;
        }
        /// <summary>
        /// Builds a fresh collection each time from every HostInfo in the list box.
        /// </summary>
        void HandleFinish()
        {
            // Each OK replaces any earlier collection rather than extending it; merging into an
            // existing one is left to the caller, who reads Add.
            pngColl = PingCollection.Create();
            foreach (PingDiscoverer.HostInfo hi in lbxIps.Items)
            {
                PingTarget pt = pngColl.MakeTarget(
                    hi.Address.ToString(),
                    hi.HostName,
                    4);
                // Address and MACAddress are then copied onto the target directly from the
                // HostInfo.
                pt.Address = hi.Address.ToString();
                pt.MACAddress = hi.MACAddress;
                pngColl.Add(pt);
            }
            HandleActivation();
            return;
        }
        void DiscoverNotifyEvent(object sender, PingDiscoverer.HostInfo hi)
        {
            // The HostInfo object itself is stored, not text, so HandleFinish can read its
            // Address, HostName and MACAddress later.
            lbxIps.Items.Add(hi);
            return;
        }
        IPAddress GetAddress(string sText)
        {
            // Unparsable or null text yields AddressVoid instead of an exception.
            IPAddress ipa = PingDiscoverer.AddressVoid;
            try
            {
                ipa = IPAddress.Parse(sText);
            }
            catch
            {}
            return ipa;
        }
        bool ValidAddresses()
        {
            IPAddress ipStart = GetAddress(tbxIpStart.Text);
            IPAddress ipEnd = GetAddress(tbxIpEnd.Text);
            // Unparsable text in either box keeps Start disabled.
            if (PingDiscoverer.AddressVoid.Equals(ipStart)) return false;
            if (PingDiscoverer.AddressVoid.Equals(ipEnd)) return false;
            // Start is enabled only when IPCompare returns -1 for the pair.
            return (-1 == PingCollection.IPCompare(ipStart, ipEnd));
        }
        void HandleAddChange()
        {
            // The checkbox choice is ignored when adding is not allowed.
            if (!bAddAllowed) return;
            // The field read by the Add property follows the checkbox whenever setup is over.
            bAdd = ckbxAdd.Checked;
            return;
        }
        void HandleRangeChanged()
        {
            // Ignore index changes raised while the constructor fills the list.
            if (0 != cFiddle) return;
            int i = cbxRanges.SelectedIndex;
            // Combo items and aipRanges are filled in the same order, so the selected index picks
            // the matching pair.
            tbxIpStart.Text = this.aipRanges[i].ipStart.ToString();
            tbxIpEnd.Text = this.aipRanges[i].ipEnd.ToString();
            // Refreshes at once so the Start button reflects the new pair without waiting for the
            // timer.
            HandleActivation();
            return;
        }
        #endregion
        #region Control Activator

        /// <summary>
        /// Called every 200 ms by timer1. A run counts as finished only when its Release from
        /// StartFind is taken here; that also drops pngFind, so the tally blanks and the controls
        /// unlock.
        /// </summary>
        void HandleActivation()
        {
            // Controls are left untouched while setup is still in progress.
            if (0 != cFiddle) return;

            bool bInactive = (null == pngFind);

            if(null != pngFind)
            {
                // A zero timeout means the UI thread only polls and never blocks; taking the
                // signal both consumes it and returns the dialog to idle within the same tick.
                if (s4Done.WaitOne(0, false))
                {
                    thrdFind = null;
                    pngFind = null;
                    bInactive = true;
                }
            }

            tbxIpStart.Enabled = bInactive;
            tbxIpEnd.Enabled = bInactive;
            // OK needs at least one discovered host, because HandleFinish builds the collection
            // from the list box.
            butnOK.Enabled = bInactive && (lbxIps.Items.Count > 0);
            butnCancel.Enabled = bInactive;
            butnStart.Enabled = bInactive && ValidAddresses();
            // During a scan Stop is the only button enabled, so neither OK nor Cancel can close
            // the dialog mid-run.
            butnStop.Enabled = !bInactive;
            cbxRanges.Enabled = bInactive;

            if (null == pngFind)
            {
                Cursor.Current = Cursors.Default;
            }
            HandleTally();
            return;
        }

        void HandleTally()
        {
            if (null == pngFind)
            {
                lblTally.Text = "";
                return;
            }
            int tPending;
            int tDone;
            int tActive;
            // For example, with lIPRangeSize 254, tDone 100 and tActive 10, the label reads "100
            // completed out of 254 (10 in process)".
            pngFind.Tallies(out tPending, out tDone, out tActive);
            lblTally.Text = string.Format("{0} completed out of {1} ({2} in process)",
                tDone,
                lIPRangeSize,
                tActive);
            return;
        }
        #endregion

        void HandleLoad()
        {
            // This needs at least three offered ranges. With cFiddle back at zero, the change
            // handler fills the address boxes.
            cbxRanges.SelectedIndex = 2;
            HandleActivation();
            return;
        }

        private void FormDiscover_Load(object sender, System.EventArgs e)
        {
            HandleLoad();
            return;
        }

        private void butnOK_Click(object sender, System.EventArgs e)
        {
            // The button's DialogResult.OK closes the dialog after this returns, so Collection is
            // filled by the time the caller reads it.
            HandleFinish();
            return;
        }

        private void butnCancel_Click(object sender, System.EventArgs e)
        {
            // Nothing to do here: the button's DialogResult.Cancel closes the dialog by itself.
            return;
        }

        private void butnStart_Click(object sender, System.EventArgs e)
        {
            HandleStart();
            return;
        }

        private void butnStop_Click(object sender, System.EventArgs e)
        {
            HandleStop();
            return;
        }

        private void timer1_Tick(object sender, System.EventArgs e)
        {
            HandleActivation();
            return;
        }

        private void ckbxAdd_CheckedChanged(object sender, System.EventArgs e)
        {
            // Setting Checked in the constructor raises this event; this guard drops it there.
            if (0 != cFiddle) return;
            HandleAddChange();
            return;
        }

        private void cbxRanges_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The cFiddle guard for this event sits inside HandleRangeChanged.
            HandleRangeChanged();
            return;
        }
    }
}
