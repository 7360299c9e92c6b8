/*
 * Shows a window that receives trap lines from a TrapListener, displays each one either in a
 * single raw column or in seven parsed columns, and can copy every received line into a text log
 * file. On load the columns are built for the current format, TrapMessage is attached to the
 * listener and listening starts. Each arriving line is logged first, and its host (and, in the
 * parsed format, its source address) is recorded in a first-seen table. A list item is then added
 * with the original line kept in its Tag. That Tag lets a format switch rebuild the whole display
 * and lets a newly chosen log file receive what is already on screen; a one-second timer checks
 * the listener for socket errors and trims the display to the newest cLinesMax rows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text.RegularExpressions;

using ZenraTra.Net;

namespace PingView {
    /// <summary>
    /// Summary description for FormListener.
    /// </summary>
    public class FormListener : Form {
        //--------------------------------------------------------------------
        // enumeration EColumnLinksys
        //--------------------------------------------------------------------
        public enum EColumnLinksys {
            /// <summary>
            /// Each value is the column index in the parsed layout, in the order InitLinksys adds
            /// the headers. Max is the column count, 7, and sizes the row array in
            /// TrapMessageLinksys, so a new column needs a value here before Max, a header in
            /// InitLinksys and a case in that switch.
            /// </summary>
            Date = 0,
            Router,
            Direction,
            SourceIP,
            SourcePort,
            Target,
            TargetPort,
            Max
        }

        //--------------------------------------------------------------------
        public enum EFormat {
            /// <summary>
            /// A format not handled in CreateItem produces no items, while InitListViewWorker gives
            /// it the single raw column.
            /// </summary>
            Raw,
            Linksys
        }

        //--------------------------------------------------------------------
        public struct TrapInfo {
            /// <summary>
            /// Holds the fields ParseTrapLine pulls from one line; ipRouter is the sending host
            /// from the TrapLine rather than text from the line, and bOut is true only for the
            /// direction word "out".
            /// </summary>
            public DateTime dt;
            public IPAddress ipRouter;
            public bool bOut;
            public IPAddress ipSource;
            public int iSourcePort;
            public string sTargetDomain;
            public int iTargetPort;
        }

        /// <summary>
        /// Winsock error code for an address already in use; HandleTimer adds a port hint to its
        /// error message when the listener reports this code.
        /// </summary>
        private const int WSAEADDRINUSE = 10048;

        /// <summary>
        /// The line must begin with '@', followed by a word for the direction, a dotted IPv4
        /// address, the source port, a host name of word characters, dots and hyphens, and the
        /// target port, separated by whitespace.
        /// </summary>
        private const string sreLineLinksys =
            @"^\@(?<dir>\w+)\s+(?<ip>\d+\.\d+\.\d+\.\d+)\s+(?<pta>\d+)\s+(?<ht>[\w\.\-]+)\s+(?<ptb>\d+)";

        /// <summary>
        /// Compiled once per form and reused for every line in ParseTrapLine; the pattern is
        /// anchored only at the start, so text after the target port is ignored.
        /// </summary>
        private Regex reLineLinksys = new Regex(sreLineLinksys, RegexOptions.Compiled);
        private ZenraTra.Net.TrapListener listener = new TrapListener();
        /// <summary>
        /// Supplied by the constructor's caller and set in HandleClosing after the listener is
        /// stopped, releasing any thread waiting on it when this window closes.
        /// </summary>
        private System.Threading.ManualResetEvent mrevListen;
        /// <summary>
        /// Maps each IPAddress seen to the time it was first seen; AddIPAddress never overwrites an
        /// entry, and HandleClear empties the table.
        /// </summary>
        private Hashtable hshAddresses = new Hashtable();

        /// <summary>
        /// Logging reports whether fsLog is non-null; txw wraps this stream, and OpenLogFile opens
        /// both while CloseLogFile closes both.
        /// </summary>
        private FileStream fsLog;
        private TextWriter txw;
        /// <summary>
        /// Keeps the last successfully opened log name even after CloseLogFile, so HandleSave can
        /// offer it again as the default.
        /// </summary>
        private string sfnLogFile;
        /// <summary>
        /// Re-entrancy counter for HandleTimer, raised while one tick is being handled.
        /// </summary>
        private int cTimerEntries;

        //
        // designer controls
        //
        private System.Windows.Forms.ListView lvOutput;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuFile;
        private System.Windows.Forms.MenuItem menuFileSave;
        private System.Windows.Forms.MenuItem menuFileClose;
        private System.Windows.Forms.MenuItem menuOptions;
        private System.Windows.Forms.MenuItem menuOptionsClear;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.MenuItem menuOptionsFormat;
        private System.Windows.Forms.MenuItem menuFormatLinksys;
        private System.Windows.Forms.MenuItem menuFormatRaw;
        private System.Windows.Forms.MenuItem menuFileStop;
        private System.ComponentModel.IContainer components;

        //
        // display control lines
        //
        private static int cLinesMax = 500;

        //
        // display format
        //
 
        private EFormat efmt = EFormat.Linksys;       // current display format

        //--------------------------------------------------------------------
        // constructor FormListener
        //--------------------------------------------------------------------
        public FormListener(string sfnLog, bool bAppend, 
                                    System.Threading.ManualResetEvent mrevListen) {
            InitializeComponent();

            this.mrevListen = mrevListen;

            // A null sfnLog leaves logging off until the user picks a file through HandleSave;
            // bAppend only matters when the named file already exists.
            if (sfnLog != null) {
                OpenLogFile(bAppend, sfnLog);
            }
        }

        //--------------------------------
        // LogFileName [get]
        //--------------------------------
        public string LogFileName {
            // CloseLogFile does not clear this, so it can name a file that is no longer being
            // written.
            get { return sfnLogFile; }
        }

        //--------------------------------
        // Logging [get]
        //--------------------------------
        public bool Logging {
            get { return fsLog != null; }
        }

        //--------------------------------------------------------------------
        // UniqueAddresses [public]
        //
        // Returns the list of unique IPAddresses seen during listening.
        //
        //--------------------------------------------------------------------
        public IPAddress[] UniqueAddresses() {
            // Copies the keys into a new array sized to the current count, giving an empty array
            // after a clear; the order follows Hashtable enumeration, not the order the addresses
            // arrived in.
            IPAddress[] aip = new IPAddress[hshAddresses.Keys.Count];
            int i = 0;

            foreach (IPAddress ip in hshAddresses.Keys) {
                aip[i++] = ip;
            }

            return aip;
        }

        //--------------------------------------------------------------------
        // dispose 
        //--------------------------------------------------------------------
        protected override void Dispose( bool disposing ) {
            // Only the designer container is released here; the log file and listener are shut
            // down in HandleClosing.
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        //--------------------------------------------------------------------
        // InitializeComponent
        //
        //--------------------------------------------------------------------
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.lvOutput = new System.Windows.Forms.ListView();
            this.mainMenu1 = new System.Windows.Forms.MainMenu(components);
            this.menuFile = new System.Windows.Forms.MenuItem();
            this.menuFileSave = new System.Windows.Forms.MenuItem();
            this.menuFileStop = new System.Windows.Forms.MenuItem();
            this.menuFileClose = new System.Windows.Forms.MenuItem();
            this.menuOptions = new System.Windows.Forms.MenuItem();
            this.menuOptionsClear = new System.Windows.Forms.MenuItem();
            this.menuOptionsFormat = new System.Windows.Forms.MenuItem();
            this.menuFormatLinksys = new System.Windows.Forms.MenuItem();
            this.menuFormatRaw = new System.Windows.Forms.MenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();

            this.lvOutput.AutoArrange = false;
            this.lvOutput.BackColor = System.Drawing.Color.PaleTurquoise;
            this.lvOutput.Columns.AddRange(
                    new System.Windows.Forms.ColumnHeader[] {
                this.columnHeader1
            });
            this.lvOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvOutput.FullRowSelect = true;
            this.lvOutput.GridLines = true;
            this.lvOutput.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvOutput.Location = new System.Drawing.Point(0, 0);
            this.lvOutput.MultiSelect = false;
            this.lvOutput.Name = "lvOutput";
            this.lvOutput.Size = new System.Drawing.Size(688, 285);
            this.lvOutput.TabIndex = 0;
            this.lvOutput.View = System.Windows.Forms.View.Details;

            this.mainMenu1.MenuItems.AddRange(
                    new System.Windows.Forms.MenuItem[] {
                this.menuFile,
                this.menuOptions});

            this.menuFile.Index = 0;
            this.menuFile.MenuItems.AddRange(
                    new System.Windows.Forms.MenuItem[] {
                this.menuFileSave, this.menuFileStop,
                this.menuFileClose});
            this.menuFile.Text = "File";
            this.menuFile.Popup += new System.EventHandler(this.menuFile_Popup);

            this.menuFileSave.Index = 0;
            this.menuFileSave.Text = "Log...";
            this.menuFileSave.Click += new System.EventHandler(this.menuFileSave_Click);

            this.menuFileStop.Index = 1;
            this.menuFileStop.Text = "Stop";
            this.menuFileStop.Click += new System.EventHandler(this.menuFileStop_Click);

            this.menuFileClose.Index = 2;
            this.menuFileClose.Text = "Close";
            this.menuFileClose.Click += new System.EventHandler(this.menuFileClose_Click);

            this.menuOptions.Index = 1;
            this.menuOptions.MenuItems.AddRange(
                    new System.Windows.Forms.MenuItem[] {
                this.menuOptionsClear,
                this.menuOptionsFormat});
            this.menuOptions.Text = "Options";

            this.menuOptionsClear.Index = 0;
            this.menuOptionsClear.Text = "Clear all";
            this.menuOptionsClear.Click += new System.EventHandler(this.menuOptionsClear_Click);

            this.menuOptionsFormat.Index = 1;
            this.menuOptionsFormat.MenuItems.AddRange(
                    new System.Windows.Forms.MenuItem[] {
                this.menuFormatLinksys,
                this.menuFormatRaw});
            this.menuOptionsFormat.Text = "Format";

            this.menuFormatLinksys.Index = 0;
            this.menuFormatLinksys.Text = "Linksys";
            this.menuFormatLinksys.Click += new System.EventHandler(this.menuFormatLinksys_Click);

            this.menuFormatRaw.Index = 1;
            this.menuFormatRaw.Text = "Raw";
            this.menuFormatRaw.Click += new System.EventHandler(this.menuFormatRaw_Click);

            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);

            this.columnHeader1.Text = "SNMP Data";
            this.columnHeader1.Width = 16960;

            this.ClientSize = new System.Drawing.Size(688, 285);
            this.Controls.Add(this.lvOutput);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular,
                                                System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.Menu = this.mainMenu1;
            this.Name = "FormListener";
            this.Text = "SNMP Trap Output";
            this.Load += new System.EventHandler(this.FormListener_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormListener_Closing);

            this.ResumeLayout(false);
        }
        #endregion

#region Miscellaneous handlers

        //--------------------------------------------------------------------
        // FormListener_Load
        //
        //--------------------------------------------------------------------
        private void FormListener_Load(object sender, EventArgs e) {
            // Load runs before the form is first shown, so the columns exist before any trap line
            // can be added.
            HandleLoad();
        }

        //--------------------------------------------------------------------
        // FormListener_Closing
        //
        //--------------------------------------------------------------------
        private void FormListener_Closing(object sender, CancelEventArgs e) {
            HandleClosing();
        }

        //--------------------------------------------------------------------
        // menuOptionsClear_Click
        //
        //--------------------------------------------------------------------
        private void menuOptionsClear_Click(object sender, EventArgs e) {
            HandleClear();
        }

        //--------------------------------------------------------------------
        // menuFileClose_Click
        //
        //--------------------------------------------------------------------
        private void menuFileClose_Click(object sender, EventArgs e) {
            // Close raises the Closing event, so the listener shutdown in HandleClosing also runs
            // on this path.
            Close();
        }

        //--------------------------------------------------------------------
        // menuFileSave_Click
        //
        //--------------------------------------------------------------------
        private void menuFileSave_Click(object sender, EventArgs e) {
            HandleSave();
        }

        //--------------------------------------------------------------------
        // timer1_Tick
        //--------------------------------------------------------------------
        private void timer1_Tick(object sender, EventArgs e) {
            HandleTimer();
        }

        //--------------------------------------------------------------------
        // menuFile_Popup
        //--------------------------------------------------------------------
        private void menuFile_Popup(object sender, EventArgs e) {
            HandleFileMenuPopup();
        }

        //--------------------------------------------------------------------
        // menuFormatRaw_Click
        //--------------------------------------------------------------------
        private void menuFormatRaw_Click(object sender, EventArgs e) {
            HandleFormatChange(EFormat.Raw);
        }

        //--------------------------------------------------------------------
        // menuFormatLinksys_Click
        //--------------------------------------------------------------------
        private void menuFormatLinksys_Click(object sender, EventArgs e) {
            HandleFormatChange(EFormat.Linksys);
        }

        //--------------------------------------------------------------------
        // menuFileStop_Click
        //--------------------------------------------------------------------
        private void menuFileStop_Click(object sender, EventArgs e) {
            // Ends logging only; the listener keeps running and lines keep appearing on screen.
            CloseLogFile();
        }
#endregion

#region Initialization

        //-------------------------------------------
        // InitListView
        //
        //-------------------------------------------
        protected void InitListView() {
            // BeginUpdate and EndUpdate stop repainting while the columns are rebuilt;
            // HandleFormatChange calls the worker directly because it already holds its own update
            // block.
            lvOutput.BeginUpdate();
            InitListViewWorker();
            lvOutput.EndUpdate();
        }

        //--------------------------------------------------------------------
        // InitListViewWorker [protected]
        //
        // Initializes the output display list for trap output, taking the
        // current format mode into account.
        //
        //--------------------------------------------------------------------
        protected void InitListViewWorker() {
            // clear previous contents
            lvOutput.Items.Clear();
            // Items are cleared along with the columns because their sub-items belong to the old
            // layout; a caller that wants the rows back must save their Tags first, as
            // HandleFormatChange does.
            lvOutput.Columns.Clear();

            // An unrecognised format falls back to the single raw column.
            switch (efmt) {
                case EFormat.Linksys:  InitLinksys();    break;
                case EFormat.Raw:      InitRaw();        break;
                default:               InitRaw();        break;
            }

        }

        //--------------------------------------------------------------------
        // InitRaw [protected]
        //
        // Initializes the output display list for trap output.
        //--------------------------------------------------------------------
        protected void InitRaw() {
            ColumnHeader col = new ColumnHeader();
            col.Text = "SNMP Data";
            // Width is taken from the list's width at this moment, so the single column matches
            // the window size when it is built and does not follow later resizes.
            col.Width = lvOutput.Width;
            lvOutput.Columns.Add(col);
        }

        //--------------------------------------------------------------------
        // InitLinksys [protected]
        //
        // Initializes the output display list for trap output, in a format 
        // tailored for Linksys-specific formats.
        //
        //--------------------------------------------------------------------
        protected void InitLinksys() {
            ColumnHeader col;

            // The seven widths sum to 692 pixels, close to the 688-pixel client width set in
            // InitializeComponent; the header order here must match EColumnLinksys.
            col = new ColumnHeader();
            col.Text = "Time";
            col.Width = 60;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Router";
            col.Width = 100;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Dir";
            col.Width = 40;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Source IP";
            col.Width = 100;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Src Port";
            col.Width = 60;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Target";
            col.Width = 272;
            lvOutput.Columns.Add(col);

            col = new ColumnHeader();
            col.Text = "Tg Port";
            col.Width = 60;
            lvOutput.Columns.Add(col);
        }
#endregion

#region Trap message publishing

        //--------------------------------------------------------------------
        // ParseTrapLine [protected]
        //
        // Parses out a trap message into Linksys/firewall relevant object.
        //
        // Representative line:
        // 
        //   @out    192.168.0.20    3754     www.google.com   80
        //
        //--------------------------------------------------------------------
        protected bool ParseTrapLine(TrapListener.TrapLine tl, out TrapInfo tinfo) {
            // The out parameter is assigned first so every return leaves it set; ipRouter is
            // filled before the match, so after a false return the struct holds only the router
            // address.
            tinfo = new TrapInfo();

            tinfo.ipRouter = tl.Host;


            Match mp = reLineLinksys.Match(tl.Line);
            if (!mp.Success) {
                return false;
            }

            tinfo.dt = tl.TimeStamp;

            // Any direction word other than "out", including "OUT", leaves bOut false, so the line
            // is shown as "in".
            tinfo.bOut = mp.Result("${dir}").CompareTo("out") == 0;
            
            tinfo.ipSource = IPAddress.Parse(mp.Result("${ip}"));

            // Convert.ToInt32 throws OverflowException for a digit run larger than Int32.MaxValue.
            tinfo.iSourcePort = Convert.ToInt32(mp.Result("${pta}"));

            tinfo.sTargetDomain = mp.Result("${ht}");

            tinfo.iTargetPort = Convert.ToInt32(mp.Result("${ptb}"));

            return true;
        }

        //--------------------------------------------------------------------
        // TrapMessageLinksys [protected]
        //
        // Displays trap messages in Linksys/firewall logging format.
        //
        //--------------------------------------------------------------------
        protected ListViewItem TrapMessageLinksys(TrapListener.TrapLine tl) {
            ListViewItem lvi = null;
            TrapInfo tinfo;

            // When the line does not parse, no item is made and null is returned, so TrapMessage
            // still logs that line but it is not shown in this format.
            if (ParseTrapLine(tl, out tinfo)) {

                // Records the source address from inside the line, in addition to the sending host
                // that TrapMessage records.
                AddIPAddress(tinfo.ipSource, tl.TimeStamp);

                string[] rgs = new string[(int)EColumnLinksys.Max];

                string s;
                // Indexing by column value keeps each string in the same slot as its header; the
                // default case is reached only if EColumnLinksys gains a value below Max without a
                // matching case here.
                for (int i=0; i<(int)EColumnLinksys.Max; i++) {
                    switch ( (EColumnLinksys) i ) {
                        case EColumnLinksys.Date:
                            // Only the time of day is shown; the full timestamp stays in the
                            // TrapLine kept in the item's Tag.
                            s = tinfo.dt.ToShortTimeString(); break;
                        case EColumnLinksys.Router:
                            s = tinfo.ipRouter.ToString(); break;
                        case EColumnLinksys.Direction:
                            s = tinfo.bOut ? "out" : "in"; break;
                        case EColumnLinksys.SourceIP:
                            s = tinfo.ipSource.ToString(); break;
                        case EColumnLinksys.SourcePort:
                            s = tinfo.iSourcePort.ToString(); break;
                        case EColumnLinksys.Target:
                            s = tinfo.sTargetDomain; break;
                        case EColumnLinksys.TargetPort:
                            s = tinfo.iTargetPort.ToString(); break;
                        default:
                            s = "???"; break;
                    }
                    rgs[i] = s;
                }

                // The first string becomes the item text and the rest become its sub-items, one
                // per column.
                lvi = new ListViewItem(rgs);
            }

            return lvi;
        }

        //--------------------------------------------------------------------
        // TrapMessageRaw [protected]
        //
        // Displays trap messages in 'raw' format.
        //
        //--------------------------------------------------------------------
        protected ListViewItem TrapMessageRaw(TrapListener.TrapLine tl) {
            // One string for the single raw column, taken from TrapLine.ToString; unlike the
            // parsed format, this path never returns null.
            return new ListViewItem(tl.ToString());
        }

        //--------------------------------------------------------------------
        // CreateItem [protected]
        //
        // Creates the display item for a trap message in the current format.
        //
        //--------------------------------------------------------------------
        protected ListViewItem CreateItem(TrapListener.TrapLine tl) {
            ListViewItem lvi = null;

            // There is no default case, so a format not listed here returns null, which callers
            // treat as nothing to display.
            switch (efmt) {
                case EFormat.Linksys:  lvi = TrapMessageLinksys(tl);   break;
                case EFormat.Raw:      lvi = TrapMessageRaw(tl);       break;
            }

            return lvi;
        }

        //--------------------------------------------------------------------
        // AddIPAddress [protected]
        //
        // Adds an IP address (and current time) to the list of unique IP 
        // addresses received during trap listening.
        //
        //--------------------------------------------------------------------
        protected void AddIPAddress(IPAddress ip, DateTime dt) {
            // The first sighting wins: a repeated address keeps its earlier time, so the stored
            // value is when the address was first seen since the last clear.
            if (!hshAddresses.ContainsKey(ip)) {
                hshAddresses[ip] = dt;
            }
        }
#endregion

#region Log file handling

        //-------------------------------------------
        // WriteLog [protected]
        //
        // Adds a line in the log file.
        //
        //-------------------------------------------
        protected void WriteLog(TrapListener.TrapLine tl) {
            // Lines go through the StreamWriter buffer and reach the file when the buffer fills or
            // when CloseLogFile closes the writer.
            if (!Logging) {
                return;
            }

            // The file gets ToLongString, while the raw display uses ToString.
            txw.WriteLine(tl.ToLongString());
        }

        //-------------------------------------------
        // WriteDisplayToLog [protected]
        //
        //-------------------------------------------
        protected void WriteDisplayToLog() {
            if (!Logging) {
                return;
            }

            TrapListener.TrapLine tl;
            foreach (ListViewItem lvi in lvOutput.Items) {
                // Relies on every displayed item carrying its TrapLine in Tag, which TrapMessage
                // and HandleFormatChange both set. Lines are written in display order, oldest
                // first; lines removed by trimming or dropped by a failed parse are not included.
                tl = (TrapListener.TrapLine)lvi.Tag;
                WriteLog(tl);
            }
        }
#endregion

#region Trap message event handling

        //--------------------------------------------------------------------
        // TrapMessage [protected]
        //
        // Received trap message from Listener object, adds the line to the
        // output box for display, adjusting the output in terms of the 
        // current format style.
        //
        //--------------------------------------------------------------------
        protected void TrapMessage(object sender, TrapListener.TrapLine tl) {
            // log the message, regardless of display format
            WriteLog(tl);

            // make sure to keep track of unique IP addresses
            AddIPAddress(tl.Host, tl.TimeStamp);

            // Logging and address tracking happen before the format decides whether the line can
            // be shown, so a line that fails to parse is still logged and its host still counted.
            ListViewItem lvi = CreateItem(tl);

            // save trap message info in tag, and add to output listbox
            if (lvi != null) {
                // The TrapLine in Tag is the only copy kept for each row; format switches and log
                // dumps read it back from here.
                lvi.Tag = tl;
                lvOutput.Items.Add(lvi);

                // show in view
                lvi.EnsureVisible();
            }
        }

        //--------------------------------------------------------------------
        // HandleFormatChange [protected]
        //
        // Received format change request, changes format, and re-displays
        // currently displayed list of items 
        //
        //--------------------------------------------------------------------
        protected void HandleFormatChange(EFormat efmtNew) {
            // Choosing the format already in use does nothing, and the existing rows are left
            // untouched.
            if (efmtNew == efmt) {
                return;
            }

            efmt = efmtNew;

            // note related messages in current display 
            TrapListener.TrapLine[] rgtl = new TrapListener.TrapLine[lvOutput.Items.Count];
            int i = 0;
            foreach (ListViewItem lvi in lvOutput.Items) {
                // Tags are copied out before InitListViewWorker clears the items, because the rows
                // are the only place the lines are held.
                rgtl[i++] = (TrapListener.TrapLine) lvi.Tag;
            }

            // batch update during re-display, change list view definition in terms
            // of new format
            lvOutput.BeginUpdate();
            InitListViewWorker();


            // use new format to re-display old messages
            ListViewItem lviNew = null;
            // Lines that fail to parse under the new format are left out and their Tags are gone,
            // so switching back to raw does not bring them back.
            for (int j=0; j<rgtl.Length; j++) {
                lviNew = CreateItem(rgtl[j]);
                if (lviNew != null) {
                    lviNew.Tag = rgtl[j];
                    lvOutput.Items.Add(lviNew);
                }
            }

            if (lvOutput.Items.Count > 0) {
                // Scrolls to the newest row; this is skipped on an empty list, which has no last
                // index.
                lvOutput.EnsureVisible(lvOutput.Items.Count - 1);
            }

            lvOutput.EndUpdate();

            // Moves the Format menu check mark to the new format.
            HandleActivation();
        }
#endregion

#region High level event handlers

        //-------------------------------------------
        // HandleLoad
        //
        //-------------------------------------------
        private void HandleLoad() {
            // initialize list view, and commence listen
            InitListView();

            // The handler is attached before Listen is called, so it is in place when listening
            // begins.
            listener.ControlNotify = this;
            listener.TrapNotifyEvent += new TrapListener.TrapNotify(TrapMessage);
            listener.Listen();

            // Sets the initial Format menu check marks to match efmt.
            HandleActivation();
        }

        //-------------------------------------------
        // HandleClosing
        //
        //-------------------------------------------
        private void HandleClosing() {
            // shut down UDP listen loop
            Cursor.Current = Cursors.WaitCursor;

            // Stop comes before Set, so whatever waits on mrevListen is released only after Stop
            // has returned.
            listener.Stop();
            mrevListen.Set();

            // make sure log file is closed down
            CloseLogFile();

            Cursor.Current = Cursors.Default;
        }

        //-------------------------------------------
        // HandleClear
        //
        //-------------------------------------------
        private void HandleClear() {
            // Clears the on-screen rows and the address table together, so UniqueAddresses starts
            // empty; the log file and the listener are left as they are.
            lvOutput.Items.Clear();
            hshAddresses.Clear();

            this.Refresh();
        }

        //-------------------------------------------
        // HandleActivation
        //
        //-------------------------------------------
        private void HandleActivation() {
            this.menuFormatLinksys.Checked = (efmt == EFormat.Linksys);
            this.menuFormatRaw.Checked = (efmt == EFormat.Raw);
        }

        //-------------------------------------------
        // HandleTimer
        //
        //-------------------------------------------
        private void HandleTimer() {

            // re-entrancy guard
            if (cTimerEntries > 0) {
                // MessageBox.Show below runs a modal message loop during which further one-second
                // ticks still fire; the counter makes those nested calls return at once.
                return;
            }

            // guard againt running after window has been killed
            if (listener == null) {
                return;
            }

            cTimerEntries++;

            // check for error in listener
            int iError;
            string sError;
            // A failed listener is stopped before the message is shown, then the form is closed,
            // which runs HandleClosing.
            if (!listener.Success(out iError, out sError)) {
                listener.Stop();

                string sMessage = string.Format("Error in socket handling: {0} ({1}).",
                                                sError, iError);
                // Example: error 10048 produces "Error in socket handling: <text> (10048)."
                // followed by a tab and the port hint.
                if (iError == WSAEADDRINUSE) {
                    sMessage += "\tHint: check for other applications listening on port 162.";
                }

                MessageBox.Show(this, sMessage, "Listener Error");

                Close();
            }

            // check for buffer overflow
            if (lvOutput.Items.Count > cLinesMax) {
                // delete overflow

                while (lvOutput.Items.Count > cLinesMax) {
                    // Removes index 0, the oldest row; with 520 rows this runs 20 times and leaves
                    // the newest 500. Between ticks the list can grow past cLinesMax.
                    lvOutput.Items.RemoveAt(0);
                }

                // Scrolls back to the newest row after the removals shift the list; exactly
                // cLinesMax rows remain here, so the index is valid.
                lvOutput.EnsureVisible(lvOutput.Items.Count - 1);
            }


            cTimerEntries--;
        }

        //-------------------------------------------
        // CloseLogFile
        //
        //-------------------------------------------
        private void CloseLogFile() {
            if (!Logging) {
                return;
            }

            // The writer is closed first so its buffered text is flushed into fsLog before the
            // stream closes; both fields are nulled so Logging becomes false.
            txw.Close(); txw = null;
            fsLog.Close(); fsLog = null;
        }

        //-------------------------------------------
        // OpenLogFile [private]
        //
        // Opens a log file for trap messages
        //
        //-------------------------------------------
        private void OpenLogFile(bool bAppend, string sfn) {
            string sError = null;            // error info

            try {
                // Any current log is closed first, so a failure below leaves logging off rather
                // than still writing to the old file.
                CloseLogFile();

                // Append needs both bAppend and an existing file; otherwise Create makes a new
                // file or truncates an existing one.
                FileMode fm = (bAppend && File.Exists(sfn)) ?
                                                FileMode.Append : FileMode.Create;
                // FileShare.Read lets other programs read the log while it is being written.
                fsLog = new FileStream(sfn, fm, FileAccess.Write, FileShare.Read);
                txw = new StreamWriter(fsLog);

                // Set only after both opens succeed, so a failed open keeps the previous name.
                sfnLogFile = sfn;
            } catch (Exception exc) {
                // The error is kept and shown after the try block, in a message box owned by this
                // form.
                sError = exc.Message;
            }

            if (sError != null) {
                MessageBox.Show(this, sError, "Log File Open Error");
            }
        }

        //-------------------------------------------
        // HandleSave
        //
        //-------------------------------------------
        private void HandleSave() {
            string sError = null;            // error info

            try {
                saveFileDialog1.Filter = "Trap Files (*.txt)|*.txt";
                saveFileDialog1.Title = "Save Trap Messages";

                // The last log name, if there is one, seeds the dialog's folder and file name.
                if (sfnLogFile != null) {
                    string sDir = Path.GetDirectoryName(sfnLogFile);
                    string sFilename = Path.GetFileName(sfnLogFile);

                    // provide current log file name as initial default
                    saveFileDialog1.InitialDirectory = sDir;
                    saveFileDialog1.FileName = sFilename;
                }

                saveFileDialog1.CheckPathExists = true;
                saveFileDialog1.ValidateNames = true;
                // There is no overwrite prompt because the chosen file is opened for append, which
                // keeps what is already in it.
                saveFileDialog1.OverwritePrompt = false;

                if (saveFileDialog1.ShowDialog(this) == DialogResult.OK) {
                    // OpenLogFile reports its own errors; if it fails, Logging is false and
                    // WriteDisplayToLog returns without writing.
                    string sfn = saveFileDialog1.FileName;

                    // open the log file, and make it stick
                    OpenLogFile(true, sfn);

                    // check if they want current display dumped into new log file
                    if (lvOutput.Items.Count > 0 &&
                        FormPingView.YesNoQuestion(this, 
                                "Write current log records to new log file?",
                                "Create Log File")) {

                        // dump display log records to file
                        WriteDisplayToLog();
                    }
                }
            } catch (Exception exc) {
                // Exceptions from the dialog or from the dump are shown once, after the try block.
                sError = exc.Message;
            }

            if (sError != null) {
                MessageBox.Show(this, sError, "Trap Log File Save Error");
            }

            // Refreshes the format check marks; the File menu state is rebuilt separately in
            // HandleFileMenuPopup each time that menu opens.
            HandleActivation();
        }

        //-------------------------------------------
        // HandleFileMenuPopup
        //
        //-------------------------------------------
        private void HandleFileMenuPopup() {

            // Recomputed on every popup, so the Stop item names the file currently open and is
            // disabled when nothing is being logged, while the Log item is checked whenever a log
            // is open.
            string sStopable = ((fsLog != null) ? 
                            string.Format("Stop logging to '{0}'", fsLog.Name) : 
                            "Stop");

            menuFileSave.Checked = fsLog != null;
            menuFileStop.Text = sStopable;
            menuFileStop.Enabled = (fsLog != null);
        }

#endregion

    }
}
