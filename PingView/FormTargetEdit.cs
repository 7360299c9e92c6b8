/*
 * Provides a modal dialog that edits one PingTarget against its PingCollection. On Load it fills
 * the type and proxy lists, copies the target into the controls, and calls HandleActivation, which
 * shows, hides and enables controls for the selected type. The user's changes go through event
 * handlers that the shared cFiddle counter silences while code sets controls itself. Type changes
 * reset or reload fields, and address validation resolves names and fills the IP and MAC boxes. OK
 * copies the controls back into the target through StoreFields, and Test copies them into a new
 * target from the collection and pings that target.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using ZenraTra.Net;
using PVHTTPProxyLib;

namespace PingView
{
	/// <summary>
	/// Used to edit the IP or DNS name, Description, Location and Repair description of a PingTarget
	/// </summary>
	public class FormTargetEdit : Form
	{

		#region Nested Types

		/// <summary>
		/// Port list editing hack.
		/// </summary>
		public class KnownPort
		{
			/// <summary>
			/// Text for the placeholder entry at index 0 of the port list, and for any port outside
			/// the valid range.
			/// </summary>
			public static string NonStandard
			{
				get { return "<non-standard port number>";}
			}

			private int iPort;
			private string sName;

			/// <summary>
			/// No range check is made, so negative or too-large ports can be stored; ToString shows
			/// them as NonStandard.
			/// </summary>
			public KnownPort(int iPort, string sName)
			{
				this.iPort = iPort;
				this.sName = sName;
			}

			public int Port
			{
				get { return iPort; }
			}

			public string Name
			{
				get { return sName; }
			}

			public override string ToString()
			{
				// Ports outside [0..65535], such as the -1 placeholder, display as the
				// non-standard text instead of "port / name".
				if (iPort < 0 || iPort >= 65536) return NonStandard;
				return string.Format("{0} / {1}", iPort, sName);
			}
		}

		#endregion

		#region Fields

		/// <summary>
		/// The target being edited. OK writes the controls straight into it, and the constructor
		/// rejects null.
		/// </summary>
		private PingTarget pt;
		/// <summary>
		/// Supplies the proxy dictionary, server settings, MakeTarget and PerformPing to this
		/// dialog.
		/// </summary>
		private PingCollection pngColl;

		/// <summary>
		/// Entry 0 must stay the non-standard placeholder: SyncKnownPort falls back to index 0 for
		/// any port not in this list.
		/// </summary>
		private KnownPort[] aPorts = new KnownPort[] { 

			new KnownPort(-1, KnownPort.NonStandard),

		new KnownPort (    1, "TCP Port Service Multiplexer (TCPMUX)"),
		new KnownPort (    5, "Remote Job Entry (RJE)"),
		new KnownPort (    7, "ECHO"),
		new KnownPort (   18, "Message Send Protocol (MSP)"),
		new KnownPort (   20, "FTP -- Data"),
		new KnownPort (   21, "FTP -- Control"),
		new KnownPort (   22, "SSH Remote Login Protocol"),
		new KnownPort (   23, "Telnet"),
		new KnownPort (   25, "Simple Mail Transfer Protocol (SMTP)"),
		new KnownPort (   29, "MSG ICP"),
		new KnownPort (   37, "Time"),
		new KnownPort (   42, "Host Name Server (Nameserv)"),
		new KnownPort (   43, "WhoIs"),
		new KnownPort (   49, "Login Host Protocol (Login)"),
		new KnownPort (   53, "Domain Name System (DNS)"),
		new KnownPort (   69, "Trivial File Transfer Protocol (TFTP)"),
		new KnownPort (   70, "Gopher Services"),
		new KnownPort (   79, "Finger"),
		new KnownPort (   80, "HTTP"),
		new KnownPort (  103, "X.400 Standard"),
		new KnownPort (  108, "SNA Gateway Access Server"),
		new KnownPort (  109, "POP2"),
		new KnownPort (  110, "POP3"),
		new KnownPort (  115, "Simple File Transfer Protocol (SFTP)"),
		new KnownPort (  118, "SQL Services"),
		new KnownPort (  119, "Newsgroup (NNTP)"),
		new KnownPort (  137, "NetBIOS Name Service"),
		new KnownPort (  139, "NetBIOS Datagram Service"),
		new KnownPort (  143, "Interim Mail Access Protocol (IMAP)"),
		new KnownPort (  150, "NetBIOS Session Service"),
		new KnownPort (  156, "SQL Server"),
		new KnownPort (  161, "SNMP"),
		new KnownPort (  179, "Border Gateway Protocol (BGP)"),
		new KnownPort (  190, "Gateway Access Control Protocol (GACP)"),
		new KnownPort (  194, "Internet Relay Chat (IRC)"),
		new KnownPort (  197, "Directory Location Service (DLS)"),
		new KnownPort (  389, "Lightweight Directory Access Protocol (LDAP)"),
		new KnownPort (  396, "Novell Netware over IP"),
		new KnownPort (  443, "HTTPS"),
		new KnownPort (  444, "Simple Network Paging Protocol (SNPP)"),
		new KnownPort (  445, "Microsoft-DS"),
		new KnownPort (  458, "Apple QuickTime"),
		new KnownPort (  546, "DHCP Client"),
		new KnownPort (  547, "DHCP Server"),
		new KnownPort (  563, "SNEWS"),
		new KnownPort (  569, "MSN"),
		new KnownPort ( 1080, "Socks"),
		new KnownPort (PingCollection.DefaultRemotePort, "P/V Server"),

		};

		#region Non-Generated

		/// <summary>
		/// Nesting counter: while above zero, the SelectedIndexChanged, TextChanged and Validating
		/// handlers return at once, so code can set controls without re-entering type, port or
		/// proxy handling. Every increment is paired with a decrement.
		/// </summary>
		private int cFiddle;

		/// <summary>
		/// When false, HandleActivation disables Test, the server fields and every other visible
		/// control except Cancel.
		/// </summary>
		private bool bUpdateAllowed = true;
		/// <summary>
		/// True while the management URL is derived from address and port. tbxMgmt_Leave turns it
		/// off when the user edits the URL, and StoreFields then stores the typed URL instead of
		/// null.
		/// </summary>
		private bool bMgmtAuto = true;

		/// <summary>
		/// The MAC address last loaded or discovered. StoreFields writes it back only when it is
		/// non-null and differs from the target's, ignoring case.
		/// </summary>
		private string sMacAddressSave;
		/// <summary>
		/// Text form of the resolved IP address, or null for the void address. StoreFields sets
		/// IPAddressDNS only when this text parses as an IP address.
		/// </summary>
		private string sIPAddressSave;
		/// <summary>
		/// The target's stored management URL, read on each reload; whether it is empty decides
		/// bMgmtAuto.
		/// </summary>
		private string sMgmtUrlSave;
		private PingTarget.EType eptTypeLast;
		
		#endregion

		private System.Windows.Forms.Button butnOK;
		private System.Windows.Forms.Button butnCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblPings;
		private System.Windows.Forms.CheckBox ckbxIgnore;
		private System.Windows.Forms.TextBox tbxAddress;
		private System.Windows.Forms.TextBox tbxName;
		private System.Windows.Forms.TextBox tbxLocation;
		private System.Windows.Forms.TextBox tbxRepair;
		private System.Windows.Forms.NumericUpDown nudPings;
		private System.Windows.Forms.Label lblMAC;
		private System.Windows.Forms.TextBox tbxMac;
		private System.Windows.Forms.CheckBox ckbxVital;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cbxType;
		private System.Windows.Forms.RichTextBox rtbxTest;
		private System.Windows.Forms.Button butnTest;
		private System.Windows.Forms.TextBox tbxPort;
		private System.Windows.Forms.Label lblTcpPort;
		private System.Windows.Forms.ComboBox cbxPortNames;
		private System.Windows.Forms.Label lblMgmt;
		private System.Windows.Forms.TextBox tbxMgmt;
		private System.Windows.Forms.CheckBox ckbxPassThru;
		private System.Windows.Forms.Label lblIpa;
		private System.Windows.Forms.Label lblTcpPort2;
		private System.Windows.Forms.Label lblPVSPassword;
		private System.Windows.Forms.TextBox tbxPVSPassword;
		private System.Windows.Forms.Button butnSetDefaults;
		private IPAddressControlLib.IPAddressControl ipaAddress;
		private System.Windows.Forms.Label lblPushed;
		private System.Windows.Forms.TextBox tbxGuid;
		private System.Windows.Forms.Label lblProxy;
		private ComboBox cbxProxy;
		private System.Windows.Forms.Label lblExtension;
		private System.Windows.Forms.TextBox tbxExtension;
		private ToolTip toolTip1;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Construct
		/// <summary>
		/// Only stores its arguments. The controls are filled later by the Load event, so pt is
		/// read only once the dialog is shown.
		/// </summary>
		public FormTargetEdit(PingTarget pt, PingCollection pngColl, bool bUpdateAllowed)
		{
			InitializeComponent();

			this.pt = pt;
			this.pngColl = pngColl;
			this.bUpdateAllowed = bUpdateAllowed;
			
			// Controls are already built when a null target is rejected.
			if (null == pt)
			{
				throw new System.ApplicationException("target required in target edit form");
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormTargetEdit));
			this.butnOK = new System.Windows.Forms.Button();
			this.butnCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.lblPings = new System.Windows.Forms.Label();
			this.ckbxIgnore = new System.Windows.Forms.CheckBox();
			this.tbxAddress = new System.Windows.Forms.TextBox();
			this.tbxName = new System.Windows.Forms.TextBox();
			this.tbxLocation = new System.Windows.Forms.TextBox();
			this.tbxRepair = new System.Windows.Forms.TextBox();
			this.nudPings = new System.Windows.Forms.NumericUpDown();
			this.lblMAC = new System.Windows.Forms.Label();
			this.tbxMac = new System.Windows.Forms.TextBox();
			this.ckbxVital = new System.Windows.Forms.CheckBox();
			this.label6 = new System.Windows.Forms.Label();
			this.cbxType = new System.Windows.Forms.ComboBox();
			this.rtbxTest = new System.Windows.Forms.RichTextBox();
			this.butnTest = new System.Windows.Forms.Button();
			this.tbxPort = new System.Windows.Forms.TextBox();
			this.lblTcpPort = new System.Windows.Forms.Label();
			this.cbxPortNames = new System.Windows.Forms.ComboBox();
			this.lblMgmt = new System.Windows.Forms.Label();
			this.tbxMgmt = new System.Windows.Forms.TextBox();
			this.ckbxPassThru = new System.Windows.Forms.CheckBox();
			this.lblIpa = new System.Windows.Forms.Label();
			this.lblTcpPort2 = new System.Windows.Forms.Label();
			this.lblPVSPassword = new System.Windows.Forms.Label();
			this.tbxPVSPassword = new System.Windows.Forms.TextBox();
			this.butnSetDefaults = new System.Windows.Forms.Button();
			this.ipaAddress = new IPAddressControlLib.IPAddressControl();
			this.lblPushed = new System.Windows.Forms.Label();
			this.tbxGuid = new System.Windows.Forms.TextBox();
			this.lblProxy = new System.Windows.Forms.Label();
			this.cbxProxy = new System.Windows.Forms.ComboBox();
			this.lblExtension = new System.Windows.Forms.Label();
			this.tbxExtension = new System.Windows.Forms.TextBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.nudPings)).BeginInit();
			this.SuspendLayout();
			// 
			// butnOK
			// 
			this.butnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butnOK.Location = new System.Drawing.Point(512, 9);
			this.butnOK.Name = "butnOK";
			this.butnOK.Size = new System.Drawing.Size(75, 23);
			this.butnOK.TabIndex = 17;
			this.butnOK.Text = "OK";
			this.butnOK.Click += new System.EventHandler(this.butnOK_Click);
			// 
			// butnCancel
			// 
			this.butnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butnCancel.Location = new System.Drawing.Point(512, 41);
			this.butnCancel.Name = "butnCancel";
			this.butnCancel.Size = new System.Drawing.Size(75, 23);
			this.butnCancel.TabIndex = 18;
			this.butnCancel.Text = "Cancel";
			this.butnCancel.Click += new System.EventHandler(this.butnCancel_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(7, 90);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(152, 32);
			this.label1.TabIndex = 2;
			this.label1.Text = "IP Address, domain name or machine name:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(39, 65);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Target Description:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(54, 126);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(105, 23);
			this.label3.TabIndex = 4;
			this.label3.Text = "Location (optional):";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(34, 177);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(125, 23);
			this.label4.TabIndex = 5;
			this.label4.Text = "Repair action (optional):";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lblPings
			// 
			this.lblPings.Location = new System.Drawing.Point(15, 261);
			this.lblPings.Name = "lblPings";
			this.lblPings.Size = new System.Drawing.Size(144, 23);
			this.lblPings.TabIndex = 6;
			this.lblPings.Text = "Ping attempts per cycle:";
			this.lblPings.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// ckbxIgnore
			// 
			this.ckbxIgnore.Location = new System.Drawing.Point(405, 152);
			this.ckbxIgnore.Name = "ckbxIgnore";
			this.ckbxIgnore.Size = new System.Drawing.Size(66, 24);
			this.ckbxIgnore.TabIndex = 5;
			this.ckbxIgnore.Text = "Ignore";
			this.toolTip1.SetToolTip(this.ckbxIgnore, "Temporarily bypass testing of this target.");
			// 
			// tbxAddress
			// 
			this.tbxAddress.Location = new System.Drawing.Point(168, 95);
			this.tbxAddress.Name = "tbxAddress";
			this.tbxAddress.Size = new System.Drawing.Size(336, 21);
			this.tbxAddress.TabIndex = 2;
			this.toolTip1.SetToolTip(this.tbxAddress, "Domain name, IPv4 address or NetBIOS machine name of of target.");
			this.tbxAddress.TextChanged += new System.EventHandler(this.tbxAddress_TextChanged);
			this.tbxAddress.Enter += new System.EventHandler(this.tbxAddress_Enter);
			this.tbxAddress.Validating += new System.ComponentModel.CancelEventHandler(this.tbxAddress_Validating);
			this.tbxAddress.Validated += new System.EventHandler(this.tbxAddress_Validated);
			// 
			// tbxName
			// 
			this.tbxName.Location = new System.Drawing.Point(168, 65);
			this.tbxName.Name = "tbxName";
			this.tbxName.Size = new System.Drawing.Size(336, 21);
			this.tbxName.TabIndex = 1;
			this.toolTip1.SetToolTip(this.tbxName, "User description of target.");
			this.tbxName.Leave += new System.EventHandler(this.tbxName_Leave);
			// 
			// tbxLocation
			// 
			this.tbxLocation.Location = new System.Drawing.Point(168, 126);
			this.tbxLocation.Multiline = true;
			this.tbxLocation.Name = "tbxLocation";
			this.tbxLocation.Size = new System.Drawing.Size(416, 23);
			this.tbxLocation.TabIndex = 3;
			this.toolTip1.SetToolTip(this.tbxLocation, "User-specified location of machine or device.");
			// 
			// tbxRepair
			// 
			this.tbxRepair.Location = new System.Drawing.Point(168, 179);
			this.tbxRepair.Multiline = true;
			this.tbxRepair.Name = "tbxRepair";
			this.tbxRepair.Size = new System.Drawing.Size(416, 48);
			this.tbxRepair.TabIndex = 6;
			this.toolTip1.SetToolTip(this.tbxRepair, "Recommended repair action for reactivating this machine or device.");
			// 
			// nudPings
			// 
			this.nudPings.Location = new System.Drawing.Point(168, 264);
			this.nudPings.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.nudPings.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.nudPings.Name = "nudPings";
			this.nudPings.Size = new System.Drawing.Size(56, 21);
			this.nudPings.TabIndex = 7;
			this.nudPings.Tag = "";
			this.nudPings.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.toolTip1.SetToolTip(this.nudPings, "Number of times to attempt testing before reporting failure.");
			this.nudPings.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
			// 
			// lblMAC
			// 
			this.lblMAC.Location = new System.Drawing.Point(264, 235);
			this.lblMAC.Name = "lblMAC";
			this.lblMAC.Size = new System.Drawing.Size(85, 23);
			this.lblMAC.TabIndex = 17;
			this.lblMAC.Text = "MAC Address:";
			this.lblMAC.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// tbxMac
			// 
			this.tbxMac.Location = new System.Drawing.Point(356, 237);
			this.tbxMac.Name = "tbxMac";
			this.tbxMac.ReadOnly = true;
			this.tbxMac.Size = new System.Drawing.Size(228, 21);
			this.tbxMac.TabIndex = 18;
			this.tbxMac.Tag = "";
			this.toolTip1.SetToolTip(this.tbxMac, "Discovered MAC address of target, if applicable.");
			// 
			// ckbxVital
			// 
			this.ckbxVital.Location = new System.Drawing.Point(168, 152);
			this.ckbxVital.Name = "ckbxVital";
			this.ckbxVital.Size = new System.Drawing.Size(66, 24);
			this.ckbxVital.TabIndex = 4;
			this.ckbxVital.Text = "Vital";
			this.toolTip1.SetToolTip(this.ckbxVital, "If checked, failure of this target reports failure of entire collection.");
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(79, 35);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(80, 23);
			this.label6.TabIndex = 20;
			this.label6.Text = "Target Type:";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cbxType
			// 
			this.cbxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxType.Items.AddRange(new object[] {
            "ICMP Ping",
            "TCP Connect",
            "PingView Server",
            "Group"});
			this.cbxType.Location = new System.Drawing.Point(168, 38);
			this.cbxType.Name = "cbxType";
			this.cbxType.Size = new System.Drawing.Size(157, 21);
			this.cbxType.TabIndex = 0;
			this.toolTip1.SetToolTip(this.cbxType, "Type of target (method of testing).");
			this.cbxType.SelectedIndexChanged += new System.EventHandler(this.cbxType_SelectedIndexChanged);
			// 
			// rtbxTest
			// 
			this.rtbxTest.BackColor = System.Drawing.Color.Wheat;
			this.rtbxTest.Location = new System.Drawing.Point(17, 455);
			this.rtbxTest.Name = "rtbxTest";
			this.rtbxTest.ReadOnly = true;
			this.rtbxTest.Size = new System.Drawing.Size(572, 107);
			this.rtbxTest.TabIndex = 22;
			this.rtbxTest.Text = "";
			// 
			// butnTest
			// 
			this.butnTest.Location = new System.Drawing.Point(272, 264);
			this.butnTest.Name = "butnTest";
			this.butnTest.Size = new System.Drawing.Size(124, 23);
			this.butnTest.TabIndex = 8;
			this.butnTest.Text = "Perform Test";
			this.toolTip1.SetToolTip(this.butnTest, "Perform Ping Test");
			this.butnTest.Click += new System.EventHandler(this.butnTest_Click);
			// 
			// tbxPort
			// 
			this.tbxPort.Location = new System.Drawing.Point(460, 290);
			this.tbxPort.Name = "tbxPort";
			this.tbxPort.Size = new System.Drawing.Size(64, 21);
			this.tbxPort.TabIndex = 10;
			this.toolTip1.SetToolTip(this.tbxPort, "Current TCP port (if applicable).");
			this.tbxPort.Validating += new System.ComponentModel.CancelEventHandler(this.tbxPort_Validating);
			this.tbxPort.Validated += new System.EventHandler(this.tbxPort_Validated);
			// 
			// lblTcpPort
			// 
			this.lblTcpPort.AutoSize = true;
			this.lblTcpPort.Location = new System.Drawing.Point(59, 293);
			this.lblTcpPort.Name = "lblTcpPort";
			this.lblTcpPort.Size = new System.Drawing.Size(100, 13);
			this.lblTcpPort.TabIndex = 30;
			this.lblTcpPort.Text = "Standard TCP Port:";
			// 
			// cbxPortNames
			// 
			this.cbxPortNames.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxPortNames.FormattingEnabled = true;
			this.cbxPortNames.Location = new System.Drawing.Point(168, 291);
			this.cbxPortNames.Name = "cbxPortNames";
			this.cbxPortNames.Size = new System.Drawing.Size(228, 21);
			this.cbxPortNames.TabIndex = 9;
			this.toolTip1.SetToolTip(this.cbxPortNames, "Standard (well-known) TCP ports.");
			this.cbxPortNames.SelectedIndexChanged += new System.EventHandler(this.cbxPortNames_SelectedIndexChanged);
			// 
			// lblMgmt
			// 
			this.lblMgmt.AutoSize = true;
			this.lblMgmt.Location = new System.Drawing.Point(64, 358);
			this.lblMgmt.Name = "lblMgmt";
			this.lblMgmt.Size = new System.Drawing.Size(95, 13);
			this.lblMgmt.TabIndex = 33;
			this.lblMgmt.Text = "Management URL:";
			// 
			// tbxMgmt
			// 
			this.tbxMgmt.Location = new System.Drawing.Point(168, 355);
			this.tbxMgmt.Name = "tbxMgmt";
			this.tbxMgmt.Size = new System.Drawing.Size(416, 21);
			this.tbxMgmt.TabIndex = 15;
			this.toolTip1.SetToolTip(this.tbxMgmt, "Web address for device or machine configuration or management.");
			this.tbxMgmt.Enter += new System.EventHandler(this.tbxMgmt_Enter);
			this.tbxMgmt.Leave += new System.EventHandler(this.tbxMgmt_Leave);
			// 
			// ckbxPassThru
			// 
			this.ckbxPassThru.AutoSize = true;
			this.ckbxPassThru.Location = new System.Drawing.Point(452, 326);
			this.ckbxPassThru.Name = "ckbxPassThru";
			this.ckbxPassThru.Size = new System.Drawing.Size(128, 17);
			this.ckbxPassThru.TabIndex = 14;
			this.ckbxPassThru.Text = "Report Server Status";
			this.toolTip1.SetToolTip(this.ckbxPassThru, "Report current remote server status as target status.");
			this.ckbxPassThru.UseVisualStyleBackColor = true;
			// 
			// lblIpa
			// 
			this.lblIpa.AutoSize = true;
			this.lblIpa.Location = new System.Drawing.Point(96, 238);
			this.lblIpa.Name = "lblIpa";
			this.lblIpa.Size = new System.Drawing.Size(63, 13);
			this.lblIpa.TabIndex = 37;
			this.lblIpa.Text = "IP Address:";
			// 
			// lblTcpPort2
			// 
			this.lblTcpPort2.AutoSize = true;
			this.lblTcpPort2.Location = new System.Drawing.Point(423, 293);
			this.lblTcpPort2.Name = "lblTcpPort2";
			this.lblTcpPort2.Size = new System.Drawing.Size(31, 13);
			this.lblTcpPort2.TabIndex = 38;
			this.lblTcpPort2.Text = "Port:";
			// 
			// lblPVSPassword
			// 
			this.lblPVSPassword.AutoSize = true;
			this.lblPVSPassword.Location = new System.Drawing.Point(22, 324);
			this.lblPVSPassword.Name = "lblPVSPassword";
			this.lblPVSPassword.Size = new System.Drawing.Size(137, 13);
			this.lblPVSPassword.TabIndex = 39;
			this.lblPVSPassword.Text = "PingView Server Password:";
			// 
			// tbxPVSPassword
			// 
			this.tbxPVSPassword.Location = new System.Drawing.Point(168, 322);
			this.tbxPVSPassword.Name = "tbxPVSPassword";
			this.tbxPVSPassword.Size = new System.Drawing.Size(170, 21);
			this.tbxPVSPassword.TabIndex = 11;
			this.toolTip1.SetToolTip(this.tbxPVSPassword, "Remote PingView server password.");
			this.tbxPVSPassword.Validating += new System.ComponentModel.CancelEventHandler(this.tbxPVSPassword_Validating);
			// 
			// butnSetDefaults
			// 
			this.butnSetDefaults.Location = new System.Drawing.Point(352, 320);
			this.butnSetDefaults.Name = "butnSetDefaults";
			this.butnSetDefaults.Size = new System.Drawing.Size(79, 23);
			this.butnSetDefaults.TabIndex = 12;
			this.butnSetDefaults.Text = "Set Defaults";
			this.toolTip1.SetToolTip(this.butnSetDefaults, "Set standard remote PingView server default values.");
			this.butnSetDefaults.UseVisualStyleBackColor = true;
			this.butnSetDefaults.Click += new System.EventHandler(this.butnSetDefaults_Click);
			// 
			// ipaAddress
			// 
			this.ipaAddress.Address = ((System.Net.IPAddress)(resources.GetObject("ipaAddress.Address")));
			this.ipaAddress.AllowInternalTab = false;
			this.ipaAddress.AutoHeight = true;
			this.ipaAddress.BackColor = System.Drawing.SystemColors.Window;
			this.ipaAddress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.ipaAddress.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.ipaAddress.Location = new System.Drawing.Point(168, 235);
			this.ipaAddress.MinimumSize = new System.Drawing.Size(90, 21);
			this.ipaAddress.Name = "ipaAddress";
			this.ipaAddress.ReadOnly = true;
			this.ipaAddress.Size = new System.Drawing.Size(90, 21);
			this.ipaAddress.TabIndex = 42;
			this.ipaAddress.Tag = "";
			this.ipaAddress.Text = "...";
			this.toolTip1.SetToolTip(this.ipaAddress, "Given or discovered IPv4 address of target.");
			// 
			// lblPushed
			// 
			this.lblPushed.AutoSize = true;
			this.lblPushed.Location = new System.Drawing.Point(32, 388);
			this.lblPushed.Name = "lblPushed";
			this.lblPushed.Size = new System.Drawing.Size(121, 13);
			this.lblPushed.TabIndex = 43;
			this.lblPushed.Text = "Remote Collection Guid:";
			// 
			// tbxGuid
			// 
			this.tbxGuid.Location = new System.Drawing.Point(168, 385);
			this.tbxGuid.Name = "tbxGuid";
			this.tbxGuid.Size = new System.Drawing.Size(412, 21);
			this.tbxGuid.TabIndex = 16;
			this.toolTip1.SetToolTip(this.tbxGuid, "Unique identifier for \"pushed\" collection (available from collection properties" +
        ").");
			this.tbxGuid.Validating += new System.ComponentModel.CancelEventHandler(this.tbxGuid_Validating);
			// 
			// lblProxy
			// 
			this.lblProxy.AutoSize = true;
			this.lblProxy.Location = new System.Drawing.Point(120, 15);
			this.lblProxy.Name = "lblProxy";
			this.lblProxy.Size = new System.Drawing.Size(39, 13);
			this.lblProxy.TabIndex = 44;
			this.lblProxy.Text = "Proxy:";
			// 
			// cbxProxy
			// 
			this.cbxProxy.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxProxy.FormattingEnabled = true;
			this.cbxProxy.Location = new System.Drawing.Point(168, 11);
			this.cbxProxy.Name = "cbxProxy";
			this.cbxProxy.Size = new System.Drawing.Size(336, 21);
			this.cbxProxy.TabIndex = 45;
			this.toolTip1.SetToolTip(this.cbxProxy, "PingView request proxy server for this target.");
			this.cbxProxy.SelectedIndexChanged += new System.EventHandler(this.cbxProxy_SelectedIndexChanged);
			// 
			// lblExtension
			// 
			this.lblExtension.AutoSize = true;
			this.lblExtension.Location = new System.Drawing.Point(40, 416);
			this.lblExtension.Name = "lblExtension";
			this.lblExtension.Size = new System.Drawing.Size(119, 13);
			this.lblExtension.TabIndex = 46;
			this.lblExtension.Text = "Proxy Extension Name:";
			// 
			// tbxExtension
			// 
			this.tbxExtension.Location = new System.Drawing.Point(168, 412);
			this.tbxExtension.Name = "tbxExtension";
			this.tbxExtension.Size = new System.Drawing.Size(412, 21);
			this.tbxExtension.TabIndex = 47;
			this.toolTip1.SetToolTip(this.tbxExtension, "Name of proxy extension test to perform (if applicable).");
			// 
			// FormTargetEdit
			// 
			this.AcceptButton = this.butnOK;
			this.CancelButton = this.butnCancel;
			this.ClientSize = new System.Drawing.Size(600, 574);
			this.ControlBox = false;
			this.Controls.Add(this.tbxExtension);
			this.Controls.Add(this.lblExtension);
			this.Controls.Add(this.cbxProxy);
			this.Controls.Add(this.lblProxy);
			this.Controls.Add(this.tbxGuid);
			this.Controls.Add(this.lblPushed);
			this.Controls.Add(this.ipaAddress);
			this.Controls.Add(this.butnSetDefaults);
			this.Controls.Add(this.tbxPVSPassword);
			this.Controls.Add(this.lblPVSPassword);
			this.Controls.Add(this.lblTcpPort2);
			this.Controls.Add(this.lblIpa);
			this.Controls.Add(this.ckbxPassThru);
			this.Controls.Add(this.tbxMgmt);
			this.Controls.Add(this.lblMgmt);
			this.Controls.Add(this.cbxPortNames);
			this.Controls.Add(this.lblTcpPort);
			this.Controls.Add(this.tbxPort);
			this.Controls.Add(this.butnTest);
			this.Controls.Add(this.rtbxTest);
			this.Controls.Add(this.cbxType);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.ckbxVital);
			this.Controls.Add(this.tbxMac);
			this.Controls.Add(this.tbxRepair);
			this.Controls.Add(this.tbxLocation);
			this.Controls.Add(this.tbxName);
			this.Controls.Add(this.tbxAddress);
			this.Controls.Add(this.lblMAC);
			this.Controls.Add(this.nudPings);
			this.Controls.Add(this.ckbxIgnore);
			this.Controls.Add(this.lblPings);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.butnCancel);
			this.Controls.Add(this.butnOK);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FormTargetEdit";
			this.Text = "Edit Target Properties";
			this.Load += new System.EventHandler(this.FormTargetEdit_Load);
			((System.ComponentModel.ISupportInitialize)(this.nudPings)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#endregion

		#region Load fields / controls

		/// <summary>
		/// The combo index is cast straight to the enum, so the item order in LoadTypesComboBox
		/// must match PingTarget.EType. With no selection this yields (EType)(-1).
		/// </summary>
		private PingTarget.EType CurrentTargetType
		{
			get { return (PingTarget.EType)cbxType.SelectedIndex; }
		}

		/// <summary>
		/// Replaces the designer's items with the same four texts. Their positions are the enum
		/// values that CurrentTargetType and the SelectedIndex assignments rely on.
		/// </summary>
		private void LoadTypesComboBox()
		{
			string[] sTypes = new string[]
				{
					"ICMP Ping"
					, "TCP Connect"
					, "PingView Server"
					, "Group"
				};

			cbxType.Items.Clear();
			for (int i = 0; i < sTypes.Length; i++)
			{
				cbxType.Items.Add(sTypes[i]);
			}
		}

		/// <summary>
		/// Builds one PxyHold per entry in the collection's ProxyDictionary, in key enumeration
		/// order. BeginUpdate and EndUpdate keep the list from repainting while it is rebuilt.
		/// </summary>
		private void LoadProxiesComboBox()
		{
			cbxProxy.BeginUpdate();

			cbxProxy.Items.Clear();
			// Index 0 is an empty holder that means "no proxy"; IsProxied and HandleActivation
			// treat any index above 0 as proxied.
			cbxProxy.Items.Add(new PxyHold());
			foreach (Guid guid in pngColl.ProxyDictionary.Keys)
			{
				cbxProxy.Items.Add(new PxyHold(guid, pngColl.ProxyDictionary[guid]));
			}

			cbxProxy.EndUpdate();
		}

		private bool IsProxied
		{
			// A hidden proxy combo counts as not proxied, whatever item it still has selected.
			get { return cbxProxy.Visible && (0 != cbxProxy.SelectedIndex);}
		}

		/// <summary>
		/// Returns null when the combo is hidden or the no-proxy entry is selected; otherwise it
		/// returns the selected holder.
		/// </summary>
		private PxyHold GetProxy()
		{
			if (!IsProxied)
			{
				return null;
			}

			return (PxyHold)cbxProxy.SelectedItem;
		}

		/// <summary>
		/// Guid.Empty stands for no proxy, the same meaning SyncProxy gives to pt.ProxyGuid.
		/// </summary>
		private Guid GetProxyGuid()
		{
			PxyHold pxyh = GetProxy();
			if (null == pxyh)
			{
				return Guid.Empty;
			}

			return pxyh.Id;
		}

		/// <summary>
		/// Selects the combo entry whose Id equals the target's ProxyGuid, then shows the stored
		/// extension only if that leaves a proxy in effect.
		/// </summary>
		private void SyncProxy()
		{
			Guid guid = pt.ProxyGuid;

			// Suppresses cbxProxy_SelectedIndexChanged, which could otherwise change the target
			// type while the dialog is being loaded.
			cFiddle++;

			// An empty or unmatched proxy guid selects index 0 (no proxy).
			int iSel = 0;
			if (guid != Guid.Empty)
			{
				for (int i = 0; i < cbxProxy.Items.Count; i++)
				{
					PxyHold pxyh = (PxyHold)cbxProxy.Items[i];
					if (pxyh.Id == guid)
					{
						iSel = i;
						break;
					}
				}
			}
			cbxProxy.SelectedIndex = iSel;
			tbxExtension.Text = IsProxied ? pt.ProxyExtension : null;

			cFiddle--;
		}

		/// <summary>
		/// Called once from the Load event.
		/// </summary>
		private void HandleLoad()
		{
			// The type and proxy lists must be filled before ReloadTarget, which selects indexes
			// in both.
			LoadTypesComboBox();
			LoadProxiesComboBox();
			ReloadTarget(true);

			// Applies the type's visibility, port normalization and explanation text to the values
			// just loaded.
			HandleActivation();
		}

		/// <returns>True if validation is explicitly achieved.</returns>
		private bool ValidateGuid(string sGuid, out Guid guid)
		{
			// Used only by tbxGuid_Validating, which discards the parsed value. Surrounding spaces
			// are accepted because the text is trimmed.
			bool bResult = false;

			guid = Guid.Empty;

			// Any parse failure gives false and Guid.Empty, including a null string, which fails
			// at Trim.
			try
			{
				guid = new Guid(sGuid.Trim());
				bResult = true;
			}
			catch
			{
			}

			return bResult;
		}

		/// <summary>
		/// Builds the help text in rtbxTest for the selected type and adds a note naming the proxy
		/// server when a proxy is selected.
		/// </summary>
		private void LoadExplanation()
		{
			string sTargetOnly = "Domain address field is required. "
				+ "It may be an IP address (such as '192.168.1.105') or a domain name (such as 'cnn.com' (without protocol specifier or port number). "
				+ "You may also use a Windows machine (NetBIOS) name, such as COMPUTER3."
				+ "  The ICMP connection type only verifies the presence of the machine.";

			string sTcp = "To test for service on a particular port, choose TCP and the desired port number.\r\n"
				+ "You may choose a standard TCP port number from the list or enter a specific value.";

			string sServer = "Enter the domain name or IP address and port number of the PingView instance where the collection you wish to retrieve is stored.\r\n\r\n"
				+ "You also need the remote instance's server password and the unique identifier (GUID) of that collection.\r\n\r\n"
				+ "If you use 'localhost' as the domain name, the collection will be retrieved form those stored in this running instance of PingView.  See the 'Collection Properties' window for more information.";

			string sGroup = "A group target is a placeholder for organizing large sets of targets.";

			string[] saTypes = new string[] 
				{
					sTargetOnly
					, sTcp
					, sServer
					, sGroup
				};

			// Indexed by the target type, so this array must follow the same order as the type
			// combo and PingTarget.EType.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(saTypes[(int) CurrentTargetType]);

			PxyHold pxyh = GetProxy();
			if (null != pxyh)
			{
				// The server is formatted through its own ToString.
				sb.AppendFormat("  Request will by proxied by {0}.", pxyh.Server.ToString());
			}

			sb.Append("\r\n\nUse the 'Test' button to check your settings.");
			rtbxTest.Text = sb.ToString();
		}

		/// <summary>
		/// Supplies the GUID box text from the target, as a string in the standard Guid format.
		/// </summary>
		private string GetRemoteGuid(PingTarget.EType eptType)
		{
			string sGuid = null;

			// Null for non-server types and for an empty remote guid, so the box shows blank
			// rather than zeros.
			if (TargetTypeHasGuid(eptType) && pt.RemoteGuid != Guid.Empty)
			{
				sGuid = pt.RemoteGuid.ToString();
			}

			return sGuid;
		}

		/// <returns>True if we had a guid and succeeded in setting it.</returns>
		private bool SetRemoteGuid(PingTarget ptOut, PingTarget.EType eptType, string sGuid)
		{
			Guid guid = Guid.Empty;

			// Cleared first, so a non-server type or unparsable text leaves Guid.Empty. Empty text
			// stores Guid.Empty and returns true.
			ptOut.RemoteGuid = guid;

			// Example: a TCP target returns false here with RemoteGuid already Empty, whatever the
			// GUID box holds.
			if (!TargetTypeHasGuid(eptType))
			{
				return false;
			}

			if (string.IsNullOrEmpty(sGuid))
			{
				sGuid = null;
			}
			else
			{
				sGuid = sGuid.Trim();
			}

			// Example: " not-a-guid " is trimmed, fails to parse and returns false, leaving
			// Guid.Empty stored.
			if (sGuid != null && !Guid.TryParse(sGuid, out guid))
			{
				return false;
			}

			ptOut.RemoteGuid = guid;

			return true;
		}

		/// <summary>
		/// Load the target's properties into the controls.
		/// </summary>
		private void ReloadTarget(bool bReloadType)
		{
			cFiddle++;

			// Every assignment below runs inside cFiddle, so none of the TextChanged or
			// SelectedIndexChanged handlers react to it.
			tbxAddress.Text = pt.Address;
			tbxLocation.Text = pt.Location;
			tbxRepair.Text = pt.Repair;
			tbxName.Text = pt.Name;
			// The raw stored port is shown here; HandleActivationPort later replaces it if it does
			// not suit the selected type.
			tbxPort.Text = pt.Port.ToString();

			sMgmtUrlSave = pt.ManagementURL;
			// A target with no stored management URL stays in automatic mode, where the URL is
			// rebuilt from address and port.
			bMgmtAuto = string.IsNullOrEmpty(sMgmtUrlSave);
			// Tag is cleared so that tbxMgmt_Leave compares against the text captured on Enter,
			// not a stale value.
			tbxMgmt.Text = pt.WebURL();
			tbxMgmt.Tag = null;

			ckbxIgnore.Checked = pt.Ignore;
			ckbxVital.Checked = pt.Vital;
			// NumericUpDown throws if the value lies outside its 1 to 10 range.
			nudPings.Value = (decimal)pt.Pings;
			// Fills both sIPAddressSave and the read-only IP box from the target's resolved
			// address.
			HandleIPAddressDNSUpdate(pt.IPAddressDNS);
			sMacAddressSave = pt.MACAddress;

			// Pass-through status is loaded only for PingView Server targets and is unchecked for
			// other types.
			ckbxPassThru.Checked = (PingTarget.EType.PingViewServer == pt.Type) ? pt.ServerPassStatus : false;
			tbxGuid.Text = GetRemoteGuid(pt.Type);
			tbxPVSPassword.Text = pt.RemotePassword;

			// Rebuilds the port list; which entry is selected is left to SyncKnownPort, called
			// through HandleActivation.
			LoadPorts();

			eptTypeLast = pt.Type;

			if (bReloadType)
			{
				// Runs inside cFiddle, so selecting the type here does not fire
				// HandleTargetTypeChange.
				cbxType.SelectedIndex = (int)eptTypeLast;
			}

			// SyncProxy sets tbxExtension, which the next line reads: a MAC address is shown only
			// when there is no proxy extension.
			SyncProxy();
			tbxMac.Text = string.IsNullOrEmpty(tbxExtension.Text) ? pt.MACAddress : null;

			cFiddle--;
		}

		/// <summary>
		/// Each entry is a KnownPort, so the list shows its ToString text, and SyncKnownPort and
		/// HandleNamedPort cast the items back to KnownPort.
		/// </summary>
		private void LoadPorts()
		{
			cbxPortNames.Items.Clear();
			foreach (KnownPort port in aPorts)
			{
				cbxPortNames.Items.Add(port);
			}
		}
		#endregion

		#region Respond to form events.
		#region Save Changes

		/// <summary>
		/// Runs from the OK click. The button's DialogResult of OK then closes the dialog, so the
		/// target is changed only on OK.
		/// </summary>
		private void HandleSave()
		{
			StoreFields(pt);
		}

		/// <summary>
		/// Example: "" returns null, null returns null, and "x" returns "x".
		/// </summary>
		private string ForceNull(string s)
		{
			if (s == null) return s;
			if (s.Length == 0) return null;
			return s;
		}

		/// <summary>
		/// True for a control whose Text is null or empty.
		/// </summary>
		private bool IsEmpty(Control ctl)
		{
			return string.IsNullOrEmpty(ctl.Text);
		}

		/// <summary>
		/// Shared by Save, which passes pt, and Test, which passes a new target, so a test uses
		/// exactly the values that OK would save.
		/// </summary>
		private void StoreFields(PingTarget ptOut)
		{
			// The address is copied as typed, including empty text for a group.
			ptOut.Address = tbxAddress.Text;
			ptOut.Location = tbxLocation.Text;
			ptOut.Repair = tbxRepair.Text;
			ptOut.Name = tbxName.Text;

			if (sMacAddressSave != null)
			{
				// The case-insensitive compare keeps a MAC address that differs only in letter
				// case from being rewritten.
				if (string.Compare(sMacAddressSave, ptOut.MACAddress, true /*ignore case*/) != 0)
				{
					ptOut.MACAddress = sMacAddressSave;
				}
			}

			IPAddress ipa;
			if (sIPAddressSave != null && TryParse(sIPAddressSave, out ipa))
			{
				ptOut.IPAddressDNS = ipa;
			}

			ptOut.Ignore = ckbxIgnore.Checked;
			ptOut.Vital = ckbxVital.Checked;
			ptOut.Pings = Convert.ToInt32(nudPings.Value);
			// The type comes from the combo index, so it must be written before the type-dependent
			// steps below.
			ptOut.Type = CurrentTargetType;
			ptOut.ServerPassStatus = (ptOut.Type == PingTarget.EType.PingViewServer) ? ckbxPassThru.Checked : false;

			int iPort;
			// Port is written only for non-ICMP types and only if it parses within [0..65535];
			// otherwise the target keeps its old port.
			if (PingTarget.EType.ICMPPing != ptOut.Type)
			{
				if (TryParsePort(tbxPort.Text, out iPort))
				{
					ptOut.Port = iPort;
				}
				
				// For TCP targets any RemoteCollection is dropped; PingView Server targets keep
				// theirs at this step.
				if (ptOut.Type != PingTarget.EType.PingViewServer)
				{
					ptOut.RemoteCollection = null;
				}
			}

			// Targets that the target itself reports as not remote drop any RemoteCollection,
			// including ICMP targets, which skip the block above.
			if (!ptOut.IsRemoteTarget)
			{
				ptOut.RemoteCollection = null;
			}

			// In automatic mode null is stored, so the target keeps deriving its web address
			// instead of keeping a fixed copy.
			ptOut.ManagementURL = bMgmtAuto ? null : tbxMgmt.Text;

			// The password is stored for every type, not only for server targets.
			ptOut.RemotePassword = tbxPVSPassword.Text;

			// The result is not checked here; for any type other than PingView Server, or for
			// unparsable text, RemoteGuid ends up Guid.Empty.
			SetRemoteGuid(ptOut, ptOut.Type, tbxGuid.Text);

			// Only ICMP and TCP targets keep a proxy; every other type is stored with Guid.Empty.
			Guid guidProxy = Guid.Empty;
			switch (ptOut.Type)
			{
				case PingTarget.EType.ICMPPing: case PingTarget.EType.TCP:
					guidProxy = GetProxyGuid();
					break;
			}

			ptOut.ProxyGuid = guidProxy;
			// The extension text is stored even when the type forced the proxy GUID to Guid.Empty.
			ptOut.ProxyExtension = tbxExtension.Text;

			// Checked after ProxyGuid and ProxyExtension are stored, so it sees the values just
			// written.
			if (ptOut.IsProxied)
			{
				ptOut.MACAddress = null;
			}
		}

		#endregion

		/// <summary>
		/// Pings with the current control values and writes a success or failure report to
		/// rtbxTest, showing a wait cursor while it runs.
		/// </summary>
		private void HandleTest()
		{
			string sMsg = null;
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				// The test runs on a new target from the collection, so the pings do not overwrite
				// the target's own fields.
				PingTarget ptTest = pngColl.MakeTarget();

				StoreFields(ptTest);

				PingResult result = pngColl.PerformPing(ptTest);
				if (!result.Success)
				{
					sMsg = result.Error;
					// A failed result with no error text still gives a message.
					if (sMsg == null) sMsg = "(unknown failure)";
					sMsg = "Connection FAILED: " + sMsg;
				}
				else
				{
					IPAddress ipa = result.Address;
					string sAddr = null;
					// A void result address is reported as unknown, and no MAC lookup is made for
					// it.
					if (PingTarget.IsVoidAddress(ipa))
					{
						sAddr = "unknown";
					}
					else
					{
						sAddr = ipa.ToString();
						// The MAC lookup updates tbxMac and sMacAddressSave, so a successful test
						// changes the MAC that OK would save.
						HandleMACAddress(ipa);
					}

					System.Text.StringBuilder sb = new System.Text.StringBuilder();

					sb.AppendFormat("Connection successful. IP address is '{0}'.  Response time was {1} milliseconds", sAddr, result.MSRoundTrip);
					if (ptTest.IsProxied)
					{
						sb.AppendFormat("  Proxied via '{0}'.", ptTest.Proxy);
						if (ptTest.IsProxyExtension)
						{
							sb.AppendFormat(" Extension name is '{0}'", ptTest.ProxyExtension);
						}
					}

					sMsg = sb.ToString();
				}
			}
			catch (Exception ex)
			{
				// An exception from MakeTarget, StoreFields or the ping becomes the message, and
				// the cursor reset below still runs.
				sMsg = ex.Message;
			}

			if (sMsg != null) rtbxTest.Text = sMsg;

			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Runs when the user picks from the port list. It does nothing unless the type is TCP
		/// Connect or PingView Server, because the list is meant for port-based types.
		/// </summary>
		private void HandleNamedPort()
		{
			PingTarget.EType ept = CurrentTargetType;
			if (PingTarget.EType.PingViewServer != ept && PingTarget.EType.TCP != ept)
			{
				return;
			}

			cFiddle++;

			// Any entry except the remote server port selects TCP Connect. Choosing the
			// placeholder writes "-1", which HandleActivationPort then replaces with 80.
			KnownPort port = (KnownPort)cbxPortNames.SelectedItem;
			// Example: picking the "P/V Server" entry switches the type to PingView Server, and
			// picking "443 / HTTPS" switches it to TCP Connect.
			if (port.Port == PingCollection.DefaultRemotePort)
			{
				cbxType.SelectedIndex = (int)PingTarget.EType.PingViewServer;
				tbxPort.Text = port.Port.ToString();
			}
			else
			{
				// The type is changed inside cFiddle, so HandleTargetTypeChange does not run and
				// the other fields are not reset.
				cbxType.SelectedIndex = (int)PingTarget.EType.TCP;
				tbxPort.Text = port.Port.ToString();
			}

			cFiddle--;

			// Runs after cFiddle is released; it normalizes the port text and syncs the port list
			// to it.
			HandleActivation();
		}

		/// <summary>
		/// Selects the port list entry matching iPort and enables the port controls only for
		/// non-ICMP types. Example: 443 selects the HTTPS entry, 8080 selects the placeholder at
		/// index 0, and ICMP clears the selection.
		/// </summary>
		private void SyncKnownPort(int iPort)
		{
			PingTarget.EType ept = CurrentTargetType;
			bool bUsingPort = PingTarget.EType.ICMPPing != ept;
			int iFound = -1;
			// For ICMP, iFound stays -1, which clears the port selection.
			if (bUsingPort && iPort >= 0)
			{
				int i = 0;
				foreach (KnownPort port in cbxPortNames.Items)
				{
					if (port.Port == iPort)
					{
						iFound = i;
						break;
					}
					i++;
				}
				if (iFound < 0)
				{
					iFound = 0; // Not found; 0 is non-standard port.
				}
			}
			// Inside cFiddle, so selecting an entry here does not call HandleNamedPort.
			cFiddle++;
			// SelectedIndex is assigned only when it differs from the current one.
			if (cbxPortNames.SelectedIndex != iFound)
			{
				cbxPortNames.SelectedIndex = iFound;
			}
			if (bUsingPort != tbxPort.Enabled)
			{
				tbxPort.Enabled = bUsingPort;
				cbxPortNames.Enabled = bUsingPort;
			}

			cFiddle--;
		}

		/// <summary>
		/// Makes the port text suit the selected type and then syncs the port list to it.
		/// </summary>
		private void HandleActivationPort()
		{
			PingTarget.EType ept = CurrentTargetType;

			// Unparsable or out-of-range text is treated as -1. E.g. TCP Connect with "abc"
			// becomes 80, PingView Server becomes DefaultRemotePort, and ICMP always becomes -1.
			int iPort;
			if (!TryParsePort(tbxPort.Text, out iPort))
			{
				iPort = -1;
			}

			int iPortNew = iPort;
			switch (ept)
			{
				case PingTarget.EType.ICMPPing:
					iPortNew = -1;
					break;

				case PingTarget.EType.TCP:
					if (iPortNew < 0)
					{
						iPortNew = 80;
					}
					break;

				case PingTarget.EType.PingViewServer:
					if (iPortNew < 0)
					{
						iPortNew = PingCollection.DefaultRemotePort;
					}
					break;
			}

			// The text is rewritten only when the value changed, so a valid port the user typed is
			// kept as written.
			if (iPortNew != iPort)
			{
				cFiddle++;
				tbxPort.Text = iPortNew.ToString();
				cFiddle--;
				iPort = iPortNew;
			}

			SyncKnownPort(iPort);
		}

		private bool IsCurrentTypeProxyable
		{
			get { return PingTarget.IsProxyableType(CurrentTargetType); }
		}

		private bool TargetTypeHasGuid(PingTarget.EType eptType)
		{
			return PingTarget.EType.PingViewServer == eptType;
		}

		/// <summary>
		/// Refreshes which controls are visible and enabled after loads, type, address, name, port
		/// and proxy changes, then rewrites the explanation.
		/// </summary>
		private void HandleActivation()
		{
			bool bAddressable = PingTarget.IsAddressableType(CurrentTargetType);
			if (bAddressable)
			{
				// The port is normalized only for addressable types; groups keep whatever text the
				// port box holds.
				HandleActivationPort();
			}

			// OK needs a description, and also an address for addressable types.
			butnOK.Enabled = ((!bAddressable || !IsEmpty(tbxAddress)) && !IsEmpty(tbxName));
			// Test also requires update permission and a non-empty address for an addressable
			// type.
			butnTest.Enabled = bUpdateAllowed && bAddressable && !IsEmpty(tbxAddress);

			PingTarget.EType ept = CurrentTargetType;
			bool bServerActive = (PingTarget.EType.PingViewServer == ept);

			bool bProxyableType = IsCurrentTypeProxyable;

			// The server-only controls are enabled only for PingView Server targets in an editable
			// dialog.
			ckbxPassThru.Enabled = bUpdateAllowed ? bServerActive : false;
			tbxPVSPassword.Enabled = ckbxPassThru.Enabled;
			butnSetDefaults.Enabled = ckbxPassThru.Enabled;
			lblPVSPassword.Visible = ckbxPassThru.Visible = tbxPVSPassword.Visible = butnSetDefaults.Visible = bServerActive;

			// The port, URL, ping count, Test and MAC controls are shown only for addressable
			// types.
			lblTcpPort.Visible = lblTcpPort2.Visible = cbxPortNames.Visible = tbxMgmt.Visible = lblMgmt.Visible = nudPings.Visible = lblPings.Visible = butnTest.Visible = lblMAC.Visible = tbxMac.Visible = tbxMgmt.Visible = tbxPort.Visible = bAddressable;
			lblPushed.Visible = tbxGuid.Visible = TargetTypeHasGuid(ept);
			lblIpa.Visible = ipaAddress.Visible = bAddressable;

			cbxProxy.Enabled = cbxProxy.Visible = lblProxy.Visible = bProxyableType;
			// Reset inside cFiddle so clearing the proxy does not run HandleProxyChange, which
			// could switch the type.
			if (!cbxProxy.Enabled)
			{
				cFiddle++;
				cbxProxy.SelectedIndex = 0;
				cFiddle--;
			}
			// The extension box appears only when proxies apply to the type and a real proxy, not
			// the index 0 holder, is selected.
			tbxExtension.Visible = tbxExtension.Enabled = cbxProxy.Enabled && (0 < cbxProxy.SelectedIndex);
			lblExtension.Visible = tbxExtension.Visible;

			// Read-only mode disables every visible, enabled control and then re-enables Cancel
			// alone.
			if (!bUpdateAllowed)
			{
				foreach (Control ctrl in this.Controls)
				{
					if (ctrl.Enabled && ctrl.Visible)
					{
						ctrl.Enabled = false;
					}
				}
				butnCancel.Enabled = true; // The only thing we CAN do.

				// The title is given a read-only suffix in this mode.
				this.Text = string.Format("{0} (read only)", this.Text);
			}

			// Runs last, so the help text reflects the final type and proxy selection.
			LoadExplanation();
		}

		/// <summary>
		/// Can only turn a control off; a disabled control stays disabled.
		/// </summary>
		private void ControlAndEnable(Control ctrl, bool bAnd)
		{
			if (ctrl.Enabled)
			{
				ctrl.Enabled = bAnd;
			}
		}

		/// <summary>
		/// Handle a change in target type.  If it's not the one we otriginally started with, reset certain fields.
		/// </summary>
		private void HandleTargetTypeChange(PingTarget.EType ept)
		{
			// Everything in the switch runs inside cFiddle, so the text and index assignments do
			// not re-enter the type or port handlers.
			cFiddle++;

			// Returning to the stored type reloads the stored values. The type itself is not
			// reloaded, because it is already selected.
			if (ept == pt.Type)
			{
				ReloadTarget(false);
			}
			else
			{
				switch (ept)
				{
					// A group has no address, port, password, URL or hardware IDs, so all of these
					// are cleared.
					case PingTarget.EType.Group:
						tbxAddress.Text = null;
						ipaAddress.Address = PingTarget.IPAddressVoid;
						// Index 0 is the non-standard placeholder, so no named port stays selected
						// for a group.
						cbxPortNames.SelectedIndex = 0;
						tbxPort.Text = null;
						tbxPVSPassword.Text = null;
						tbxMgmt.Text = null;
						sMacAddressSave = sIPAddressSave = null;
						// A group has no remote GUID, so this clears the box.
						tbxGuid.Text = GetRemoteGuid(ept);
						break;

					case PingTarget.EType.ICMPPing:
						// ICMP uses no port; -1 is the same value HandleActivationPort forces for
						// ICMP.
						tbxPort.Text = (-1).ToString();
						tbxGuid.Text = null;
						break;

					case PingTarget.EType.TCP:
						// TCP Connect starts at 80, the same default HandleActivationPort uses for
						// a missing port.
						int iPort = 80;
						tbxPort.Text = iPort.ToString();
						tbxGuid.Text = null;
						break;

					case PingTarget.EType.PingViewServer:
						iPort = PingCollection.DefaultRemotePort;
						// With the local server enabled, the default is this instance: the local
						// host name and its configured port.
						if (pngColl.IsServerEnabled)
						{
							iPort = pngColl.RemotePort;
							tbxAddress.Text = PVHelperDefaults.LocalHostName;
						}
						tbxPort.Text = iPort.ToString();
						tbxGuid.Text = null;
						break;
				}
			}

			eptTypeLast = ept;

			cFiddle--;

			// Runs after the port and address have been reset, so an automatic management URL
			// follows the new values.
			HandleNewManagementURL();

			HandleActivation();
		}

		/// <summary>
		/// Shows the message only on failure and returns its flag unchanged, so a caller can assign
		/// the result to e.Cancel.
		/// </summary>
		private bool HandleValidation(bool bCancel, string sMsg)
		{
			if (bCancel)
			{
				MessageBox.Show(this, sMsg, "Validation Error");
			}

			return bCancel;
		}

		/// <summary>
		/// Resolves a host name to an IP address and then looks up its MAC address.
		/// </summary>
		private bool VerifyMachineName(string sMachine, out IPAddress ip, out string sMAC)
		{
			ip = PingTarget.IPAddressVoid;
			sMAC = null;

			// When proxied, returns true with the void address and no MAC, without resolving the
			// name locally.
			if (IsProxied)
			{
				return true;
			}

			// The MAC address is looked up only when the name resolved.
			bool bResult = PingCollection.GetHostByName(sMachine, out ip);
			if (bResult)
			{
				sMAC = GetMACAddress(ip);
			}

			return bResult;
		}

		/// <summary>
		/// Does nothing once the user has edited the URL, because bMgmtAuto is then false.
		/// </summary>
		private void HandleNewManagementURL()
		{
			if (bMgmtAuto)
			{
				if (PingTarget.IsAddressableType(CurrentTargetType))
				{
					int iPort;
					// An invalid port gives 80 in the URL; the URL only follows the fields while
					// automatic mode is on.
					if (!TryParsePort(tbxPort.Text, out iPort)) iPort = 80;

					// Example: address "server1" with port text "8080" gives
					// PingTarget.WebURL("server1", 8080), and with invalid port text it gives
					// WebURL("server1", 80).
					tbxMgmt.Text = PingTarget.WebURL(tbxAddress.Text, iPort);
				}
				else
				{
					tbxMgmt.Text = null;
				}
			}
		}

		/// <summary>
		/// Fills the description only if it is empty, so text the user typed is never replaced.
		/// </summary>
		private void HandleDefaultName(string sName)
		{
			if (IsEmpty(tbxName))
			{
				tbxName.Text = sName;
			}
		}

		/// <summary>
		/// Handles an address typed as a literal IP: it normalizes the address text, records the
		/// IP, fills an empty description and refreshes the automatic URL.
		/// </summary>
		private void HandleNewIPAddress(IPAddress ip)
		{
			cFiddle++;
			// The address text is normalized to the parsed form, and an empty description takes
			// the address.
			tbxAddress.Text = ip.ToString();
			sIPAddressSave = tbxAddress.Text;
			ipaAddress.Address = ip;
			HandleDefaultName(tbxAddress.Text);
			HandleNewManagementURL();
			cFiddle--;
		}

		/// <summary>
		/// Returns null when the ARP lookup fails; the error code and text it reports are
		/// discarded.
		/// </summary>
		private string GetMACAddress(IPAddress ip)
		{
			string sMAC;
			uint uiError;
			string sError;

			if (!PingCollection.GetMACAddressFromARP(ip, out sMAC, out uiError, out sError))
			{
				sMAC = null;
			}

			return sMAC;
		}

		/// <summary>
		/// Writes the MAC to the box and to sMacAddressSave together, so what is shown is what
		/// StoreFields saves.
		/// </summary>
		private void HandleMACAddressUpdate(string sMac)
		{
			tbxMac.Text = sMacAddressSave = sMac;
		}

		/// <summary>
		/// Example: the void address stores null, so StoreFields leaves IPAddressDNS unchanged; any
		/// other address stores its text form.
		/// </summary>
		private void HandleIPAddressDNSUpdate(IPAddress ip)
		{
			sIPAddressSave = PingTarget.IsVoidAddress(ip) ? null : ip.ToString();
			ipaAddress.Address = ip;
		}

		/// <summary>
		/// Runs when the user picks a proxy.
		/// </summary>
		private void HandleProxyChange()
		{
			if (!IsCurrentTypeProxyable)
			{
				// A proxy cannot apply to the current type, so the type falls back to ICMP ping.
				cbxType.SelectedIndex = (int)PingTarget.EType.ICMPPing;
			}
			// HandleActivation then resets the proxy combo to index 0 if the new type cannot be
			// proxied.
			HandleActivation();
		}

		/// <summary>
		/// Looks up the MAC for ip and stores it, or null if the lookup fails.
		/// </summary>
		private void HandleMACAddress(IPAddress ip)
		{
			HandleMACAddressUpdate(GetMACAddress(ip));
		}

		/// <summary>
		/// Handle new IP address or host name; verify the new target and set the controls accordingly.
		/// </summary>
		private bool HandleValidatingNewIPAddress(out string sMsg)
		{
			// Returns true with sMsg null on success; any failure leaves text in sMsg for the
			// caller.
			sMsg = null;

			rtbxTest.Text = "Validating new address, please wait...";
			// Refresh repaints the status text at once, before the lookup below holds up the UI
			// thread.
			rtbxTest.Refresh();

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				IPAddress ip;
				// Text that does not parse as a literal IP address is treated as a host name.
				if (!TryParse(tbxAddress.Text, out ip))
				{
					UriBuilder uriB = new UriBuilder(tbxAddress.Text);
					string sMachine = uriB.Host;
					if (null == sMachine || 0 != string.Compare(sMachine, tbxAddress.Text, true /* ignore case */))
					{
						sMsg = "Invalid host name";
					}
					else
					{
						// The description is filled before the lookup, so it is set even when the
						// name fails to resolve.
						if (string.IsNullOrEmpty(tbxName.Text))
						{
							tbxName.Text = tbxAddress.Text;
						}

						string sMAC = null;

						// On failure the lookup still yields the void address and a null MAC, and
						// the next two calls store those, clearing the earlier IP and MAC.
						if (!VerifyMachineName(tbxAddress.Text, out ip, out sMAC))
						{
							sMsg = "Unknown host name";
						}

						HandleIPAddressDNSUpdate(ip);
						HandleMACAddressUpdate(sMAC);
					}

					// The management URL is refreshed only when not proxied.
					if (!IsProxied)
					{
						HandleNewManagementURL();
					}
				}
				else
				{
					HandleNewIPAddress(ip);

					// The MAC lookup is skipped when proxied, matching VerifyMachineName, which
					// skips local resolution in that case.
					if (!IsProxied)
					{
						HandleMACAddress(ip);
					}
				}
			}
			catch (Exception ex)
			{
				sMsg = ex.Message;
			}

			Cursor.Current = Cursors.Default;

			// This status text is shown even after a failure; the failure itself is reported by
			// the caller's message box.
			rtbxTest.Text = "Validation complete.";
			rtbxTest.Refresh();

			return null == sMsg;
		}

		private bool TryParse(string sText, out float f)
		{
			return float.TryParse(sText, out f);
		}

		private bool TryParse(string sText, out int i)
		{
			return int.TryParse(sText, out i);
		}

		private bool TryParse(string sText, out IPAddress ipa)
		{
			return IPAddress.TryParse(sText, out ipa);
		}

		/// <summary>
		/// Valid ports are 0 to 65535 inclusive; non-numeric text returns false.
		/// </summary>
		private bool TryParsePort(string sText, out int iPort)
		{
			// Example: "65536" and "-1" parse but are rejected by the range test below, and "abc"
			// fails here.
			if (!TryParse(sText, out iPort))
			{
				return false;
			}

			return iPort >= 0 && iPort < 65536;
		}
		#endregion

		#region Event handlers
		private void FormTargetEdit_Load(object sender, EventArgs e)
		{
			HandleLoad();
		}

		private void butnOK_Click(object sender, EventArgs e)
		{
			HandleSave();
		}

		private void butnTest_Click(object sender, EventArgs e)
		{
			HandleTest();
		}

		private void cbxType_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Code that sets the type inside cFiddle skips the field resets in
			// HandleTargetTypeChange.
			if (0 != cFiddle) return;

			HandleTargetTypeChange(CurrentTargetType);
		}

		private void tbxAddress_Enter(object sender, EventArgs e)
		{
			// Save in case we have to replace intervening empty entry.
			tbxAddress.Tag = tbxAddress.Text;
		}

		/// <summary>
		/// Re-evaluates OK and Test on each edit the user makes, so they turn on as soon as the
		/// address is non-empty.
		/// </summary>
		private void tbxAddress_TextChanged(object sender, EventArgs e)
		{
			if (0 != cFiddle) return;

			HandleActivation();
		}

		/// <summary>
		/// Runs after validation succeeds, which also catches cases where Validating returned
		/// early.
		/// </summary>
		private void tbxAddress_Validated(object sender, EventArgs e)
		{
			HandleActivation();
		}

		private void tbxAddress_Validating(object sender, CancelEventArgs e)
		{
			if (0 != cFiddle) return;

			// Tag holds the text from Enter. Unchanged text skips the slow name lookup; the
			// comparison is case-sensitive.
			if (0 == string.Compare((string)tbxAddress.Tag, tbxAddress.Text, false))
			{
				// No change; AVOID domain name lookup!
				return;
			}

			// An empty address is not validated; Text is reset to null.
			if (IsEmpty(tbxAddress))
			{
				tbxAddress.Text = null;
				return;
			}

			// Always require IP for adressable.
			if (PingTarget.IsAddressableType(CurrentTargetType))
			{
				string sMsg;
				bool bResult = HandleValidatingNewIPAddress(out sMsg);

				e.Cancel = HandleValidation(!bResult, "Invalid domain or IP address");

				if (e.Cancel)
				{
					// A failed lookup cancels validation and keeps focus in the address box with
					// its text selected for correction.
					tbxAddress.SelectAll();
					tbxAddress.Focus();
				}
			}

			HandleActivation();
		}

		private void tbxPort_Validating(object sender, CancelEventArgs e)
		{
			int iPort;
			// A non-numeric or out-of-range port keeps focus in the box and shows a message.
			e.Cancel = HandleValidation(!TryParsePort(tbxPort.Text, out iPort), "Invalid port (must be [0..65535]");
		}

		private void tbxPort_Validated(object sender, EventArgs e)
		{
			// The URL is rebuilt before HandleActivation, so an automatic management URL uses the
			// validated port.
			HandleNewManagementURL();
			HandleActivation();
		}

		private void cbxPortNames_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Ignores selections made by SyncKnownPort and HandleTargetTypeChange.
			if (0 != cFiddle) return;

			HandleNamedPort();
		}

		private void tbxName_Leave(object sender, EventArgs e)
		{
			// Leaving the description box re-evaluates whether OK is enabled.
			HandleActivation();
		}

		private void tbxMgmt_Leave(object sender, EventArgs e)
		{
			// User changing Management URL?  Stop "automatic" mode.
			if (0 != string.Compare((string)tbxMgmt.Tag, tbxMgmt.Text, true /* Ignore case */))
			{
				bMgmtAuto = false;
			}
			tbxMgmt.Tag = null;
		}

		private void tbxMgmt_Enter(object sender, EventArgs e)
		{
			// Save in case we change automatic status.
			tbxMgmt.Tag = tbxMgmt.Text;
		}

		private void tbxPVSPassword_Validating(object sender, CancelEventArgs e)
		{
			// Fires only when this box loses focus, so the six-character minimum is checked only
			// after the user has visited it.
			e.Cancel = tbxPVSPassword.Text.Length < 6;
			if (e.Cancel)
			{
				MessageBox.Show(this, "Remote PingView Server passwords must be 6 characters or more.", "Invalid PingView Server Password");
			}
		}

		private void butnSetDefaults_Click(object sender, EventArgs e)
		{
			// Inside cFiddle, and programmatic text changes do not raise Validating, so neither
			// default value is validated here.
			cFiddle++;

			// The default password and port are written directly, so no length or port check runs
			// for them here.
			tbxPVSPassword.Text = PVHelperDefaults.DefaultRemoteAccessPassword;
			tbxPort.Text = PingCollection.DefaultRemotePort.ToString();

			cFiddle--;
		}

		#endregion

		private void butnCancel_Click(object sender, EventArgs e)
		{
			// Cancel leaves pt untouched, because only the OK path calls StoreFields.
			this.DialogResult = DialogResult.Cancel;
		}

		private void tbxGuid_Validating(object sender, CancelEventArgs e)
		{
			e.Cancel = false;
			Guid guid;
			// Only PingView Server targets are checked. Unlike SetRemoteGuid, empty text fails
			// here, because the Guid constructor rejects it.
			if (CurrentTargetType == PingTarget.EType.PingViewServer && !ValidateGuid(tbxGuid.Text, out guid))
			{
				MessageBox.Show(this, "Invalid GUID", "Validation Error");
				e.Cancel = true;
			}
		}

		private void cbxProxy_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Ignores index changes made by SyncProxy and HandleActivation, so loading or
			// resetting the proxy never switches the type.
			if (cFiddle > 0)
			{
				return;
			}

			HandleProxyChange();
		}

	}
}
