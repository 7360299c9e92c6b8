/*
 * Builds a four-tab dialog in code, fills it from a PingCollection and, on OK, validates and
 * writes the values back. InitializeComponent creates the controls through layout helpers that
 * stack rows on each tab, using the page's Tag as a running y offset. LoadFields then copies
 * collection values in, clamping numbers to each control's range. StoreFields checks the scan
 * addresses before writing anything. The constructor must call InitializeComponent before
 * LoadFields, because the controls are created there.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace PingView
{
    /// <summary>
    /// Edits the collection's own settings: cycle, messages, sounds and script, scan range,
    /// timeouts and history, and the remote server and outgoing push. Read-only shows them
    /// without saving. OK applies the values and marks the collection dirty; Cancel changes
    /// nothing.
    /// </summary>
    public class FormCollectionProperties : Form
    {
        #region Fields

        /// <summary>
        /// The collection is edited in place: the form keeps no copy, so StoreFields writes
        /// straight to it.
        /// </summary>
        private PingCollection pngColl;
        private bool bReadOnly;

        private TabControl tabs;
        private Button butnOK;
        private Button butnCancel;
        private ToolTip toolTip1;

        private NumericUpDown nudCycleSeconds;
        private NumericUpDown nudCycleDwell;
        private CheckBox ckbxDwellFailuresOnly;
        private NumericUpDown nudWorkerThreads;
        private NumericUpDown nudReceiveTimeout;
        private NumericUpDown nudTCPTimeout;
        private NumericUpDown nudHistoryMinutes;
        private CheckBox ckbxResetHistoryOnStart;
        private TextBox tbxScanStart;
        private TextBox tbxScanStop;
        private TextBox tbxGuid;

        private TextBox tbxOperationalMessage;
        private TextBox tbxDownMessage;
        private TextBox tbxFailedMessage;
        private TextBox tbxRestoredMessage;
        private TextBox tbxPauseMessage;

        private TextBox tbxSoundOperational;
        private TextBox tbxSoundDown;
        private TextBox tbxSoundFailed;
        private TextBox tbxSoundRestored;
        private TextBox tbxFailureScript;
        private NumericUpDown nudMinScriptInterval;

        private CheckBox ckbxEnableRemote;
        private CheckBox ckbxEnableRemoteStorage;
        private TextBox tbxRemotePassword;
        private NumericUpDown nudRemotePort;
        private NumericUpDown nudRemoteStale;
        private CheckBox ckbxEnableRemoteOutgoing;
        private TextBox tbxRemoteAddressOutgoing;
        private NumericUpDown nudRemoteOutgoingPort;
        private TextBox tbxRemoteOutgoingPassword;
        private NumericUpDown nudRemoteOutgoingStale;

        #endregion

        #region Construct

        public FormCollectionProperties(PingCollection pngColl, bool bReadOnly)
        {
            if (pngColl == null)
                throw new ApplicationException("collection required in collection properties form");

            this.pngColl = pngColl;
            this.bReadOnly = bReadOnly;

            InitializeComponent();
            LoadFields();

            // Disables every control placed directly on a tab page, including labels and the
            // browse buttons. The GUID box is enabled again, and its ReadOnly flag from
            // InitializeComponent still prevents editing.
            if (bReadOnly)
            {
                foreach (TabPage tp in tabs.TabPages)
                    foreach (Control ctrl in tp.Controls)
                        ctrl.Enabled = false;
                tbxGuid.Enabled = true;     // still selectable for copying
                // With OK hidden, the renamed Cancel button is the visible way out, and it closes
                // with DialogResult.Cancel.
                butnOK.Visible = false;
                butnCancel.Text = "Close";
                Text = string.Format("{0} (read only)", Text);
            }
        }

        /// <summary>
        /// The tab control must exist before AddPage runs. Within a page, each helper call takes
        /// the next row, so the call order is the on-screen order from top to bottom.
        /// </summary>
        private void InitializeComponent()
        {
            toolTip1 = new ToolTip();
            tabs = new TabControl();
            tabs.Location = new Point(8, 8);
            tabs.Size = new Size(476, 330);
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            TabPage tp = AddPage("General");
            nudCycleSeconds = AddNumber(tp, "Cycle interval (seconds):", 0, 86400, "Seconds between cycles; 0 runs a single cycle.");
            nudCycleDwell = AddNumber(tp, "Dwell (cycles):", 1, 1000, "Cycles a changed result must hold before the status changes.");
            ckbxDwellFailuresOnly = AddCheck(tp, "Dwell on failures only (recoveries show at once)");
            nudWorkerThreads = AddNumber(tp, "Worker threads:", 1, 1000, "Pings run at the same time.");
            nudReceiveTimeout = AddNumber(tp, "Ping timeout (ms):", 1, 600000, "How long to wait for an ICMP reply.");
            nudTCPTimeout = AddNumber(tp, "TCP timeout (ms):", 1, 600000, "How long to wait for a TCP connection.");
            nudHistoryMinutes = AddNumber(tp, "History limit (minutes):", 0, 5256000, "Ping notes older than this are dropped; 0 keeps them without time limit.");
            ckbxResetHistoryOnStart = AddCheck(tp, "Reset history on start");
            tbxScanStart = AddText(tp, "Scan start address:", "First address of the network range scanned for targets.");
            tbxScanStop = AddText(tp, "Scan stop address:", "Last address of the network range scanned for targets.");
            tbxGuid = AddText(tp, "Collection identifier:", "Identifies this collection to remote PingView server targets.");
            tbxGuid.ReadOnly = true;

            tp = AddPage("Messages");
            tbxOperationalMessage = AddText(tp, "Operational:", null);
            tbxDownMessage = AddText(tp, "Down:", null);
            tbxFailedMessage = AddText(tp, "Failed:", null);
            tbxRestoredMessage = AddText(tp, "Restored:", null);
            tbxPauseMessage = AddText(tp, "Pause:", null);

            tp = AddPage("Sounds && Script");
            tbxSoundOperational = AddFile(tp, "Sound, operational:", "Sound files (*.wav)|*.wav|All files (*.*)|*.*");
            tbxSoundDown = AddFile(tp, "Sound, down:", "Sound files (*.wav)|*.wav|All files (*.*)|*.*");
            tbxSoundFailed = AddFile(tp, "Sound, failed:", "Sound files (*.wav)|*.wav|All files (*.*)|*.*");
            tbxSoundRestored = AddFile(tp, "Sound, restored:", "Sound files (*.wav)|*.wav|All files (*.*)|*.*");
            tbxFailureScript = AddFile(tp, "Failure script:", "All files (*.*)|*.*");
            nudMinScriptInterval = AddNumber(tp, "Minimum script interval (s):", 0, 604800, "The failure script runs at most once in this time.");

            tp = AddPage("Remote");
            ckbxEnableRemote = AddCheck(tp, "Serve this collection to remote PingView instances");
            ckbxEnableRemoteStorage = AddCheck(tp, "Accept collections pushed by remote instances");
            tbxRemotePassword = AddText(tp, "Server password:", null);
            tbxRemotePassword.PasswordChar = '*';
            nudRemotePort = AddNumber(tp, "Server port:", 1, IPEndPoint.MaxPort, null);
            nudRemoteStale = AddNumber(tp, "Pushed collections stale after (s):", 20, 10000, null);
            ckbxEnableRemoteOutgoing = AddCheck(tp, "Push this collection to a remote instance");
            tbxRemoteAddressOutgoing = AddText(tp, "Push to address:", "Host name or address of the PingView instance receiving the collection.");
            nudRemoteOutgoingPort = AddNumber(tp, "Push to port:", 1, IPEndPoint.MaxPort, null);
            tbxRemoteOutgoingPassword = AddText(tp, "Push password:", null);
            tbxRemoteOutgoingPassword.PasswordChar = '*';
            nudRemoteOutgoingStale = AddNumber(tp, "Pushed copy stale after (s):", 20, 10000, null);

            butnOK = new Button();
            butnOK.Text = "OK";
            butnOK.Location = new Point(316, 346);
            butnOK.Size = new Size(80, 24);
            butnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            butnOK.Click += new EventHandler(butnOK_Click);

            butnCancel = new Button();
            butnCancel.Text = "Cancel";
            butnCancel.DialogResult = DialogResult.Cancel;
            butnCancel.Location = new Point(404, 346);
            butnCancel.Size = new Size(80, 24);
            butnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            AcceptButton = butnOK;
            CancelButton = butnCancel;
            ClientSize = new Size(492, 378);
            Controls.Add(tabs);
            Controls.Add(butnOK);
            Controls.Add(butnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Collection Properties";
        }

        #endregion

        #region Layout helpers

        private TabPage AddPage(string sTitle)
        {
            TabPage tp = new TabPage(sTitle);
            // NextRow reads and advances this value, so Tag must stay an int for the life of the
            // form.
            tp.Tag = 8;     // y of the next row
            tabs.TabPages.Add(tp);
            return tp;
        }

        private int NextRow(TabPage tp, string sLabel)
        {
            // Returns the current row's y and moves the cursor down 26 pixels, so rows sit at 8,
            // 34, 60 and so on. The label is offset 3 pixels down to line up with the input at x =
            // 208. A null label, as for check boxes, takes a row with no label.
            int y = (int)tp.Tag;
            tp.Tag = y + 26;
            if (sLabel != null)
            {
                Label lbl = new Label();
                lbl.Text = sLabel;
                lbl.Location = new Point(8, y + 3);
                lbl.Size = new Size(196, 18);
                tp.Controls.Add(lbl);
            }
            return y;
        }

        private NumericUpDown AddNumber(TabPage tp, string sLabel, int iMin, int iMax, string sTip)
        {
            NumericUpDown nud = new NumericUpDown();
            // Clamp later reads this range, so LoadFields never assigns an out-of-range Value,
            // which NumericUpDown would reject with an exception.
            nud.Minimum = iMin;
            nud.Maximum = iMax;
            nud.Location = new Point(208, NextRow(tp, sLabel));
            nud.Size = new Size(100, 20);
            if (sTip != null)
                toolTip1.SetToolTip(nud, sTip);
            tp.Controls.Add(nud);
            return nud;
        }

        private CheckBox AddCheck(TabPage tp, string sText)
        {
            CheckBox ckbx = new CheckBox();
            ckbx.Text = sText;
            // A check box starts at x = 8 and spans 440 pixels because it carries its own text
            // instead of a separate label.
            ckbx.Location = new Point(8, NextRow(tp, null));
            ckbx.Size = new Size(440, 20);
            tp.Controls.Add(ckbx);
            return ckbx;
        }

        private TextBox AddText(TabPage tp, string sLabel, string sTip)
        {
            TextBox tbx = new TextBox();
            tbx.Location = new Point(208, NextRow(tp, sLabel));
            tbx.Size = new Size(248, 20);
            if (sTip != null)
                toolTip1.SetToolTip(tbx, sTip);
            tp.Controls.Add(tbx);
            return tbx;
        }

        private TextBox AddFile(TabPage tp, string sLabel, string sFilter)
        {
            TextBox tbx = AddText(tp, sLabel, null);
            // The box is narrowed from 248 to 214 pixels so the 30-pixel browse button fits at x =
            // 426. The button then ends at 456, like a full-width text box (208 + 248).
            tbx.Width = 214;
            Button butn = new Button();
            butn.Text = "...";
            butn.Location = new Point(426, tbx.Top - 1);
            butn.Size = new Size(30, 22);
            // The handler captures tbx and sFilter, so each browse button edits its own row. The
            // dialog opens at the path already typed, and cancelling it leaves the text unchanged.
            butn.Click += delegate
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = sFilter;
                    ofd.FileName = tbx.Text;
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                        tbx.Text = ofd.FileName;
                }
            };
            tp.Controls.Add(butn);
            return tbx;
        }

        private static decimal Clamp(NumericUpDown nud, long lValue)
        {
            // A CycleDwell of 0 shows as 1 and a RemoteStorageStaleAfterSeconds of 5 shows as 20.
            // After OK, these adjusted values are what get saved.
            return Math.Max(nud.Minimum, Math.Min(nud.Maximum, lValue));
        }

        #endregion

        #region Load / store

        private void LoadFields()
        {
            nudCycleSeconds.Value = Clamp(nudCycleSeconds, pngColl.CycleSeconds);
            nudCycleDwell.Value = Clamp(nudCycleDwell, pngColl.CycleDwell);
            ckbxDwellFailuresOnly.Checked = pngColl.DwellFailuresOnly;
            nudWorkerThreads.Value = Clamp(nudWorkerThreads, pngColl.WorkerThreads);
            nudReceiveTimeout.Value = Clamp(nudReceiveTimeout, pngColl.ReceiveTimeout);
            nudTCPTimeout.Value = Clamp(nudTCPTimeout, pngColl.TCPTimeout);
            // History is held as a TimeSpan but shown in whole minutes. The cast truncates, so
            // 90.5 minutes shows, and is saved back, as 90.
            nudHistoryMinutes.Value = Clamp(nudHistoryMinutes, (long)pngColl.HistoryMaximumTimeSpan.TotalMinutes);
            ckbxResetHistoryOnStart.Checked = pngColl.ResetHistoryOnStart;
            // The void address shows as an empty box, which ParseScanAddress turns back into the
            // void address.
            tbxScanStart.Text = PingTarget.IsVoidAddress(pngColl.IPScanStart) ? null : pngColl.ScanStartAddress;
            tbxScanStop.Text = PingTarget.IsVoidAddress(pngColl.IPScanStop) ? null : pngColl.ScanStopAddress;
            tbxGuid.Text = pngColl.CollectionGuid.ToString();

            tbxOperationalMessage.Text = pngColl.OperationalMessage;
            tbxDownMessage.Text = pngColl.DownMessage;
            tbxFailedMessage.Text = pngColl.FailedMessage;
            tbxRestoredMessage.Text = pngColl.RestoredMessage;
            tbxPauseMessage.Text = pngColl.PauseMessage;

            tbxSoundOperational.Text = pngColl.SoundOperational;
            tbxSoundDown.Text = pngColl.SoundDown;
            tbxSoundFailed.Text = pngColl.SoundFailed;
            tbxSoundRestored.Text = pngColl.SoundRestored;
            tbxFailureScript.Text = pngColl.FailureScript;
            nudMinScriptInterval.Value = Clamp(nudMinScriptInterval, pngColl.MinScriptIntervalInSeconds);

            ckbxEnableRemote.Checked = pngColl.EnableRemote;
            ckbxEnableRemoteStorage.Checked = pngColl.EnableRemoteStorage;
            tbxRemotePassword.Text = pngColl.RemotePassword;
            nudRemotePort.Value = Clamp(nudRemotePort, pngColl.RemotePort);
            nudRemoteStale.Value = Clamp(nudRemoteStale, pngColl.RemoteStorageStaleAfterSeconds);
            ckbxEnableRemoteOutgoing.Checked = pngColl.EnableRemoteOutgoing;
            tbxRemoteAddressOutgoing.Text = pngColl.RemoteAddressOutgoing;
            nudRemoteOutgoingPort.Value = Clamp(nudRemoteOutgoingPort, pngColl.RemoteOutgoingPort);
            tbxRemoteOutgoingPassword.Text = pngColl.RemoteOutgoingPassword;
            nudRemoteOutgoingStale.Value = Clamp(nudRemoteOutgoingStale, pngColl.RemoteOutgoingStorageStaleAfterSeconds);
        }

        /// <summary>
        /// An empty scan address stands for the void address.
        /// </summary>
        private bool ParseScanAddress(TextBox tbx, out IPAddress ipa)
        {
            ipa = PingTarget.IPAddressVoid;
            // Trimmed empty text is accepted; otherwise TryParse decides. On failure TryParse sets
            // ipa to null, but the caller returns an error before using it.
            if (string.IsNullOrEmpty(tbx.Text.Trim()))
                return true;
            return IPAddress.TryParse(tbx.Text.Trim(), out ipa);
        }

        /// <summary>
        /// Stores every field into the collection and marks it dirty. Returns an error message,
        /// leaving the collection unchanged, when a field cannot be stored.
        /// </summary>
        private string StoreFields()
        {
            IPAddress ipaStart, ipaStop;
            // These two checks are the only ones that can fail, and they run before the first
            // assignment, so a rejected form never half-updates the collection.
            if (!ParseScanAddress(tbxScanStart, out ipaStart))
                return "The scan start address is not a valid IP address.";
            if (!ParseScanAddress(tbxScanStop, out ipaStop))
                return "The scan stop address is not a valid IP address.";

            pngColl.CycleSeconds = (int)nudCycleSeconds.Value;
            pngColl.CycleDwell = (int)nudCycleDwell.Value;
            pngColl.DwellFailuresOnly = ckbxDwellFailuresOnly.Checked;
            pngColl.WorkerThreads = (int)nudWorkerThreads.Value;
            pngColl.ReceiveTimeout = (int)nudReceiveTimeout.Value;
            pngColl.TCPTimeout = (int)nudTCPTimeout.Value;
            pngColl.HistoryMaximumTimeSpan = TimeSpan.FromMinutes((double)nudHistoryMinutes.Value);
            pngColl.ResetHistoryOnStart = ckbxResetHistoryOnStart.Checked;
            pngColl.IPScanStart = ipaStart;
            pngColl.IPScanStop = ipaStop;

            pngColl.OperationalMessage = tbxOperationalMessage.Text;
            pngColl.DownMessage = tbxDownMessage.Text;
            pngColl.FailedMessage = tbxFailedMessage.Text;
            pngColl.RestoredMessage = tbxRestoredMessage.Text;
            pngColl.PauseMessage = tbxPauseMessage.Text;

            // File paths go through NullIfEmpty, while messages and passwords keep whatever text
            // the boxes hold, including empty text.
            pngColl.SoundOperational = PingCollection.NullIfEmpty(tbxSoundOperational.Text, true);
            pngColl.SoundDown = PingCollection.NullIfEmpty(tbxSoundDown.Text, true);
            pngColl.SoundFailed = PingCollection.NullIfEmpty(tbxSoundFailed.Text, true);
            pngColl.SoundRestored = PingCollection.NullIfEmpty(tbxSoundRestored.Text, true);
            pngColl.FailureScript = PingCollection.NullIfEmpty(tbxFailureScript.Text, true);
            pngColl.MinScriptIntervalInSeconds = (int)nudMinScriptInterval.Value;

            pngColl.EnableRemote = ckbxEnableRemote.Checked;
            pngColl.EnableRemoteStorage = ckbxEnableRemoteStorage.Checked;
            pngColl.RemotePassword = tbxRemotePassword.Text;
            pngColl.RemotePort = (int)nudRemotePort.Value;
            pngColl.RemoteStorageStaleAfterSeconds = (int)nudRemoteStale.Value;
            pngColl.EnableRemoteOutgoing = ckbxEnableRemoteOutgoing.Checked;
            pngColl.RemoteAddressOutgoing = PingCollection.NullIfEmpty(tbxRemoteAddressOutgoing.Text, true);
            pngColl.RemoteOutgoingPort = (int)nudRemoteOutgoingPort.Value;
            pngColl.RemoteOutgoingPassword = tbxRemoteOutgoingPassword.Text;
            pngColl.RemoteOutgoingStorageStaleAfterSeconds = (int)nudRemoteOutgoingStale.Value;

            // Dirty is set even when no value changed.
            pngColl.Dirty = true;
            return null;
        }

        #endregion

        #region Events

        private void butnOK_Click(object sender, EventArgs e)
        {
            // This guard stops a read-only form from storing, whatever raises the click.
            if (bReadOnly)
                return;

            string sError = StoreFields();
            if (sError != null)
            {
                // The form stays open with the user's input so the bad address can be corrected.
                MessageBox.Show(this, sError, "Collection Properties");
                return;
            }

            // Unlike Cancel, OK has no DialogResult of its own, so the result is set here only
            // after StoreFields succeeds.
            DialogResult = DialogResult.OK;
            Close();
        }

        #endregion
    }
}
