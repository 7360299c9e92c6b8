/*
 * Lists the collection's proxy servers, one row each with host, port, masked password, timeout and
 * the number of collection targets whose ProxyGuid matches its key. Add, Change and Delete act
 * only on dictWork, a copy built in the constructor, and each rebuilds the list through
 * ReloadList. OK puts that copy into the collection, and Cancel discards it. HandleActivation sets
 * which fields and buttons work from the running flag and the current selection, and runs after
 * each selection change and each delete.
 */
using System;
using System.Windows.Forms;
using PVHTTPProxyLib;

namespace PingView
{
    /// <summary>
    /// Lists, adds, changes and deletes the collection's proxy servers. Edits are made on a copy
    /// that OK hands back to the collection; while the collection runs the list is read only.
    /// </summary>
    public class FormProxies : Form
    {
        #region Private Members

        private PingCollection pngColl;
        private bool bRunning;
        /// <summary>
        /// Keyed by the collection's own guids, so targets still find their proxy after OK.
        /// </summary>
        private DictionaryProxies dictWork;

        private ListView lvwProxies;
        private Label lblHost;
        private TextBox tbxHost;
        private Label lblPort;
        private NumericUpDown nudPort;
        private Label lblPassword;
        private TextBox tbxPassword;
        private Label lblTimeout;
        private NumericUpDown nudTimeout;
        private Button butnAdd;
        private Button butnChange;
        private Button butnDelete;
        private Button butnOK;
        private Button butnCancel;

        #endregion

        #region Constructor

        public FormProxies(PingCollection pngColl, bool bRunning)
        {
            this.pngColl = pngColl;
            this.bRunning = bRunning;

            // Copies, so Cancel leaves the collection's servers untouched.
            dictWork = new DictionaryProxies();
            foreach (Guid guid in pngColl.ProxyDictionary.Keys)
                dictWork.Add(guid, CopyServer(pngColl.ProxyDictionary[guid]));

            InitializeComponent();
            // Guid.Empty asks for no selected row, so Change and Delete start disabled.
            ReloadList(Guid.Empty);
            HandleActivation();
        }

        #endregion

        #region Designer generated code

        /// <summary>
        /// The spin boxes bound the values: port 1 to IPEndPoint.MaxPort, and timeout 100 to 600000
        /// ms. Cancel closes through its DialogResult, while OK has none and closes only when
        /// butnOK_Click sets one.
        /// </summary>
        private void InitializeComponent()
        {
            this.lvwProxies = new ListView();
            this.lblHost = new Label();
            this.tbxHost = new TextBox();
            this.lblPort = new Label();
            this.nudPort = new NumericUpDown();
            this.lblPassword = new Label();
            this.tbxPassword = new TextBox();
            this.lblTimeout = new Label();
            this.nudTimeout = new NumericUpDown();
            this.butnAdd = new Button();
            this.butnChange = new Button();
            this.butnDelete = new Button();
            this.butnOK = new Button();
            this.butnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudTimeout)).BeginInit();
            this.SuspendLayout();
            //
            // lvwProxies
            //
            this.lvwProxies.Columns.Add("Host Name", 170);
            this.lvwProxies.Columns.Add("Port", 60);
            this.lvwProxies.Columns.Add("Password", 70);
            this.lvwProxies.Columns.Add("Timeout (ms)", 85);
            this.lvwProxies.Columns.Add("Targets", 60);
            this.lvwProxies.FullRowSelect = true;
            this.lvwProxies.HideSelection = false;
            this.lvwProxies.MultiSelect = false;
            this.lvwProxies.View = View.Details;
            this.lvwProxies.Location = new System.Drawing.Point(12, 12);
            this.lvwProxies.Size = new System.Drawing.Size(460, 150);
            this.lvwProxies.TabIndex = 0;
            this.lvwProxies.SelectedIndexChanged += new EventHandler(this.lvwProxies_SelectedIndexChanged);
            //
            // host, port, password, timeout
            //
            this.lblHost.Text = "Host Name:";
            this.lblHost.Location = new System.Drawing.Point(12, 175);
            this.lblHost.Size = new System.Drawing.Size(80, 20);
            this.tbxHost.Location = new System.Drawing.Point(95, 172);
            this.tbxHost.Size = new System.Drawing.Size(200, 20);
            this.tbxHost.TabIndex = 1;
            this.lblPort.Text = "Port:";
            this.lblPort.Location = new System.Drawing.Point(310, 175);
            this.lblPort.Size = new System.Drawing.Size(40, 20);
            this.nudPort.Location = new System.Drawing.Point(352, 172);
            this.nudPort.Size = new System.Drawing.Size(80, 20);
            this.nudPort.Minimum = 1;
            this.nudPort.Maximum = System.Net.IPEndPoint.MaxPort;
            this.nudPort.Value = PVHelperDefaults.DefaultProxyServerPort;
            this.nudPort.TabIndex = 2;
            this.lblPassword.Text = "Password:";
            this.lblPassword.Location = new System.Drawing.Point(12, 205);
            this.lblPassword.Size = new System.Drawing.Size(80, 20);
            this.tbxPassword.Location = new System.Drawing.Point(95, 202);
            this.tbxPassword.Size = new System.Drawing.Size(200, 20);
            this.tbxPassword.UseSystemPasswordChar = true;
            this.tbxPassword.TabIndex = 3;
            this.lblTimeout.Text = "Timeout (ms):";
            this.lblTimeout.Location = new System.Drawing.Point(310, 205);
            this.lblTimeout.Size = new System.Drawing.Size(80, 20);
            this.nudTimeout.Location = new System.Drawing.Point(392, 202);
            this.nudTimeout.Size = new System.Drawing.Size(80, 20);
            this.nudTimeout.Minimum = 100;
            this.nudTimeout.Maximum = 600000;
            this.nudTimeout.Increment = 1000;
            this.nudTimeout.Value = ProxiedResponse.DefaultResponseTimeOut;
            this.nudTimeout.TabIndex = 4;
            //
            // buttons
            //
            this.butnAdd.Text = "&Add";
            this.butnAdd.Location = new System.Drawing.Point(12, 240);
            this.butnAdd.TabIndex = 5;
            this.butnAdd.Click += new EventHandler(this.butnAdd_Click);
            this.butnChange.Text = "C&hange";
            this.butnChange.Location = new System.Drawing.Point(92, 240);
            this.butnChange.TabIndex = 6;
            this.butnChange.Click += new EventHandler(this.butnChange_Click);
            this.butnDelete.Text = "&Delete";
            this.butnDelete.Location = new System.Drawing.Point(172, 240);
            this.butnDelete.TabIndex = 7;
            this.butnDelete.Click += new EventHandler(this.butnDelete_Click);
            this.butnOK.Text = "OK";
            this.butnOK.Location = new System.Drawing.Point(316, 280);
            this.butnOK.TabIndex = 8;
            this.butnOK.Click += new EventHandler(this.butnOK_Click);
            this.butnCancel.Text = "Cancel";
            this.butnCancel.DialogResult = DialogResult.Cancel;
            this.butnCancel.Location = new System.Drawing.Point(397, 280);
            this.butnCancel.TabIndex = 9;
            //
            // FormProxies
            //
            this.AcceptButton = this.butnOK;
            this.CancelButton = this.butnCancel;
            this.ClientSize = new System.Drawing.Size(484, 315);
            this.Controls.AddRange(new Control[] {
                this.lvwProxies, this.lblHost, this.tbxHost, this.lblPort, this.nudPort,
                this.lblPassword, this.tbxPassword, this.lblTimeout, this.nudTimeout,
                this.butnAdd, this.butnChange, this.butnDelete, this.butnOK, this.butnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Collection Proxies";
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudTimeout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Private Methods

        private static ProxyServer CopyServer(ProxyServer psrvr)
        {
            // Copies the four values the form shows and edits into a new server, so editing
            // dictWork never changes the collection's own objects.
            ProxyServer psrvrCopy = new ProxyServer(psrvr.Hostname, psrvr.Port, psrvr.ProxyPassword);
            psrvrCopy.TimeOutMS = psrvr.TimeOutMS;
            return psrvrCopy;
        }

        private Guid SelectedGuid
        {
            get
            {
                if (lvwProxies.SelectedItems.Count == 0)
                    return Guid.Empty;
                // Each row's Tag holds its dictionary key, set in ReloadList.
                return (Guid)lvwProxies.SelectedItems[0].Tag;
            }
        }

        private void ReloadList(Guid guidSel)
        {
            lvwProxies.BeginUpdate();
            lvwProxies.Items.Clear();
            foreach (Guid guid in dictWork.Keys)
            {
                ProxyServer psrvr = dictWork[guid];

                int cTargets = 0;
                // Counts come from the collection's current targets, so every rebuild walks all
                // targets once for each proxy.
                foreach (PingTarget pt in pngColl)
                {
                    if (pt.ProxyGuid == guid)
                        cTargets++;
                }

                ListViewItem lvi = new ListViewItem(new string[] {
                    psrvr.Hostname,
                    psrvr.Port.ToString(),
                    string.IsNullOrEmpty(psrvr.ProxyPassword) ? "" : "****",
                    psrvr.TimeOutMS.ToString(),
                    cTargets.ToString() });
                lvi.Tag = guid;
                lvwProxies.Items.Add(lvi);
                // Reselects the row for guidSel, so an added or changed server stays selected.
                lvi.Selected = (guid == guidSel);
            }
            lvwProxies.EndUpdate();
        }

        private void HandleActivation()
        {
            bool bSelected = (SelectedGuid != Guid.Empty);

            // While running, the text boxes can still be selected and copied but not typed into,
            // and the spin boxes and edit buttons are off.
            tbxHost.ReadOnly = tbxPassword.ReadOnly = bRunning;
            nudPort.Enabled = nudTimeout.Enabled = !bRunning;
            butnAdd.Enabled = !bRunning;
            butnChange.Enabled = butnDelete.Enabled = !bRunning && bSelected;

            // While running nothing can be changed, so there is nothing to accept.
            butnOK.Visible = !bRunning;
            if (bRunning)
                butnCancel.Text = "Close";
        }

        /// <returns>The server from the entry fields, or null (after telling the user) if invalid.</returns>
        private ProxyServer ServerFromFields()
        {
            string sPassword = tbxPassword.Text;
            // An empty password is stored as null, which the list shows blank and the field
            // reloads as empty; the host is trimmed.
            ProxyServer psrvr = new ProxyServer(tbxHost.Text.Trim(), (int)nudPort.Value,
                sPassword.Length == 0 ? null : sPassword);
            psrvr.TimeOutMS = (int)nudTimeout.Value;

            if (!psrvr.IsValid)
            {
                MessageBox.Show(this, "Enter the proxy server's host name and port.", "Collection Proxies",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }

            return psrvr;
        }

        #endregion

        #region Event Handlers

        private void lvwProxies_SelectedIndexChanged(object sender, EventArgs e)
        {
            Guid guid = SelectedGuid;
            if (guid != Guid.Empty)
            {
                ProxyServer psrvr = dictWork[guid];
                tbxHost.Text = psrvr.Hostname;
                // NumericUpDown throws for a Value outside Minimum..Maximum, so stored values are
                // clamped: a 50 ms timeout shows as 100, and pressing Change would then save 100.
                nudPort.Value = Math.Max(nudPort.Minimum, Math.Min(nudPort.Maximum, psrvr.Port));
                tbxPassword.Text = psrvr.ProxyPassword ?? "";
                nudTimeout.Value = Math.Max(nudTimeout.Minimum, Math.Min(nudTimeout.Maximum, psrvr.TimeOutMS));
            }

            HandleActivation();
        }

        private void butnAdd_Click(object sender, EventArgs e)
        {
            ProxyServer psrvr = ServerFromFields();
            if (psrvr == null)
                return;

            // A new guid means no target refers to this server yet, so its Targets count is 0.
            Guid guid = Guid.NewGuid();
            dictWork.Add(guid, psrvr);
            ReloadList(guid);
        }

        private void butnChange_Click(object sender, EventArgs e)
        {
            Guid guid = SelectedGuid;
            ProxyServer psrvr = ServerFromFields();
            if (guid == Guid.Empty || psrvr == null)
                return;

            // The guid stays, so the targets using this proxy keep it.
            dictWork[guid] = psrvr;
            ReloadList(guid);
        }

        private void butnDelete_Click(object sender, EventArgs e)
        {
            Guid guid = SelectedGuid;
            if (guid == Guid.Empty)
                return;

            dictWork.Remove(guid);
            ReloadList(Guid.Empty);
            // The reload leaves no row selected, so this call turns Change and Delete off.
            HandleActivation();
        }

        private void butnOK_Click(object sender, EventArgs e)
        {
            // Targets left without their proxy are pruned by the caller after OK.
            pngColl.ProxyDictionary = dictWork;
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }

        #endregion
    }
}
