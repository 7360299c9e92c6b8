/*
 * Runs the main window of a desktop ping monitor: it loads a ping collection from XML, runs it on
 * a worker thread, and mirrors its targets in a tree view and three rich text panes, with a tray
 * icon, an optional log file and an optional collection server. PingCollectionWrapper owns the
 * collection and its thread and maps the collection's state onto the form's Void, Idle, Running
 * and Closing states. Nearly every user action ends in HandleActivation, which re-derives menus,
 * title and status bar from that state. The collection reports back through events: CycleNotify at
 * each cycle end redraws the info pane, tree, tray icon and log, and PingNotify feeds the trace
 * pane in verbose mode. A 500 ms timer drains queued ping notifications, disposes closed child
 * windows, shows tree tooltips and forces a garbage collection every ten minutes, while settings
 * are read from Configurator at load and written back at shutdown before the log closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Net;

using ZenraTra;
using ZenraTra.General;
using ZenraTra.Forms;
using ZenraTra.Net;
using ZenraTra.MT;
using ZenraTra.Config;
using PVRepository;
using PVRepositoryClient;
using PVHTTPProxyLib;


namespace PingView
{
	/// <summary>
	/// Main window: shows the ping collection tree, its results and trace.
	/// </summary>
	public class FormPingView : System.Windows.Forms.Form
	{
		#region Constants, statcs, and fields

		/// <summary>
		/// Name given to the UI thread in the constructor; the worker thread is named
		/// PingViewCollectionThread, so traces can tell them apart.
		/// </summary>
		static string sMainThreadName = "PingViewMainThread";
		/// <summary>
		/// Minimum interval between the forced GC.Collect calls made from HandleTimer.
		/// </summary>
		static TimeSpan tsGC = new TimeSpan(0, 10, 0);

		static bool				bTest	 = false;
		/// <summary>
		/// (-1, -1) marks "no mouse position recorded" for tree tooltip tracking and is compared by
		/// value in HandleTargetsMouseMove.
		/// </summary>
		static Point			ptVoid	 = new Point(-1, -1);
		/// <summary>
		/// How long the mouse must rest over the tree before a tooltip is shown; since the timer
		/// ticks every 500 ms, the tooltip actually appears between 500 ms and about one second
		/// after the last move.
		/// </summary>
		static TimeSpan			tsTargetsToolTip = new TimeSpan(0, 0, 0, 0, 500);


		/// <summary>
		/// Form-level state derived from the wrapper; Closing wins over every collection state once
		/// shutdown has begun.
		/// </summary>
		public enum EState
		{
			Void,			// no collection
			Idle,			// collection loaded but thread not running
			Running,		// collection loaded and thread running
			Closing
		};

		/// <summary>
		/// Owns the loaded PingCollection, the worker thread that runs its Process loop and the
		/// file name it came from; the form reaches all of these through Wrapper and never starts
		/// or stops the thread itself.
		/// </summary>
		internal class PingCollectionWrapper
		{
			internal PingCollection			pngColl			= null;
			internal Thread					thrdRun			= null;
			/// <summary>
			/// Parent for the stop-wait dialog and the value handed to the collection's
			/// ControlNotify before each start.
			/// </summary>
			internal Control				ctrlNotify		= null;
			/// <summary>
			/// Counts finished runs of CollectionThread: each run releases it once,
			/// StartCollectionThread drains it before starting, and the stop form receives it to
			/// watch for the worker ending. Draining before every start keeps the count far below
			/// the maximum of 10.
			/// </summary>
			internal Semaphore				s4ThreadDone	= new Semaphore(0, 10);
			internal string					sfnCollection	= null;
			/// <summary>
			/// Set by ShutdownApplication; once true, State reports Closing whatever the collection
			/// is doing.
			/// </summary>
			internal bool					bClosing		= false;


			internal PingCollectionWrapper(Control ctrl)
			{
				ctrlNotify = ctrl;
			}

			/// <summary>
			/// Sleeping and Stopping both count as Running, so Start is refused and Stop allowed
			/// during them; no collection, or a collection state not listed here, yields Void.
			/// </summary>
			internal EState State
			{
				get
				{
					EState eState = EState.Void;
					if (Closing)
						eState = EState.Closing;
					else if (Collection != null)
					{
						switch (Collection.State)
						{
							case PingCollection.EState.Idle:
								eState = EState.Idle;
								break;
							case PingCollection.EState.Running:
							case PingCollection.EState.Sleeping:
							case PingCollection.EState.Stopping:
								eState = EState.Running;
								break;
						}
					}
					return(eState);
				}
			}

			/// <summary>
			/// The getter returns false with no collection; the setter assumes one is loaded.
			/// </summary>
			internal bool Dirty
			{
				get
				{
					return(Collection != null ? Collection.Dirty : false);
				}
				set
				{
					Collection.Dirty = value;
				}
			}

			/// <summary>
			/// EStatus.None when no collection is loaded; SetInfoText uses this to choose the info
			/// pane colour.
			/// </summary>
			internal PingCollection.EStatus Status
			{
				get
				{
					return(pngColl != null ? pngColl.Status : PingCollection.EStatus.None);
				}
			}

			internal bool Closing
			{
				get
				{
					return(bClosing);
				}
				set
				{
					bClosing = value;
				}
			}

			/// <summary>
			/// Replacing the collection first stops a running thread, which shows the stop dialog,
			/// and then clears FileName, so callers must assign FileName after Collection, as
			/// SwitchPingCollection does. Assigning the instance already held returns early and
			/// keeps the file name.
			/// </summary>
			internal PingCollection Collection
			{
				get
				{
					return(pngColl);
				}
				set
				{
					if (pngColl == value)
						return;

					EState eState = State;
					if (eState == EState.Running)
						StopCollectionThread();
						
					FileName = null;
					pngColl = value;
				}
			}

			internal string FileName
			{
				get
				{
					return(sfnCollection);
				}
				set
				{
					sfnCollection = value;
				}
			}


			/// <summary>
			/// Replaces the collection with an empty one from PingCollection.Create and leaves it
			/// unnamed.
			/// </summary>
			internal void Create()
			{
				Collection = PingCollection.Create();
				FileName = null;
			}

			/// <summary>
			/// Throws when no collection is loaded or it is already running; ActionStart checks
			/// State first, so the menu path does not reach the throw.
			/// </summary>
			internal void Start()
			{
				if (pngColl == null || State == EState.Running)
					throw new ApplicationException("Attempt to start pinging in invalid state");

				StartCollectionThread();
			}

			/// <summary>
			/// Throws unless the collection is running; ActionStop checks Running first.
			/// </summary>
			internal void Stop()
			{
				if (pngColl == null || State != EState.Running)
					throw new ApplicationException("Attempt to stop pinging in invalid state");

				StopCollectionThread();
			}

			/// <summary>
			/// Shows the modal stop form, then polls until the collection reports Idle.
			/// It waits one millisecond between checks.
			/// </summary>
			void StopCollectionThread()
			{
				ShowStopForm();
				thrdRun = null;
				// Callers such as the Collection setter and ActionStop rely on this wait: when the
				// method returns, the collection is Idle and may be replaced, saved or edited.
				while (pngColl.State != PingCollection.EState.Idle)
					Thread.Sleep(new TimeSpan(TimeSpan.TicksPerMillisecond));
			}


			/// <summary>
			/// FormStopWait receives the done semaphore and the collection; ctrlNotify, the main
			/// form, owns the modal dialog.
			/// </summary>
			void ShowStopForm()
			{
				using (FormStopWait frmStop = new FormStopWait(s4ThreadDone, pngColl))
				{
					frmStop.ShowDialog(ctrlNotify);
					frmStop.Close();
				}
			}

			/// <summary>
			/// Starts the collection thread and blocks until the collection leaves Idle. It also
			/// stops waiting if the thread finishes first, which it signals by releasing s4ThreadDone.
			/// </summary>
			void StartCollectionThread()
			{
				pngColl.ControlNotify = ctrlNotify;
				while (s4ThreadDone.WaitOne(0, false));
				// The empty loop before this drains releases left by earlier runs, so any release
				// seen later can only come from the thread started here.
				thrdRun = new Thread(new ThreadStart(CollectionThread));
				thrdRun.Name = "PingViewCollectionThread";
				thrdRun.Start();
				// wait for thread to get going, if it ever does
				while (pngColl.State == PingCollection.EState.Idle)
				{
					// A release during this wait means Process returned without the collection
					// ever leaving Idle, so the thread is forgotten and the loop ends instead of
					// waiting forever.
					if (s4ThreadDone.WaitOne(500, false))
					{
						thrdRun = null;
						break;
					}
				}
			}

			/// <summary>
			/// Worker entry point: Process runs the collection's cycle loop until it stops, and the
			/// release afterwards tells StartCollectionThread and the stop form that the thread is
			/// done.
			/// </summary>
			void CollectionThread()
			{
				pngColl.Process();
				s4ThreadDone.Release();
			}
		}

		/// <summary>
		/// Pushes one sanitized copy of the collection to a remote PingView server on a thread of
		/// its own; HandleOutgoingNotify creates one instance per notification and starts Run on a
		/// new thread.
		/// </summary>
		protected class OutgoingNotificationThread
		{
			Guid						guid;
			string						sXml;
			Control						ctrlNotify;
			ControlCollectionClient		cc;

			public OutgoingNotificationThread(Guid guid, string sXmlColl, string sAddress, int iPort, string sPassword, Control ctrlNotify)
			{
				this.guid = guid;
				sXml = sXmlColl;
				this.ctrlNotify = ctrlNotify;
				// The client is built here, on the calling thread, so the caller can subscribe to
				// its events before Run starts.
				cc = new ControlCollectionClient(sAddress, sPassword, iPort, ctrlNotify);
			}

			public ControlCollectionClient Client
			{
				get
				{
					return(cc);
				}
			}

			/// <summary>
			/// Any exception from the store, and the error text it returns, are discarded here, so
			/// the worker thread always ends quietly.
			/// </summary>
			public void Run()
			{
				try
				{
					string	sError;
					cc.StoreCollection(guid, sXml, out sError);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Created in the constructor and never replaced; State, Collection and the file name all
		/// go through it.
		/// </summary>
		PingCollectionWrapper	pingWrapper		= null;

		/// <summary>
		/// Nesting depth of tree and pane rebuilds: SetFiddling(true) increments and
		/// SetFiddling(false) decrements, so ReloadTree calling ClearText inside its own bracket
		/// still ends back at zero.
		/// </summary>
		int						cFiddle;
		int						cReturnCode;
		string[]				asCmdLineArgs;
		string					sCtxmnuBrowseTitle;
		string					sFormCaption;
		FormListener			frmListen;
		string					sfnListenerLogFile;
		/// <summary>
		/// Re-entrancy guard for HandleTimer; ActionListener also raises it while closing the
		/// listener, so a tick pumped during that Close does nothing.
		/// </summary>
		int						cTimerEntries;
		/// <summary>
		/// Dirty flag as last shown in the title by SetTitle.
		/// </summary>
		bool					bDirtyTitle;
		bool					bAutosave;
		bool					bAutoload;
		bool					bAutostartListener;
		bool					bAutostart;
		bool					bAutolog;
		bool					bAutoscan;
		bool					bStartMinimized;
		bool					bWizardRunOnce;
		/// <summary>
		/// Whether server and client command notifications are written to the trace pane; persisted
		/// in the settings.
		/// </summary>
		bool					bMonitorRemote;
		/// <summary>
		/// Last collection file opened or saved, which autoload opens at the next start; null for a
		/// new unsaved collection.
		/// </summary>
		string					sfnCollectionLast;
		string					sfnLog;
		/// <summary>
		/// Loaded from the settings as "was logging at exit"; HandleLoad reopens sfnLog when a name
		/// is remembered, and from then on it is true only while a log file is open.
		/// </summary>
		bool					bLogging;
		/// <summary>
		/// When false, per-target lines are written to the log only for vital targets.
		/// </summary>
		bool					bLogAll;
		FileStream				fsLog;
		TextWriter				txwLog;
		/// <summary>
		/// Set while HandlePingNotify runs inside PingNotify's lock; see PingNotify for how nested
		/// events are queued.
		/// </summary>
		bool					bPingNotifyActive;
		NotifyIcon				trayIcon;
		Icon					iconDown;
		Icon					iconUp;
		Icon					iconCaution;
		Icon					iconServerUp;
		Icon					iconServerDown;
		Icon					iconServerNot;
		MenuItem				menuCtxTrayIconShow;
		MenuItem				menuCtxTrayIconHide;
		MenuItem				menuCtxTrayIconExit;
		/// <summary>
		/// Open power-law window or null; its FormClosing handler clears it, which keeps the window
		/// to one instance.
		/// </summary>
		FormPowerLaw			frmLaw;
		/// <summary>
		/// frmvl is the open log viewer; once it starts closing it moves to frmvlDisposable and is
		/// disposed on the next timer tick or the next viewer open, never inside its own
		/// FormClosing.
		/// </summary>
		FormViewLog				frmvl;
		FormViewLog				frmvlDisposable;
		/// <summary>
		/// Backing field of the Server property; assign through Server so the collection's
		/// LocalStore follows.
		/// </summary>
		ControlCollectionServer	collSrv;
		/// <summary>
		/// Flags for UI messages the user asked never to see again; persisted, and cleared by
		/// "Reset interface options".
		/// </summary>
		EUIOptions				uiOptions;
		ERepositoryType			eRepositoryType;
		string					sSqlConnection;
		string					sWebConnection;
		string					sWebBinding;

		private bool bSingleInstance = true;
		private Color	clrTree = Color.Empty;
		/// <summary>
		/// Handed to each FormListener; when it becomes set, the next timer tick closes that
		/// listener.
		/// </summary>
		ManualResetEvent		mrevListen			= new ManualResetEvent(false);
		bool					bAllowDragDrop		= true;
		BrowserHelper.EBrowser	browserPreferred	= BrowserHelper.EBrowser.IE;
		/// <summary>
		/// Normal on-screen window location captured at load; int.MaxValue until then.
		/// </summary>
		Point					ptFormLoad			= new Point(int.MaxValue, int.MaxValue);
		DateTime				dtLastGC			= DateTime.Now;
		/// <summary>
		/// Ping notifications that arrived while one was already being handled; drained on each
		/// timer tick.
		/// </summary>
		MTQueue<PingCollection.PingEventInfo>	mtqNotify	= new MTQueue<PingCollection.PingEventInfo>();
		/// <summary>
		/// Last mouse position over the tree, and the position a tooltip was last shown for; both
		/// ptVoid when nothing is tracked.
		/// </summary>
		Point					ptTargetMouse		= ptVoid;
		Point					ptTargetMouseDisplayed	= ptVoid;
		/// <summary>
		/// Time of the last mouse move over the tree; DateTimeVoid disables tooltip tracking until
		/// the mouse moves again.
		/// </summary>
		DateTime				dtTargetMouseMovedLast	= PingTarget.DateTimeVoid;
		/// <summary>
		/// When true, minimizing hides the window and shows the tray icon instead of a taskbar
		/// button.
		/// </summary>
		bool					bMinimizeToIcon		= true;
		/// <summary>
		/// Set once Load has finished, whether or not it succeeded; guards against running
		/// initialization twice and gates the ShowInTaskbar update in HandleActivation.
		/// </summary>
		bool					bLoaded				= false;
		/// <summary>
		/// Info pane backgrounds chosen by SetInfoText from the collection status.
		/// </summary>
		Color					clrFlagUp			= Color.PaleTurquoise;
		Color					clrFlagDown			= Color.Pink;
		Color					clrFlagTransition	= Color.PaleGoldenrod;

		#endregion

		#region Designer fields

		private System.Windows.Forms.MenuItem menuActionTestProxies;
		private System.Windows.Forms.MenuItem menuTreeProxies;
		private System.Windows.Forms.MenuItem menuOptionsProxies;
		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.Panel panelMain;
		private System.Windows.Forms.Panel panelLeft;
		private System.Windows.Forms.Splitter splitterVert;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.TreeView tvTargets;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.MenuItem menuOptions;
		private System.Windows.Forms.MenuItem menuActions;
		private System.Windows.Forms.MenuItem menuOptionsApp;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MenuItem menuFileOpen;
		private System.Windows.Forms.MenuItem menuActionStart;
		private System.Windows.Forms.MenuItem menuActionStop;
		private System.Windows.Forms.StatusBarPanel sbpnlStatus;
		private System.Windows.Forms.StatusBarPanel sbpnlServer;
		private System.Windows.Forms.StatusBarPanel sbpnlAction;
		private System.Windows.Forms.MenuItem menuFileExit;
		private System.Windows.Forms.MenuItem menuOptionsVerbose;
		private System.Windows.Forms.MenuItem menuFileSave;
		private System.Windows.Forms.ContextMenu ctxmnuTarget;
		private System.Windows.Forms.MenuItem menuTargetIgnore;
		private System.Windows.Forms.MenuItem menuTargetProperties;
		private System.Windows.Forms.ContextMenu ctxmnuTree;
		private System.Windows.Forms.MenuItem menuTargetAdd;
		private System.Windows.Forms.MenuItem menuTargetDelete;
		private System.Windows.Forms.ImageList imglstTargets;
		private System.Windows.Forms.MenuItem menuActionReset;
		private System.Windows.Forms.MenuItem menuTreeProperties;
		private System.Windows.Forms.MenuItem menuTreeAddTarget;
		private System.Windows.Forms.MenuItem menuFileClose;
		private System.Windows.Forms.MenuItem menuFileNew;
		private System.Windows.Forms.MenuItem menuTargetPromote;
		private System.Windows.Forms.MenuItem menuActionTest;
		private System.Windows.Forms.MenuItem menuActionListener;
		private System.Windows.Forms.MenuItem menuActionsWizard;
		private System.Windows.Forms.MenuItem menuOptionsSounds;
		private System.Windows.Forms.ContextMenu ctxmnuTrace;
		private System.Windows.Forms.MenuItem menuTraceReset;
		private System.Windows.Forms.MenuItem menuTraceCopy;
		private System.Windows.Forms.MenuItem menuOptionsAutostart;
		private System.Windows.Forms.MenuItem menuOptionsAutostartListener;
		private System.Windows.Forms.MenuItem menuTargetVital;
		private System.Windows.Forms.MenuItem menuOptionsLog;
		private System.Windows.Forms.MenuItem menuOptionsLogStart;
		private System.Windows.Forms.MenuItem menuOptionsLogAll;
		private System.Windows.Forms.MenuItem menuOptionAutoSave;
		private System.Windows.Forms.MenuItem menuOptionAutoLoad;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.MenuItem menuActionTestWMI;
		private System.Windows.Forms.ContextMenu ctxMenuTrayIcon;
		private System.Windows.Forms.MenuItem menuTargetReset;
		private System.Windows.Forms.MenuItem menuTargetBrowse;
		private System.Windows.Forms.MenuItem menuTargetPing;
		private System.Windows.Forms.MenuItem menuActionCycle;
		private System.Windows.Forms.MenuItem menuOptionStartMinimized;
		private System.Windows.Forms.MenuItem menuActionTestGraph;
		private System.Windows.Forms.MenuItem menuTargetGraph;
		private System.Windows.Forms.MenuItem menuTargetResetHistory;
		private System.Windows.Forms.MenuItem menuActionsPowerLaw;
		private System.Windows.Forms.MenuItem menuActionResetHistory;
		private System.Windows.Forms.MenuItem menuActionTestOther;
		private System.Windows.Forms.MenuItem menuActionViewLog;
		private System.Windows.Forms.MenuItem menuHelp;
		private System.Windows.Forms.MenuItem menuHelpView;
		private System.Windows.Forms.MenuItem menuActionsUpdate;
		private System.Windows.Forms.MenuItem menuOptionsAutoscan;
		private System.Windows.Forms.MenuItem menuActionsClear;
		private System.Windows.Forms.MenuItem menuOptionsProperties;
		private System.Windows.Forms.SplitContainer splitRight;
		private System.Windows.Forms.RichTextBox rtbxInfo;
		private System.Windows.Forms.SplitContainer splitRightLower;
		private System.Windows.Forms.RichTextBox rtbxTarget;
		private System.Windows.Forms.RichTextBox rtbxTrace;
		private System.Windows.Forms.MenuItem menuHelpAbout;
		private System.Windows.Forms.MenuItem menuOptBrowser;
		private System.Windows.Forms.MenuItem menuOptBrowserIE;
		private System.Windows.Forms.MenuItem menuOptBrowserFirefox;
		private System.Windows.Forms.MenuItem mnuActFind;
		private System.Windows.Forms.MenuItem mnuActFindNextFailed;
		private System.Windows.Forms.MenuItem mnuActFindPrevFailed;
		private System.Windows.Forms.MenuItem mnuActFindNextVitalFailed;
		private System.Windows.Forms.MenuItem mnuActFindPrevVitalFailed;
		private System.Windows.Forms.MenuItem menuFindNextTarget;
		private System.Windows.Forms.MenuItem menuFindPreviousTarget;
		private System.Windows.Forms.MenuItem menuOptionsResetUI;
		private System.Windows.Forms.MenuItem menuOptionAllowDragDrop;
		private System.Windows.Forms.MenuItem menuFileSaveQuick;
		private System.Windows.Forms.MenuItem menuActionsMinimizeToIcon;
		private System.Windows.Forms.MenuItem menuTargetExpandAll;
		private System.Windows.Forms.MenuItem menuTargetRemote;
		private System.Windows.Forms.MenuItem menuTargetRemoteSave;
		private System.Windows.Forms.MenuItem menuTargetRemoteCollectionProperties;
		private System.Windows.Forms.MenuItem menuOptionsMonitorRemote;
		private System.ComponentModel.IContainer components;

		#endregion

		#region DrawTreeNodes delegates and xlations

		/// <summary>
		/// Values are indices into imglstTargets, so this order must match the image list;
		/// TargetImageIndex builds an index as a base entry plus 1 for ignored and 2 for vital.
		/// </summary>
		public enum EImages
		{
			Active = 0,
			Ignored,
			VitalActive,
			VitalIgnored,
			TcpActive,
			TcpIgnored,
			TcpVitalActive,
			TcpVitalIgnored,
			Group,
			GroupIgnored,
			GroupVital,
			GroupVitalIgnored,
			QuestionMark
		};

		/// <summary>
		/// Mapped to colours by NodeColor; Unknown has no case there and comes out purple.
		/// </summary>
		enum ENodeColor
		{
			Unknown,
			Normal,
			Inactive,
			Success,
			RemoteSuccess,
			Failure,
			RemoteFailure
		};

		enum EControl
		{
			Start,
			Stop
		};

		enum ETest
		{
			WMI,
			Graph,
			Test,
			Proxies
		};

		#endregion

		#region FormPingView event handlers

		/// <summary>
		/// Any initialization failure is reported and the application exits. Mono raises Load
		/// again each time a ShowInTaskbar change recreates the window, and leaves a stale copy of
		/// the window on screen when that happens inside Load; so the form initializes once, and
		/// ShowInTaskbar follows the setting once Load has returned.
		/// </summary>
		private void FormPingView_Load(object sender, System.EventArgs e)
		{
			string	sMsg	= null;
			
			if (bLoaded)
				return;
			try {
				HandleLoad();
			}
			catch (Exception exc)
			{
				sMsg = string.Format("Initialization Failure: {0}", exc.Message);
			}
			bLoaded = true;
			
			if (sMsg != null)
			{
				ShowMessageBox(sMsg, "Application Initialization Failure");
				Application.Exit();
			}
			else if (!IsDisposed)
				BeginInvoke(new MethodInvoker(HandleActivation));
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			HandleTimer();
		}

		private void tvTargets_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			HandleTargetSelection();
		}

		private void tvTargets_DoubleClick(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Right-click selects the node under the pointer first, so the target menu's Popup
		/// handler, which reads the selection, sees that node; a click on empty space shows the
		/// tree menu instead.
		/// </summary>
		private void tvTargets_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				Point ptMouse = new Point(e.X, e.Y);

				TreeNode	tndMouse = FindMouseDownTarget(ptMouse);

				if (tndMouse != null)
				{
					if (tvTargets.SelectedNode != tndMouse)
						tvTargets.SelectedNode = tndMouse;

					ctxmnuTarget.Show(tvTargets, ptMouse);
				}
				else
					ctxmnuTree.Show(tvTargets, ptMouse);
			}
		}

		// occurs at drop target, after a drag/drop (can only be reorder of targets)
		private void tvTargets_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Drag coordinates arrive in screen space, while FindMouseDownTarget expects tree
			// client coordinates.
			Point	ptClient = tvTargets.PointToClient(new Point(e.X, e.Y));
			TreeNode tndDrop = FindMouseDownTarget(ptClient);

			// Only tree nodes are accepted; a drop onto the dragged node itself does nothing.
			if (true == e.Data.GetDataPresent("System.Windows.Forms.TreeNode", false))
			{
				TreeNode tndDragged	= e.Data.GetData("System.Windows.Forms.TreeNode") as TreeNode;

				if (tndDragged != null)
				{
					if (tndDragged == tndDrop)
						return;

					// The move is carried out on the targets and the tree is rebuilt from them, so
					// reporting None leaves the dragged node itself untouched.
					HandleTargetDragDrop(tndDrop, tndDragged);
					e.Effect = DragDropEffects.None;
				}
			}
		}
		
		private void tvTargets_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if (e.Data.GetDataPresent("System.Windows.Forms.TreeNode"))
				e.Effect = DragDropEffects.Move;
			else
				e.Effect = DragDropEffects.None;
		}

		private void tvTargets_DragLeave(object sender, System.EventArgs e)
		{
		}


		/// <summary>
		/// Every position over the tree shows as a valid move; unwanted drops are refused later in
		/// HandleTargetDragDrop.
		/// </summary>
		private void tvTargets_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
			e.Effect = DragDropEffects.Move;		
		}


		/// <summary>
		/// Counts every node in the tree, expanded or not, by depth-first recursion.
		/// </summary>
		private int TotalNodes()
		{
			int	cTotal = 0;

			TotalNodes(tvTargets.Nodes, ref cTotal);

			return(cTotal);
		}


		private void TotalNodes(TreeNodeCollection tndColl, ref int cCount)
		{
			foreach (TreeNode tnd in tndColl)
			{
				cCount++;
				TotalNodes(tnd.Nodes, ref cCount);
			}
		}


		// occurs at drag source, before it's dropped (feeds into DragDrop)
		private void tvTargets_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
		{
			TreeNode		tnd		= e.Item as TreeNode;
			DragDropEffects	ddfx	= DragDropEffects.None;

			if (tnd != null)
			{
				ddfx = DragDropEffects.Move;
				TotalNodes();
			}
			// DoDragDrop blocks until the drop finishes; the tree's DragDrop handler performs the
			// actual move.
			this.DoDragDrop(e.Item, ddfx);
		}

		private void statusBar1_PanelClick(object sender, System.Windows.Forms.StatusBarPanelClickEventArgs e)
		{
			// Only the server panel reacts; its status dialog lists the stored GUIDs and is given
			// 10000 as its auto-close value.
			if (e.StatusBarPanel == sbpnlServer)
				HandleHelpShowServerStatus(true, 10000);
		}

		/// <summary>
		/// Also reached after File &gt; Exit, where ShutdownApplication returns at once because it
		/// has already run.
		/// </summary>
		private void FormPingView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			ShutdownApplication();
		}

		/// <summary>
		/// Only records position and time; the timer decides when a tooltip is due.
		/// </summary>
		private void tvTargets_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			ptTargetMouse = new Point(e.X, e.Y);
			dtTargetMouseMovedLast = DateTime.Now;
		}

		/// <summary>
		/// Entering or leaving the tree forgets the tracked position so a stale tooltip is not
		/// shown.
		/// </summary>
		private void tvTargets_Enter(object sender, System.EventArgs e)
		{
			ResetTargetsMouseMove();
		}

		private void tvTargets_Leave(object sender, System.EventArgs e)
		{
			ResetTargetsMouseMove();
		}

		/// <summary>
		/// The flag is compared first, so a collapse done by OpenTree for a target already marked
		/// collapsed triggers no update. Only this node is recoloured, because a collapsed group's
		/// colour summarizes its subtree.
		/// </summary>
		private void tvTargets_AfterCollapse(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e != null && e.Node != null)
			{
				PingTarget	pt	= e.Node.Tag as PingTarget;

				if (pt != null && pt.Expanded)
				{
					pt.Expanded = false;
					UpdateTarget(e.Node, false);
				}
			}
		}

		private void tvTargets_BeforeCollapse(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{

		}

		/// <summary>
		/// The children become visible, so the whole subtree is recoloured; an expanded group is
		/// drawn as successful and leaves failures to its children.
		/// </summary>
		private void tvTargets_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e != null && e.Node != null)
			{
				PingTarget	pt	= e.Node.Tag as PingTarget;

				if (pt != null && !pt.Expanded)
				{
					pt.Expanded = true;
					UpdateTarget(e.Node, true);
				}
			}
		}

		#endregion

		#region ctxmnuTree event handlers

		/// <summary>
		/// bEditable implies the target exists, so later dereferences of pt guarded by it, and the
		/// Checked updates for Ignore and Vital, never see null. Nothing can be edited while
		/// running, and targets marked remote are never editable.
		/// </summary>
		private void ctxmnuTarget_Popup(object sender, System.EventArgs e)
		{
			PingTarget	pt	= SelectedTarget();
			bool		bExists
							= pt != null;
			bool		bLocalTarget
							= bExists && !pt.IsRemote;
			bool		bTarget
							= bLocalTarget && pt.IsRealTarget;
			bool		bEditable
							= bLocalTarget && !Running;
			bool		bWorkingTarget
							= bTarget && !Running;

			menuTargetReset.Enabled = bWorkingTarget;
			menuTargetResetHistory.Enabled = bWorkingTarget;
			menuTargetProperties.Enabled = bExists;
			menuTargetDelete.Enabled = bEditable;
			menuTargetAdd.Enabled = bEditable && !pt.IsRemoteTarget;
			menuTargetPromote.Enabled = bEditable && pt.Parent != null;
			menuTargetIgnore.Enabled = bEditable;
			menuTargetVital.Enabled = bEditable;
			menuTargetGraph.Enabled = bTarget;
			menuTargetPing.Enabled = bTarget;
			string	sUrl	= bTarget ? pt.WebURL() : null;
			// The URL is computed only for real local targets and shown in the item text;
			// otherwise the designer text, saved in sCtxmnuBrowseTitle at load, is restored.
			menuTargetBrowse.Enabled = bTarget && pt.IsBrowseableTarget && !string.IsNullOrEmpty(sUrl);
			if (menuTargetBrowse.Enabled)
				menuTargetBrowse.Text = string.Format("Browse {0}...", sUrl);
			else
				menuTargetBrowse.Text = sCtxmnuBrowseTitle;
			menuTargetExpandAll.Enabled = bExists;
			// Remote-collection items need a fetched remote collection and a collection that is
			// not running.
			bool	bRemote
							= !Running && pt != null && pt.HasRemoteCollection;
			menuTargetRemote.Enabled = menuTargetRemoteCollectionProperties.Enabled = menuTargetRemoteSave.Enabled = bRemote;

			if (menuTargetIgnore.Enabled)
				menuTargetIgnore.Checked = pt.Ignore;
			if (menuTargetVital.Enabled)
				menuTargetVital.Checked = pt.Vital;
		}

		/// <summary>
		/// Properties and Proxies need a loaded collection, idle or running; adding a target needs
		/// an idle one.
		/// </summary>
		private void ctxmnuTree_Popup(object sender, System.EventArgs e)
		{
			menuTreeProperties.Enabled	= State == EState.Idle || State == EState.Running;
			menuTreeProxies.Enabled		= State == EState.Idle || State == EState.Running;
            menuTreeAddTarget.Enabled	= State == EState.Idle;
		}

		#endregion

		#region File menuitem event handlers

		private void menuFileExit_Click(object sender, System.EventArgs e)
		{
			HandleShutdown();
		}

		private void menuFileOpen_Click(object sender, System.EventArgs e)
		{
			HandleOpenFile();
		}

		private void menuFileSave_Click(object sender, System.EventArgs e)
		{
			HandleSaveFile(false);
		}

		private void menuFileSaveQuick_Click(object sender, System.EventArgs e)
		{
			HandleSaveFile(true);
		}

		private void menuFileClose_Click(object sender, System.EventArgs e)
		{
			HandleCloseFile();
		}

		private void menuFileNew_Click(object sender, System.EventArgs e)
		{
			HandleFileNew();
		}

		#endregion

		#region Action menuitem event handlers

		private void menuActionStart_Click(object sender, System.EventArgs e)
		{
			ActionStart();
		}

		private void menuActionStop_Click(object sender, System.EventArgs e)
		{
			ActionStop();
		}

		private void menuActionsWizard_Click(object sender, System.EventArgs e)
		{
			ActionWizard();
		}

		private void menuActionsClear_Click(object sender, System.EventArgs e)
		{
			// While running this clears the cycle summary and trace and keeps the target details;
			// when idle it clears target details and trace and keeps the last cycle summary.
			ClearText(Running ? (Clear.Info | Clear.Trace) : (Clear.Target | Clear.Trace));
		}

		private void menuTraceReset_Click(object sender, System.EventArgs e)
		{
			ClearText(Clear.Trace);
		}

		private void menuTraceCopy_Click(object sender, System.EventArgs e)
		{
			Clipboard.SetDataObject(rtbxTrace.Text, false);
		}

		private void menuActionResetHistory_Click(object sender, System.EventArgs e)
		{
			// HandleReset takes (statistics, history); this item resets history only, the next one
			// statistics only.
			HandleReset(false, true);
		}

		private void menuActionReset_Click(object sender, System.EventArgs e)
		{
			HandleReset(true, false);
		}

		private void menuActionViewLog_Click(object sender, System.EventArgs e)
		{
			HandleViewLogFile();
		}

		private void menuActionsPowerLaw_Click(object sender, System.EventArgs e)
		{
			ActionPowerLaw();
		}

		private void menuActionsUpdate_Click(object sender, System.EventArgs e)
		{
			HandleUpdateParameters(false);
		}

		private void menuActionListener_Click(object sender, System.EventArgs e)
		{
			ActionListener();
		}

		private void menuActionCycle_Click(object sender, System.EventArgs e)
		{
			ActionCycleNow();
		}

		private void menuActionsMinimizeToIcon_Click(object sender, EventArgs e)
		{
			// Toggles the setting; HandleActivation applies it to ShowInTaskbar and to the tray
			// icon.
			bMinimizeToIcon = !bMinimizeToIcon;
			HandleActivation();
		}

		private void mnuActFindNextFailed_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(true, true, false);
		}

		private void mnuActFindPrevFailed_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(false, true, false);
		}

		private void mnuActFindPrevVitalFailed_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(false, true, true);
		}

		private void mnuActFindNextVitalFailed_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(true, true, true);
		}

		private void menuFindNextTarget_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(true, false, false);
		}

		private void menuFindPreviousTarget_Click(object sender, System.EventArgs e)
		{
			HandleFindNextPrev(false, false, false);
		}

		#endregion

		#region Option menuitem event handlers

		private void menuOptionsProperties_Click(object sender, System.EventArgs e)
		{
			HandleCollectionProperties();
		}

		private void menuOptionsProxies_Click(object sender, System.EventArgs e)
		{
			HandleProxies();
		}

		private void menuOptionsApp_Click(object sender, System.EventArgs e)
		{
			HandleApplicationConfiguration();
		}

		private void menuOptionsVerbose_Click(object sender, System.EventArgs e)
		{
			HandleVerboseToggle();
		}

		private void menuOptionsSounds_Click(object sender, System.EventArgs e)
		{
			SoundsEnabled = !SoundsEnabled;
			HandleActivation();
		}

		private void menuOptionsAutostartListener_Click(object sender, System.EventArgs e)
		{
			bAutostartListener = !bAutostartListener;
			HandleActivation();
		}

		private void menuOptionsAutostart_Click(object sender, System.EventArgs e)
		{
			// Autostart implies autoload, so turning it on also turns autoload on; turning it off
			// leaves autoload as it was.
			bAutostart = !bAutostart;
			if (bAutostart)
				bAutoload = true;

			HandleActivation();
		}

		/// <summary>
		/// The Start item doubles as the stop command and names the current log file while logging.
		/// </summary>
		private void menuOptionsLog_Popup(object sender, System.EventArgs e)
		{
			if (bLogging)
				menuOptionsLogStart.Text = string.Format("Stop logging to '{0}'", sfnLog);
			else
				menuOptionsLogStart.Text = "Start";
		}

		private void menuOptionAutoLoad_Click(object sender, System.EventArgs e)
		{
			HandleAutoLoad();
		}

		private void menuOptionAutoSave_Click(object sender, System.EventArgs e)
		{
			HandleAutoSave();
		}

		private void menuOptionsLogStart_Click(object sender, System.EventArgs e)
		{
			HandleLog();
		}


		private void menuOptionsLogAll_Click(object sender, System.EventArgs e)
		{
			bLogAll = !bLogAll;
			HandleActivation();
		}

		private void menuOptionStartMinimized_Click(object sender, System.EventArgs e)
		{
			HandleStartMinimized();
		}

		private void menuOptionsAutoscan_Click(object sender, System.EventArgs e)
		{
			bAutoscan = !bAutoscan;
			HandleActivation();
		}

		private void menuOptBrowserIE_Click(object sender, EventArgs e)
		{
			browserPreferred = BrowserHelper.EBrowser.IE;
			HandleActivation();
		}

		private void menuOptBrowserFirefox_Click(object sender, EventArgs e)
		{
			browserPreferred = BrowserHelper.EBrowser.Firefox;
			HandleActivation();
		}

		private void menuOptionsResetUI_Click(object sender, EventArgs e)
		{
			// Clears every "don't show again" choice, so the next HandleUIMessage shows its dialog
			// again.
			uiOptions = EUIOptions.None;
		}

		private void menuOptionsMonitorRemote_Click(object sender, EventArgs e)
		{
			// Passes the toggled value; HandleMonitorRemote changes the event subscription only
			// when the value really changes.
			HandleMonitorRemote(!bMonitorRemote);
			HandleActivation();
		}

		private void menuOptionAllowDragDrop_Click(object sender, EventArgs e)
		{
			bAllowDragDrop = !bAllowDragDrop;
			menuOptionAllowDragDrop.Checked = bAllowDragDrop;
			HandleActivation();
		}

		#endregion

		#region Target menuitem event handlers

		private void menuTargetProperties_Click(object sender, System.EventArgs e)
		{
			PingTarget	pt	= SelectedTarget();
			if (pt != null)
				HandleTargetEdit(tvTargets.SelectedNode);
		}

		private void menuTargetIgnore_Click(object sender, System.EventArgs e)
		{
			HandleIgnore();
		}

		private void menuTargetVital_Click(object sender, System.EventArgs e)
		{
			HandleVital();
		}

		private void menuTargetReset_Click(object sender, System.EventArgs e)
		{
			HandleResetStatistics();
		}

		private void menuTargetResetHistory_Click(object sender, System.EventArgs e)
		{
			HandleResetHistory();
		}

		#endregion

		#region Tree menuitem event handlers

		private void menuTreeProperties_Click(object sender, System.EventArgs e)
		{
			HandleCollectionProperties();
		}

		private void menuTreeAddTarget_Click(object sender, System.EventArgs e)
		{
			HandleAddTarget(null);
		}

		private void menuTreeProxies_Click(object sender, System.EventArgs e)
		{
			HandleProxies();
		}

		private void menuTargetAdd_Click(object sender, System.EventArgs e)
		{
			HandleAddTarget(tvTargets.SelectedNode);
		}

		private void menuTargetPromote_Click(object sender, System.EventArgs e)
		{
			HandleTargetPromote(tvTargets.SelectedNode);
		}

		private void menuTargetDelete_Click(object sender, System.EventArgs e)
		{
			HandleDeleteTarget();
		}

		private void menuTargetBrowse_Click(object sender, EventArgs e)
		{
			HandleBrowseTarget();
		}

		private void menuTargetPing_Click(object sender, EventArgs e)
		{
			HandlePingTarget();
		}

		private void menuTargetGraph_Click(object sender, EventArgs e)
		{
			HandleGraphTarget();
		}

		private void menuTargetExpandAll_Click(object sender, EventArgs e)
		{
			HandleExpandTarget();
		}

		private void menuTargetRemoteSave_Click(object sender, EventArgs e)
		{
			HandleSaveRemoteCollection();
		}

		private void menuTargetRemoteCollectionProperties_Click(object sender, EventArgs e)
		{
			HandleRemoteCollectionProperties(GetSafeSelectedTarget(true));
		}

		#endregion

		#region Test menuitem event handlers

		private void menuActionTestWMI_Click(object sender, System.EventArgs e)
		{
			ActionTest(ETest.WMI);
		}

		private void menuActionTestGraph_Click(object sender, System.EventArgs e)
		{
			ActionTest(ETest.Graph);
		}

		private void menuActionTestOther_Click(object sender, System.EventArgs e)
		{
			ActionTest(ETest.Test);
		}

		private void menuActionTestProxies_Click(object sender, System.EventArgs e)
		{
			ActionTest(ETest.Proxies);
		}

		#endregion

		#region Help menuitem event handlers

		private void menuHelpView_Click(object sender, System.EventArgs e)
		{
			StartHelpBrowser();
		}

		private void menuHelpAbout_Click(object sender, System.EventArgs e)
		{
			HandleHelpAbout();
		}

		#endregion

		#region textbox event handlers

		private void rtbxTrace_TextChanged(object sender, EventArgs e)
		{
			
		}

		#endregion

		#region TrayIcon event handlers

		protected void TrayIcon_Show_Click(Object sender, EventArgs e)
		{
			HandleShow();
		}

		protected void TrayIcon_Hide_Click(Object sender, EventArgs e)
		{
			// The tray icon stays visible only when minimize-to-tray is on.
			trayIcon.Visible = bMinimizeToIcon;
			Hide();
		}

		protected void TrayIcon_Exit_Click(Object sender, EventArgs e)
		{
			HandleShutdown();
		}


		/// <summary>
		/// Hide is offered only while the form is visible.
		/// </summary>
		protected void CtxMenuTrayIcon_Popup(Object sender, EventArgs e)
		{
			menuCtxTrayIconShow.Enabled	= true;
			menuCtxTrayIconHide.Enabled	= base.Visible;
			menuCtxTrayIconExit.Enabled = true;
		}

		#endregion

		#region FormPingView constructor and member properties

		internal PingCollectionWrapper Wrapper
		{
			get
			{
				return(pingWrapper);
			}
		}

		/// <summary>
		/// Requires the wrapper, which exists from construction on.
		/// </summary>
		public EState State
		{
			get
			{
				return(this.Wrapper.State);
			}
		}

		public bool Running
		{
			get
			{
				return(this.State == EState.Running);
			}
		}

		public PingCollection Collection
		{
			get
			{
				return(Wrapper != null ? Wrapper.Collection : null);
			}
		}

		/// <summary>
		/// True when the loaded collection is configured to serve; whether a server is actually up
		/// is Server.Started().
		/// </summary>
		public bool ServerEnabled
		{
			get
			{
				return(Collection != null && Collection.IsServerEnabled);
			}
		}

		/// <summary>
		/// Storing a server also points the collection's LocalStore at that server's storage, or
		/// clears it when null, so the link exists only for a collection loaded before the server
		/// was assigned.
		/// </summary>
		public ControlCollectionServer Server
		{
			get
			{
				return(collSrv);
			}
			set
			{
				if (collSrv != value)
				{
					collSrv = value;
					if (Collection != null)
						Collection.LocalStore = collSrv == null ? null : collSrv.Storage;
				}
			}
		}

		/// <summary>
		/// False with no collection; setting it without a collection does nothing.
		/// </summary>
		public bool Verbose
		{
			get
			{
				PingCollection	pngColl	= Collection;
				return(pngColl != null ? pngColl.Verbose : false);
			}
			set
			{
				PingCollection	pngColl	= Collection;
				if (pngColl != null)
					pngColl.Verbose = value;
			}
		}

		public bool SoundsEnabled
		{
			get
			{
				PingCollection	pngColl	= Collection;
				return(pngColl != null ? pngColl.SoundsEnabled : false);
			}
			set
			{
				PingCollection	pngColl	= Collection;
				if (pngColl != null)
					pngColl.SoundsEnabled = value;
			}
		}

		// A return code to be set by any invoking batch script
		public int ReturnCode
		{
			get
			{
				return(cReturnCode);
			}
		}

		/// <summary>
		/// Runs before the window handle exists; settings, command line and icons are handled later
		/// in HandleLoad. The calling thread, the UI thread, is named here and the wrapper gets
		/// this form as its notification control.
		/// </summary>
		public FormPingView(string[] args, bool bSingleInstance)
		{
			CurrentConfiguration = null;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.bSingleInstance = bSingleInstance;

			Thread.CurrentThread.Name = sMainThreadName;
			pingWrapper = new PingCollectionWrapper(this);
			sFormCaption = this.Text;
			asCmdLineArgs = args;

			// Keeps the designer's tree colour; SetTreeBackgroundColor switches to black while no
			// collection is loaded.
			clrTree = tvTargets.BackColor;
		}

		/// <summary>
		/// Intercepts minimize: in tray mode the window is hidden and the tray icon shown, and the
		/// minimize itself is swallowed, so WindowState stays Normal and SetConfiguration still
		/// saves the geometry.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			bool bDoDefault = true;

			switch (m.Msg)
			{
				// WM_SHOWWINDOW is only traced and then handled as usual.
				case 0x18:
					Trace.WriteLine("WndProc: WM_SHOWWINDOW entered");
					break;

				case 0x112:		// WM_SYSCOMMAND
					if (m.WParam.ToInt32() == 0xF020 && bMinimizeToIcon)	// SC_MINIMIZE
					{
						this.Hide();
						trayIcon.Visible = true;
						bDoDefault = false;
					}
					break;
			}

			if (bDoDefault)
				base.WndProc(ref m);	
		}

		#endregion

		#region Main and related methods

		/// <summary>
		/// Windows Forms, the clipboard and common dialogs need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// A second instance may run if the user confirms; it then gets bSingleInstance false,
			// which keeps it from reading or writing most per-user settings and from autoloading,
			// logging or starting the listener.
			bool	bSingleInstance = ProcessChecker.IsOnlyProcess("Ping View", false);
			if (!bSingleInstance)
			{
				DialogResult	dlgres	= MessageBox.Show("PingView is already running.  Are you sure you wish to continue anyway?", "PingView Warning", MessageBoxButtons.YesNo);
				
				if (dlgres != DialogResult.Yes)
				{
					ProcessChecker.IsOnlyProcess("Ping View", true);
					return(3);
				}
			}

			// Exit code 3 is kept when the user declines a second instance or when an exception
			// escapes Application.Run; otherwise the form's ReturnCode is returned.
			int	iRetcode	= 3;
			try
			{
				FormPingView	frm	= new FormPingView(args, bSingleInstance);
				Application.Run(frm);
				iRetcode = frm.ReturnCode;
			}
			catch (Exception exc)
			{
				string	sMsg	= string.Format("Internal error: exception {0}\n\rStack:\n\r{1}", exc.Message, exc.StackTrace);

				MessageBox.Show(sMsg, "PingView Internal Error");
			}

			return(iRetcode);
		}

		#endregion

		#region Dispose, destructor

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		#endregion

		#region Initialize a Form override

		/// <summary>
		/// Builds the controls: the target tree docked left, a splitter, and on the right nested
		/// split containers holding the info, target and trace rich text panes, above a status bar
		/// with status, action and server panels. The timer enabled here at 500 ms drives
		/// HandleTimer, and ShowInTaskbar starts false until HandleActivation applies the setting.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPingView));
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.sbpnlStatus = new System.Windows.Forms.StatusBarPanel();
			this.sbpnlAction = new System.Windows.Forms.StatusBarPanel();
			this.sbpnlServer = new System.Windows.Forms.StatusBarPanel();
			this.panelMain = new System.Windows.Forms.Panel();
			this.panelRight = new System.Windows.Forms.Panel();
			this.splitRight = new System.Windows.Forms.SplitContainer();
			this.rtbxInfo = new System.Windows.Forms.RichTextBox();
			this.splitRightLower = new System.Windows.Forms.SplitContainer();
			this.rtbxTarget = new System.Windows.Forms.RichTextBox();
			this.rtbxTrace = new System.Windows.Forms.RichTextBox();
			this.splitterVert = new System.Windows.Forms.Splitter();
			this.panelLeft = new System.Windows.Forms.Panel();
			this.tvTargets = new System.Windows.Forms.TreeView();
			this.imglstTargets = new System.Windows.Forms.ImageList(this.components);
			this.ctxmnuTrace = new System.Windows.Forms.ContextMenu();
			this.menuTraceReset = new System.Windows.Forms.MenuItem();
			this.menuTraceCopy = new System.Windows.Forms.MenuItem();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuFileNew = new System.Windows.Forms.MenuItem();
			this.menuFileOpen = new System.Windows.Forms.MenuItem();
			this.menuFileSaveQuick = new System.Windows.Forms.MenuItem();
			this.menuFileSave = new System.Windows.Forms.MenuItem();
			this.menuFileClose = new System.Windows.Forms.MenuItem();
			this.menuFileExit = new System.Windows.Forms.MenuItem();
			this.menuOptions = new System.Windows.Forms.MenuItem();
			this.menuOptionsProperties = new System.Windows.Forms.MenuItem();
			this.menuOptionsProxies = new System.Windows.Forms.MenuItem();
			this.menuOptionsApp = new System.Windows.Forms.MenuItem();
			this.menuOptionsVerbose = new System.Windows.Forms.MenuItem();
			this.menuOptionsSounds = new System.Windows.Forms.MenuItem();
			this.menuOptionAutoLoad = new System.Windows.Forms.MenuItem();
			this.menuOptionsAutostart = new System.Windows.Forms.MenuItem();
			this.menuOptionAutoSave = new System.Windows.Forms.MenuItem();
			this.menuOptionsAutoscan = new System.Windows.Forms.MenuItem();
			this.menuOptionsAutostartListener = new System.Windows.Forms.MenuItem();
			this.menuOptionsMonitorRemote = new System.Windows.Forms.MenuItem();
			this.menuOptionStartMinimized = new System.Windows.Forms.MenuItem();
			this.menuActionsMinimizeToIcon = new System.Windows.Forms.MenuItem();
			this.menuOptionAllowDragDrop = new System.Windows.Forms.MenuItem();
			this.menuOptionsLog = new System.Windows.Forms.MenuItem();
			this.menuOptionsLogStart = new System.Windows.Forms.MenuItem();
			this.menuOptionsLogAll = new System.Windows.Forms.MenuItem();
			this.menuOptBrowser = new System.Windows.Forms.MenuItem();
			this.menuOptBrowserIE = new System.Windows.Forms.MenuItem();
			this.menuOptBrowserFirefox = new System.Windows.Forms.MenuItem();
			this.menuOptionsResetUI = new System.Windows.Forms.MenuItem();
			this.menuActions = new System.Windows.Forms.MenuItem();
			this.menuActionStart = new System.Windows.Forms.MenuItem();
			this.menuActionStop = new System.Windows.Forms.MenuItem();
			this.menuActionCycle = new System.Windows.Forms.MenuItem();
			this.menuActionsWizard = new System.Windows.Forms.MenuItem();
			this.menuActionsClear = new System.Windows.Forms.MenuItem();
			this.menuActionReset = new System.Windows.Forms.MenuItem();
			this.menuActionResetHistory = new System.Windows.Forms.MenuItem();
			this.menuActionViewLog = new System.Windows.Forms.MenuItem();
			this.menuActionsUpdate = new System.Windows.Forms.MenuItem();
			this.menuActionListener = new System.Windows.Forms.MenuItem();
			this.menuActionsPowerLaw = new System.Windows.Forms.MenuItem();
			this.menuActionTest = new System.Windows.Forms.MenuItem();
			this.menuActionTestWMI = new System.Windows.Forms.MenuItem();
			this.menuActionTestGraph = new System.Windows.Forms.MenuItem();
			this.menuActionTestOther = new System.Windows.Forms.MenuItem();
			this.menuActionTestProxies = new System.Windows.Forms.MenuItem();
			this.mnuActFind = new System.Windows.Forms.MenuItem();
			this.mnuActFindNextFailed = new System.Windows.Forms.MenuItem();
			this.mnuActFindPrevFailed = new System.Windows.Forms.MenuItem();
			this.mnuActFindNextVitalFailed = new System.Windows.Forms.MenuItem();
			this.mnuActFindPrevVitalFailed = new System.Windows.Forms.MenuItem();
			this.menuFindNextTarget = new System.Windows.Forms.MenuItem();
			this.menuFindPreviousTarget = new System.Windows.Forms.MenuItem();
			this.menuHelp = new System.Windows.Forms.MenuItem();
			this.menuHelpView = new System.Windows.Forms.MenuItem();
			this.menuHelpAbout = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.ctxmnuTarget = new System.Windows.Forms.ContextMenu();
			this.menuTargetVital = new System.Windows.Forms.MenuItem();
			this.menuTargetIgnore = new System.Windows.Forms.MenuItem();
			this.menuTargetPing = new System.Windows.Forms.MenuItem();
			this.menuTargetProperties = new System.Windows.Forms.MenuItem();
			this.menuTargetAdd = new System.Windows.Forms.MenuItem();
			this.menuTargetExpandAll = new System.Windows.Forms.MenuItem();
			this.menuTargetDelete = new System.Windows.Forms.MenuItem();
			this.menuTargetPromote = new System.Windows.Forms.MenuItem();
			this.menuTargetReset = new System.Windows.Forms.MenuItem();
			this.menuTargetResetHistory = new System.Windows.Forms.MenuItem();
			this.menuTargetGraph = new System.Windows.Forms.MenuItem();
			this.menuTargetBrowse = new System.Windows.Forms.MenuItem();
			this.menuTargetRemote = new System.Windows.Forms.MenuItem();
			this.menuTargetRemoteCollectionProperties = new System.Windows.Forms.MenuItem();
			this.menuTargetRemoteSave = new System.Windows.Forms.MenuItem();
			this.ctxmnuTree = new System.Windows.Forms.ContextMenu();
			this.menuTreeAddTarget = new System.Windows.Forms.MenuItem();
			this.menuTreeProperties = new System.Windows.Forms.MenuItem();
			this.menuTreeProxies = new System.Windows.Forms.MenuItem();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.ctxMenuTrayIcon = new System.Windows.Forms.ContextMenu();
			((System.ComponentModel.ISupportInitialize)(this.sbpnlStatus)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbpnlAction)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbpnlServer)).BeginInit();
			this.panelMain.SuspendLayout();
			this.panelRight.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitRight)).BeginInit();
			this.splitRight.Panel1.SuspendLayout();
			this.splitRight.Panel2.SuspendLayout();
			this.splitRight.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitRightLower)).BeginInit();
			this.splitRightLower.Panel1.SuspendLayout();
			this.splitRightLower.Panel2.SuspendLayout();
			this.splitRightLower.SuspendLayout();
			this.panelLeft.SuspendLayout();
			this.SuspendLayout();
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 433);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
				this.sbpnlStatus,
				this.sbpnlAction,
				this.sbpnlServer});
			this.statusBar1.ShowPanels = true;
			this.statusBar1.Size = new System.Drawing.Size(722, 22);
			this.statusBar1.TabIndex = 0;
			this.statusBar1.Text = "statusBar1";
			this.statusBar1.PanelClick += new System.Windows.Forms.StatusBarPanelClickEventHandler(this.statusBar1_PanelClick);
			// 
			// sbpnlStatus
			// 
			this.sbpnlStatus.Name = "sbpnlStatus";
			this.sbpnlStatus.Text = "status";
			this.sbpnlStatus.Width = 150;
			// 
			// sbpnlAction
			// 
			this.sbpnlAction.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.sbpnlAction.Name = "sbpnlAction";
			this.sbpnlAction.Text = "action";
			this.sbpnlAction.Width = 524;
			// 
			// sbpnlServer
			// 
			this.sbpnlServer.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbpnlServer.Icon = ((System.Drawing.Icon)(resources.GetObject("sbpnlServer.Icon")));
			this.sbpnlServer.MinWidth = 16;
			this.sbpnlServer.Name = "sbpnlServer";
			this.sbpnlServer.ToolTipText = "Server status";
			this.sbpnlServer.Width = 31;
			// 
			// panelMain
			// 
			this.panelMain.Controls.Add(this.panelRight);
			this.panelMain.Controls.Add(this.splitterVert);
			this.panelMain.Controls.Add(this.panelLeft);
			this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMain.Location = new System.Drawing.Point(0, 0);
			this.panelMain.Name = "panelMain";
			this.panelMain.Size = new System.Drawing.Size(722, 433);
			this.panelMain.TabIndex = 1;
			// 
			// panelRight
			// 
			this.panelRight.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panelRight.Controls.Add(this.splitRight);
			this.panelRight.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelRight.Location = new System.Drawing.Point(203, 0);
			this.panelRight.Name = "panelRight";
			this.panelRight.Size = new System.Drawing.Size(519, 433);
			this.panelRight.TabIndex = 2;
			// 
			// splitRight
			// 
			this.splitRight.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitRight.Location = new System.Drawing.Point(0, 0);
			this.splitRight.Name = "splitRight";
			this.splitRight.Orientation = System.Windows.Forms.Orientation.Horizontal;
			this.splitRight.Panel1.Controls.Add(this.rtbxInfo);
			this.splitRight.Panel2.Controls.Add(this.splitRightLower);
			this.splitRight.Size = new System.Drawing.Size(515, 429);
			this.splitRight.SplitterDistance = 171;
			this.splitRight.TabIndex = 0;
			// 
			// rtbxInfo
			// 
			this.rtbxInfo.BackColor = System.Drawing.Color.PaleTurquoise;
			this.rtbxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbxInfo.Location = new System.Drawing.Point(0, 0);
			this.rtbxInfo.Name = "rtbxInfo";
			this.rtbxInfo.ReadOnly = true;
			this.rtbxInfo.Size = new System.Drawing.Size(515, 171);
			this.rtbxInfo.TabIndex = 0;
			this.rtbxInfo.Text = "";
			// 
			// splitRightLower
			// 
			this.splitRightLower.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitRightLower.Location = new System.Drawing.Point(0, 0);
			this.splitRightLower.Name = "splitRightLower";
			this.splitRightLower.Orientation = System.Windows.Forms.Orientation.Horizontal;
			this.splitRightLower.Panel1.Controls.Add(this.rtbxTarget);
			this.splitRightLower.Panel2.Controls.Add(this.rtbxTrace);
			this.splitRightLower.Size = new System.Drawing.Size(515, 254);
			this.splitRightLower.SplitterDistance = 171;
			this.splitRightLower.TabIndex = 0;
			// 
			// rtbxTarget
			// 
			this.rtbxTarget.BackColor = System.Drawing.Color.Lavender;
			this.rtbxTarget.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbxTarget.Location = new System.Drawing.Point(0, 0);
			this.rtbxTarget.Name = "rtbxTarget";
			this.rtbxTarget.ReadOnly = true;
			this.rtbxTarget.Size = new System.Drawing.Size(515, 171);
			this.rtbxTarget.TabIndex = 0;
			this.rtbxTarget.Text = "";
			// 
			// rtbxTrace
			// 
			this.rtbxTrace.BackColor = System.Drawing.Color.Thistle;
			this.rtbxTrace.ContextMenu = this.ctxmnuTrace;
			this.rtbxTrace.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbxTrace.Location = new System.Drawing.Point(0, 0);
			this.rtbxTrace.Name = "rtbxTrace";
			this.rtbxTrace.ReadOnly = true;
			this.rtbxTrace.Size = new System.Drawing.Size(515, 79);
			this.rtbxTrace.TabIndex = 0;
			this.rtbxTrace.Text = "";
			this.rtbxTrace.TextChanged += new System.EventHandler(this.rtbxTrace_TextChanged);
			// 
			// splitterVert
			// 
			this.splitterVert.Location = new System.Drawing.Point(200, 0);
			this.splitterVert.Name = "splitterVert";
			this.splitterVert.Size = new System.Drawing.Size(3, 433);
			this.splitterVert.TabIndex = 1;
			this.splitterVert.TabStop = false;
			// 
			// panelLeft
			// 
			this.panelLeft.Controls.Add(this.tvTargets);
			this.panelLeft.Dock = System.Windows.Forms.DockStyle.Left;
			this.panelLeft.Location = new System.Drawing.Point(0, 0);
			this.panelLeft.Name = "panelLeft";
			this.panelLeft.Size = new System.Drawing.Size(200, 433);
			this.panelLeft.TabIndex = 0;
			// 
			// tvTargets
			// 
			this.tvTargets.AllowDrop = true;
			this.tvTargets.BackColor = System.Drawing.Color.LemonChiffon;
			this.tvTargets.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tvTargets.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.tvTargets.ImageIndex = 0;
			this.tvTargets.ImageList = this.imglstTargets;
			this.tvTargets.Location = new System.Drawing.Point(0, 0);
			this.tvTargets.Name = "tvTargets";
			this.tvTargets.SelectedImageIndex = 0;
			this.tvTargets.Size = new System.Drawing.Size(200, 433);
			this.tvTargets.TabIndex = 0;
			this.tvTargets.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.tvTargets_BeforeCollapse);
			this.tvTargets.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tvTargets_AfterCollapse);
			this.tvTargets.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tvTargets_AfterExpand);
			this.tvTargets.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.tvTargets_ItemDrag);
			this.tvTargets.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvTargets_AfterSelect);
			this.tvTargets.DragDrop += new System.Windows.Forms.DragEventHandler(this.tvTargets_DragDrop);
			this.tvTargets.DragEnter += new System.Windows.Forms.DragEventHandler(this.tvTargets_DragEnter);
			this.tvTargets.DragOver += new System.Windows.Forms.DragEventHandler(this.tvTargets_DragOver);
			this.tvTargets.DragLeave += new System.EventHandler(this.tvTargets_DragLeave);
			this.tvTargets.DoubleClick += new System.EventHandler(this.tvTargets_DoubleClick);
			this.tvTargets.Enter += new System.EventHandler(this.tvTargets_Enter);
			this.tvTargets.Leave += new System.EventHandler(this.tvTargets_Leave);
			this.tvTargets.MouseMove += new System.Windows.Forms.MouseEventHandler(this.tvTargets_MouseMove);
			this.tvTargets.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tvTargets_MouseUp);
			// 
			// imglstTargets
			// 
			this.imglstTargets.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglstTargets.ImageStream")));
			this.imglstTargets.TransparentColor = System.Drawing.Color.Transparent;
			this.imglstTargets.Images.SetKeyName(0, "");
			this.imglstTargets.Images.SetKeyName(1, "");
			this.imglstTargets.Images.SetKeyName(2, "");
			this.imglstTargets.Images.SetKeyName(3, "");
			this.imglstTargets.Images.SetKeyName(4, "");
			this.imglstTargets.Images.SetKeyName(5, "");
			this.imglstTargets.Images.SetKeyName(6, "");
			this.imglstTargets.Images.SetKeyName(7, "");
			this.imglstTargets.Images.SetKeyName(8, "Group.Bmp");
			this.imglstTargets.Images.SetKeyName(9, "GroupIgnore.Bmp");
			this.imglstTargets.Images.SetKeyName(10, "GroupVital.Bmp");
			this.imglstTargets.Images.SetKeyName(11, "GroupVitalIgnore.Bmp");
			this.imglstTargets.Images.SetKeyName(12, "questmark.bmp");
			// 
			// ctxmnuTrace
			// 
			this.ctxmnuTrace.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuTraceReset,
				this.menuTraceCopy});
			// 
			// menuTraceReset
			// 
			this.menuTraceReset.Index = 0;
			this.menuTraceReset.Text = "Reset";
			this.menuTraceReset.Click += new System.EventHandler(this.menuTraceReset_Click);
			// 
			// menuTraceCopy
			// 
			this.menuTraceCopy.Index = 1;
			this.menuTraceCopy.Text = "Copy";
			this.menuTraceCopy.Click += new System.EventHandler(this.menuTraceCopy_Click);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuFile,
				this.menuOptions,
				this.menuActions,
				this.mnuActFind,
				this.menuHelp});
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuFileNew,
				this.menuFileOpen,
				this.menuFileSaveQuick,
				this.menuFileSave,
				this.menuFileClose,
				this.menuFileExit});
			this.menuFile.Text = "File";
			// 
			// menuFileNew
			// 
			this.menuFileNew.Index = 0;
			this.menuFileNew.Text = "New";
			this.menuFileNew.Click += new System.EventHandler(this.menuFileNew_Click);
			// 
			// menuFileOpen
			// 
			this.menuFileOpen.Index = 1;
			this.menuFileOpen.Text = "Open...";
			this.menuFileOpen.Click += new System.EventHandler(this.menuFileOpen_Click);
			// 
			// menuFileSaveQuick
			// 
			this.menuFileSaveQuick.Index = 2;
			this.menuFileSaveQuick.Text = "Save";
			this.menuFileSaveQuick.Click += new System.EventHandler(this.menuFileSaveQuick_Click);
			// 
			// menuFileSave
			// 
			this.menuFileSave.Index = 3;
			this.menuFileSave.Text = "Save As...";
			this.menuFileSave.Click += new System.EventHandler(this.menuFileSave_Click);
			// 
			// menuFileClose
			// 
			this.menuFileClose.Index = 4;
			this.menuFileClose.Text = "Close";
			this.menuFileClose.Click += new System.EventHandler(this.menuFileClose_Click);
			// 
			// menuFileExit
			// 
			this.menuFileExit.Index = 5;
			this.menuFileExit.Text = "Exit";
			this.menuFileExit.Click += new System.EventHandler(this.menuFileExit_Click);
			// 
			// menuOptions
			// 
			this.menuOptions.Index = 1;
			this.menuOptions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuOptionsProperties,
				this.menuOptionsProxies,
				this.menuOptionsApp,
				this.menuOptionsVerbose,
				this.menuOptionsSounds,
				this.menuOptionAutoLoad,
				this.menuOptionsAutostart,
				this.menuOptionAutoSave,
				this.menuOptionsAutoscan,
				this.menuOptionsAutostartListener,
				this.menuOptionsMonitorRemote,
				this.menuOptionStartMinimized,
				this.menuActionsMinimizeToIcon,
				this.menuOptionAllowDragDrop,
				this.menuOptionsLog,
				this.menuOptBrowser,
				this.menuOptionsResetUI});
			this.menuOptions.Text = "Options";
			// 
			// menuOptionsProperties
			// 
			this.menuOptionsProperties.Index = 0;
			this.menuOptionsProperties.Text = "Collection Properties...";
			this.menuOptionsProperties.Click += new System.EventHandler(this.menuOptionsProperties_Click);
			// 
			// menuOptionsProxies
			// 
			this.menuOptionsProxies.Index = 1;
			this.menuOptionsProxies.Text = "Collection Proxies...";
			this.menuOptionsProxies.Click += new System.EventHandler(this.menuOptionsProxies_Click);
			// 
			// menuOptionsApp
			// 
			this.menuOptionsApp.Index = 2;
			this.menuOptionsApp.Text = "Configure Collection Storage...";
			this.menuOptionsApp.Click += new System.EventHandler(this.menuOptionsApp_Click);
			// 
			// menuOptionsVerbose
			// 
			this.menuOptionsVerbose.Index = 3;
			this.menuOptionsVerbose.Shortcut = System.Windows.Forms.Shortcut.F3;
			this.menuOptionsVerbose.Text = "Verbose";
			this.menuOptionsVerbose.Click += new System.EventHandler(this.menuOptionsVerbose_Click);
			// 
			// menuOptionsSounds
			// 
			this.menuOptionsSounds.Index = 4;
			this.menuOptionsSounds.Shortcut = System.Windows.Forms.Shortcut.F4;
			this.menuOptionsSounds.Text = "Play configured sounds on state change";
			this.menuOptionsSounds.Click += new System.EventHandler(this.menuOptionsSounds_Click);
			// 
			// menuOptionAutoLoad
			// 
			this.menuOptionAutoLoad.Index = 5;
			this.menuOptionAutoLoad.Text = "Automatically load last collection on startup";
			this.menuOptionAutoLoad.Click += new System.EventHandler(this.menuOptionAutoLoad_Click);
			// 
			// menuOptionsAutostart
			// 
			this.menuOptionsAutostart.Index = 6;
			this.menuOptionsAutostart.Text = "Automatically start last collection on startup";
			this.menuOptionsAutostart.Click += new System.EventHandler(this.menuOptionsAutostart_Click);
			// 
			// menuOptionAutoSave
			// 
			this.menuOptionAutoSave.Index = 7;
			this.menuOptionAutoSave.Text = "Automatically save updated collections";
			this.menuOptionAutoSave.Click += new System.EventHandler(this.menuOptionAutoSave_Click);
			// 
			// menuOptionsAutoscan
			// 
			this.menuOptionsAutoscan.Index = 8;
			this.menuOptionsAutoscan.Text = "Rescan and update network parameters on load";
			this.menuOptionsAutoscan.Click += new System.EventHandler(this.menuOptionsAutoscan_Click);
			// 
			// menuOptionsAutostartListener
			// 
			this.menuOptionsAutostartListener.Index = 9;
			this.menuOptionsAutostartListener.Text = "Automatically start Listener on startup";
			this.menuOptionsAutostartListener.Click += new System.EventHandler(this.menuOptionsAutostartListener_Click);
			// 
			// menuOptionsMonitorRemote
			// 
			this.menuOptionsMonitorRemote.Index = 10;
			this.menuOptionsMonitorRemote.Text = "Monitor remote connection requests";
			this.menuOptionsMonitorRemote.Click += new System.EventHandler(this.menuOptionsMonitorRemote_Click);
			// 
			// menuOptionStartMinimized
			// 
			this.menuOptionStartMinimized.Index = 11;
			this.menuOptionStartMinimized.Text = "Start Minimized";
			this.menuOptionStartMinimized.Click += new System.EventHandler(this.menuOptionStartMinimized_Click);
			// 
			// menuActionsMinimizeToIcon
			// 
			this.menuActionsMinimizeToIcon.Index = 12;
			this.menuActionsMinimizeToIcon.Text = "Minimze to tray icon";
			this.menuActionsMinimizeToIcon.Click += new System.EventHandler(this.menuActionsMinimizeToIcon_Click);
			// 
			// menuOptionAllowDragDrop
			// 
			this.menuOptionAllowDragDrop.Index = 13;
			this.menuOptionAllowDragDrop.Shortcut = System.Windows.Forms.Shortcut.CtrlD;
			this.menuOptionAllowDragDrop.Text = "Allow target drag-and-drop operations";
			this.menuOptionAllowDragDrop.Click += new System.EventHandler(this.menuOptionAllowDragDrop_Click);
			// 
			// menuOptionsLog
			// 
			this.menuOptionsLog.Index = 14;
			this.menuOptionsLog.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuOptionsLogStart,
				this.menuOptionsLogAll});
			this.menuOptionsLog.Text = "Log";
			this.menuOptionsLog.Popup += new System.EventHandler(this.menuOptionsLog_Popup);
			// 
			// menuOptionsLogStart
			// 
			this.menuOptionsLogStart.Index = 0;
			this.menuOptionsLogStart.Text = "Start";
			this.menuOptionsLogStart.Click += new System.EventHandler(this.menuOptionsLogStart_Click);
			// 
			// menuOptionsLogAll
			// 
			this.menuOptionsLogAll.Index = 1;
			this.menuOptionsLogAll.Text = "All activity";
			this.menuOptionsLogAll.Click += new System.EventHandler(this.menuOptionsLogAll_Click);
			// 
			// menuOptBrowser
			// 
			this.menuOptBrowser.Index = 15;
			this.menuOptBrowser.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuOptBrowserIE,
				this.menuOptBrowserFirefox});
			this.menuOptBrowser.Text = "Preferred Browser";
			// 
			// menuOptBrowserIE
			// 
			this.menuOptBrowserIE.Index = 0;
			this.menuOptBrowserIE.Text = "Internet Explorer";
			this.menuOptBrowserIE.Click += new System.EventHandler(this.menuOptBrowserIE_Click);
			// 
			// menuOptBrowserFirefox
			// 
			this.menuOptBrowserFirefox.Index = 1;
			this.menuOptBrowserFirefox.Text = "Mozilla Firefox";
			this.menuOptBrowserFirefox.Click += new System.EventHandler(this.menuOptBrowserFirefox_Click);
			// 
			// menuOptionsResetUI
			// 
			this.menuOptionsResetUI.Index = 16;
			this.menuOptionsResetUI.Text = "Reset interface options";
			this.menuOptionsResetUI.Click += new System.EventHandler(this.menuOptionsResetUI_Click);
			// 
			// menuActions
			// 
			this.menuActions.Index = 2;
			this.menuActions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuActionStart,
				this.menuActionStop,
				this.menuActionCycle,
				this.menuActionsWizard,
				this.menuActionsClear,
				this.menuActionReset,
				this.menuActionResetHistory,
				this.menuActionViewLog,
				this.menuActionsUpdate,
				this.menuActionListener,
				this.menuActionsPowerLaw,
				this.menuActionTest});
			this.menuActions.Text = "Actions";
			// 
			// menuActionStart
			// 
			this.menuActionStart.Index = 0;
			this.menuActionStart.Shortcut = System.Windows.Forms.Shortcut.F1;
			this.menuActionStart.Text = "Start";
			this.menuActionStart.Click += new System.EventHandler(this.menuActionStart_Click);
			// 
			// menuActionStop
			// 
			this.menuActionStop.Index = 1;
			this.menuActionStop.Shortcut = System.Windows.Forms.Shortcut.F2;
			this.menuActionStop.Text = "Stop";
			this.menuActionStop.Click += new System.EventHandler(this.menuActionStop_Click);
			// 
			// menuActionCycle
			// 
			this.menuActionCycle.Index = 2;
			this.menuActionCycle.Shortcut = System.Windows.Forms.Shortcut.F12;
			this.menuActionCycle.Text = "Cycle Now";
			this.menuActionCycle.Click += new System.EventHandler(this.menuActionCycle_Click);
			// 
			// menuActionsWizard
			// 
			this.menuActionsWizard.Index = 3;
			this.menuActionsWizard.Text = "Run Wizard...";
			this.menuActionsWizard.Click += new System.EventHandler(this.menuActionsWizard_Click);
			// 
			// menuActionsClear
			// 
			this.menuActionsClear.Index = 4;
			this.menuActionsClear.Text = "Clear text panes";
			this.menuActionsClear.Click += new System.EventHandler(this.menuActionsClear_Click);
			// 
			// menuActionReset
			// 
			this.menuActionReset.Index = 5;
			this.menuActionReset.Text = "Reset statistics";
			this.menuActionReset.Click += new System.EventHandler(this.menuActionReset_Click);
			// 
			// menuActionResetHistory
			// 
			this.menuActionResetHistory.Index = 6;
			this.menuActionResetHistory.Text = "Reset All History";
			this.menuActionResetHistory.Click += new System.EventHandler(this.menuActionResetHistory_Click);
			// 
			// menuActionViewLog
			// 
			this.menuActionViewLog.Index = 7;
			this.menuActionViewLog.Text = "View Log File...";
			this.menuActionViewLog.Click += new System.EventHandler(this.menuActionViewLog_Click);
			// 
			// menuActionsUpdate
			// 
			this.menuActionsUpdate.Index = 8;
			this.menuActionsUpdate.Text = "Rescan and Update Network";
			this.menuActionsUpdate.Click += new System.EventHandler(this.menuActionsUpdate_Click);
			// 
			// menuActionListener
			// 
			this.menuActionListener.Index = 9;
			this.menuActionListener.Text = "Start Listener";
			this.menuActionListener.Click += new System.EventHandler(this.menuActionListener_Click);
			// 
			// menuActionsPowerLaw
			// 
			this.menuActionsPowerLaw.Index = 10;
			this.menuActionsPowerLaw.Text = "Power Law...";
			this.menuActionsPowerLaw.Click += new System.EventHandler(this.menuActionsPowerLaw_Click);
			// 
			// menuActionTest
			// 
			this.menuActionTest.Index = 11;
			this.menuActionTest.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuActionTestWMI,
				this.menuActionTestGraph,
				this.menuActionTestOther,
				this.menuActionTestProxies});
			this.menuActionTest.Text = "Test";
			// 
			// menuActionTestWMI
			// 
			this.menuActionTestWMI.Index = 0;
			this.menuActionTestWMI.Text = "WMI";
			this.menuActionTestWMI.Click += new System.EventHandler(this.menuActionTestWMI_Click);
			// 
			// menuActionTestGraph
			// 
			this.menuActionTestGraph.Index = 1;
			this.menuActionTestGraph.Text = "Graph";
			this.menuActionTestGraph.Click += new System.EventHandler(this.menuActionTestGraph_Click);
			// 
			// menuActionTestOther
			// 
			this.menuActionTestOther.Index = 2;
			this.menuActionTestOther.Text = "Other";
			this.menuActionTestOther.Click += new System.EventHandler(this.menuActionTestOther_Click);
			// 
			// menuActionTestProxies
			// 
			this.menuActionTestProxies.Index = 3;
			this.menuActionTestProxies.Text = "Proxies";
			this.menuActionTestProxies.Click += new System.EventHandler(this.menuActionTestProxies_Click);
			// 
			// mnuActFind
			// 
			this.mnuActFind.Index = 3;
			this.mnuActFind.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.mnuActFindNextFailed,
				this.mnuActFindPrevFailed,
				this.mnuActFindNextVitalFailed,
				this.mnuActFindPrevVitalFailed,
				this.menuFindNextTarget,
				this.menuFindPreviousTarget});
			this.mnuActFind.Text = "Find";
			// 
			// mnuActFindNextFailed
			// 
			this.mnuActFindNextFailed.Index = 0;
			this.mnuActFindNextFailed.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.mnuActFindNextFailed.Text = "Next Failed";
			this.mnuActFindNextFailed.Click += new System.EventHandler(this.mnuActFindNextFailed_Click);
			// 
			// mnuActFindPrevFailed
			// 
			this.mnuActFindPrevFailed.Index = 1;
			this.mnuActFindPrevFailed.Shortcut = System.Windows.Forms.Shortcut.ShiftF5;
			this.mnuActFindPrevFailed.Text = "Previous Failed";
			this.mnuActFindPrevFailed.Click += new System.EventHandler(this.mnuActFindPrevFailed_Click);
			// 
			// mnuActFindNextVitalFailed
			// 
			this.mnuActFindNextVitalFailed.Index = 2;
			this.mnuActFindNextVitalFailed.Shortcut = System.Windows.Forms.Shortcut.F6;
			this.mnuActFindNextVitalFailed.Text = "Next Failed Vital";
			this.mnuActFindNextVitalFailed.Click += new System.EventHandler(this.mnuActFindNextVitalFailed_Click);
			// 
			// mnuActFindPrevVitalFailed
			// 
			this.mnuActFindPrevVitalFailed.Index = 3;
			this.mnuActFindPrevVitalFailed.Shortcut = System.Windows.Forms.Shortcut.ShiftF6;
			this.mnuActFindPrevVitalFailed.Text = "Previous Failed Vital";
			this.mnuActFindPrevVitalFailed.Click += new System.EventHandler(this.mnuActFindPrevVitalFailed_Click);
			// 
			// menuFindNextTarget
			// 
			this.menuFindNextTarget.Index = 4;
			this.menuFindNextTarget.Shortcut = System.Windows.Forms.Shortcut.F7;
			this.menuFindNextTarget.Text = "Next Target";
			this.menuFindNextTarget.Click += new System.EventHandler(this.menuFindNextTarget_Click);
			// 
			// menuFindPreviousTarget
			// 
			this.menuFindPreviousTarget.Index = 5;
			this.menuFindPreviousTarget.Shortcut = System.Windows.Forms.Shortcut.ShiftF7;
			this.menuFindPreviousTarget.Text = "Previous Target";
			this.menuFindPreviousTarget.Click += new System.EventHandler(this.menuFindPreviousTarget_Click);
			// 
			// menuHelp
			// 
			this.menuHelp.Index = 4;
			this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuHelpView,
				this.menuHelpAbout});
			this.menuHelp.Text = "Help";
			// 
			// menuHelpView
			// 
			this.menuHelpView.Index = 0;
			this.menuHelpView.Text = "View Help Pages...";
			this.menuHelpView.Click += new System.EventHandler(this.menuHelpView_Click);
			// 
			// menuHelpAbout
			// 
			this.menuHelpAbout.Index = 1;
			this.menuHelpAbout.Text = "About PingView...";
			this.menuHelpAbout.Click += new System.EventHandler(this.menuHelpAbout_Click);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// ctxmnuTarget
			// 
			this.ctxmnuTarget.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuTargetVital,
				this.menuTargetIgnore,
				this.menuTargetPing,
				this.menuTargetProperties,
				this.menuTargetAdd,
				this.menuTargetExpandAll,
				this.menuTargetDelete,
				this.menuTargetPromote,
				this.menuTargetReset,
				this.menuTargetResetHistory,
				this.menuTargetGraph,
				this.menuTargetBrowse,
				this.menuTargetRemote});
			this.ctxmnuTarget.Popup += new System.EventHandler(this.ctxmnuTarget_Popup);
			// 
			// menuTargetVital
			// 
			this.menuTargetVital.Index = 0;
			this.menuTargetVital.Text = "Vital";
			this.menuTargetVital.Click += new System.EventHandler(this.menuTargetVital_Click);
			// 
			// menuTargetIgnore
			// 
			this.menuTargetIgnore.Index = 1;
			this.menuTargetIgnore.Text = "Ignore";
			this.menuTargetIgnore.Click += new System.EventHandler(this.menuTargetIgnore_Click);
			// 
			// menuTargetPing
			// 
			this.menuTargetPing.Index = 2;
			this.menuTargetPing.Text = "Ping Now...";
			this.menuTargetPing.Click += new System.EventHandler(this.menuTargetPing_Click);
			// 
			// menuTargetProperties
			// 
			this.menuTargetProperties.Index = 3;
			this.menuTargetProperties.Text = "Properties...";
			this.menuTargetProperties.Click += new System.EventHandler(this.menuTargetProperties_Click);
			// 
			// menuTargetAdd
			// 
			this.menuTargetAdd.Index = 4;
			this.menuTargetAdd.Text = "Add Target...";
			this.menuTargetAdd.Click += new System.EventHandler(this.menuTargetAdd_Click);
			// 
			// menuTargetExpandAll
			// 
			this.menuTargetExpandAll.Index = 5;
			this.menuTargetExpandAll.Text = "Expand All";
			this.menuTargetExpandAll.Click += new System.EventHandler(this.menuTargetExpandAll_Click);
			// 
			// menuTargetDelete
			// 
			this.menuTargetDelete.Index = 6;
			this.menuTargetDelete.Text = "Delete";
			this.menuTargetDelete.Click += new System.EventHandler(this.menuTargetDelete_Click);
			// 
			// menuTargetPromote
			// 
			this.menuTargetPromote.Index = 7;
			this.menuTargetPromote.Text = "Promote";
			this.menuTargetPromote.Click += new System.EventHandler(this.menuTargetPromote_Click);
			// 
			// menuTargetReset
			// 
			this.menuTargetReset.Index = 8;
			this.menuTargetReset.Text = "Reset Statistics";
			this.menuTargetReset.Click += new System.EventHandler(this.menuTargetReset_Click);
			// 
			// menuTargetResetHistory
			// 
			this.menuTargetResetHistory.Index = 9;
			this.menuTargetResetHistory.Text = "Reset History";
			this.menuTargetResetHistory.Click += new System.EventHandler(this.menuTargetResetHistory_Click);
			// 
			// menuTargetGraph
			// 
			this.menuTargetGraph.Index = 10;
			this.menuTargetGraph.Text = "Graph...";
			this.menuTargetGraph.Click += new System.EventHandler(this.menuTargetGraph_Click);
			// 
			// menuTargetBrowse
			// 
			this.menuTargetBrowse.Index = 11;
			this.menuTargetBrowse.Text = "Browse...";
			this.menuTargetBrowse.Click += new System.EventHandler(this.menuTargetBrowse_Click);
			// 
			// menuTargetRemote
			// 
			this.menuTargetRemote.Index = 12;
			this.menuTargetRemote.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuTargetRemoteCollectionProperties,
				this.menuTargetRemoteSave});
			this.menuTargetRemote.Text = "Remote Collection";
			// 
			// menuTargetRemoteCollectionProperties
			// 
			this.menuTargetRemoteCollectionProperties.Index = 0;
			this.menuTargetRemoteCollectionProperties.Text = "Properties...";
			this.menuTargetRemoteCollectionProperties.Click += new System.EventHandler(this.menuTargetRemoteCollectionProperties_Click);
			// 
			// menuTargetRemoteSave
			// 
			this.menuTargetRemoteSave.Index = 1;
			this.menuTargetRemoteSave.Text = "Save As...";
			this.menuTargetRemoteSave.Click += new System.EventHandler(this.menuTargetRemoteSave_Click);
			// 
			// ctxmnuTree
			// 
			this.ctxmnuTree.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuTreeAddTarget,
				this.menuTreeProperties,
				this.menuTreeProxies});
			this.ctxmnuTree.Popup += new System.EventHandler(this.ctxmnuTree_Popup);
			// 
			// menuTreeAddTarget
			// 
			this.menuTreeAddTarget.Index = 0;
			this.menuTreeAddTarget.Text = "Add Target...";
			this.menuTreeAddTarget.Click += new System.EventHandler(this.menuTreeAddTarget_Click);
			// 
			// menuTreeProperties
			// 
			this.menuTreeProperties.Index = 1;
			this.menuTreeProperties.Text = "Properties...";
			this.menuTreeProperties.Click += new System.EventHandler(this.menuTreeProperties_Click);
			// 
			// menuTreeProxies
			// 
			this.menuTreeProxies.Index = 2;
			this.menuTreeProxies.Text = "Proxies...";
			this.menuTreeProxies.Click += new System.EventHandler(this.menuTreeProxies_Click);
			// 
			// toolTip1
			// 
			this.toolTip1.AutoPopDelay = 2000;
			this.toolTip1.InitialDelay = 500;
			this.toolTip1.ReshowDelay = 100;
			// 
			// ctxMenuTrayIcon
			// 
			this.ctxMenuTrayIcon.Popup += new System.EventHandler(this.CtxMenuTrayIcon_Popup);
			// 
			// FormPingView
			// 
			this.ClientSize = new System.Drawing.Size(722, 455);
			this.Controls.Add(this.panelMain);
			this.Controls.Add(this.statusBar1);
			this.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "FormPingView";
			this.ShowInTaskbar = false;
			this.Text = "Ping Viewer";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormPingView_Closing);
			this.Load += new System.EventHandler(this.FormPingView_Load);
			((System.ComponentModel.ISupportInitialize)(this.sbpnlStatus)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbpnlAction)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbpnlServer)).EndInit();
			this.panelMain.ResumeLayout(false);
			this.panelRight.ResumeLayout(false);
			this.splitRight.Panel1.ResumeLayout(false);
			this.splitRight.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitRight)).EndInit();
			this.splitRight.ResumeLayout(false);
			this.splitRightLower.Panel1.ResumeLayout(false);
			this.splitRightLower.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitRightLower)).EndInit();
			this.splitRightLower.ResumeLayout(false);
			this.panelLeft.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		#region Graph management

		/// <summary>
		/// Open graph windows, and closed ones waiting to be disposed; NotifyGraphClosing moves a
		/// form from the first list to the second.
		/// </summary>
		List<FormGraph>	lstGraphs		= new List<FormGraph>();
		List<FormGraph>	lstGraphsDispose
										= new List<FormGraph>();

		/// <summary>
		/// Disposes the deferred graph forms; called on every timer tick and at shutdown, so a
		/// graph is never disposed inside its own closing.
		/// </summary>
		public void DisposeGraphs()
		{
			while (lstGraphsDispose.Count > 0)
			{
				FormGraph	frmGraph	= lstGraphsDispose[0];

				frmGraph.Dispose();
				lstGraphsDispose.RemoveAt(0);
			}
		}

		/// <summary>
		/// The loop ends only because each Close leads to NotifyGraphClosing removing that form
		/// from lstGraphs; errors during shutdown are ignored.
		/// </summary>
		private void CloseGraphs()
		{
			try
			{
				while (lstGraphs.Count > 0)
				{
					FormGraph	frmGraph	= lstGraphs[0];

					frmGraph.Close();
				}

				DisposeGraphs();
			}
			catch
			{
			}
		}
		#endregion

		#region TrayIcon management

		/// <summary>
		/// Hides the icon before disposing so it leaves the notification area at once; calling it
		/// again does nothing since the field is nulled.
		/// </summary>
		private void DisposeTrayIcon()
		{
			if (trayIcon != null)
			{
				trayIcon.Visible = false;
				Icon	icon	= trayIcon.Icon;
				trayIcon.Icon = null;
				if (icon != null)
					icon.Dispose();
				trayIcon.Dispose();
			}
			trayIcon = null;
		}

		#endregion

		#region Application start/stop and event handlers

		/// <summary>
		/// Order matters: the timer is stopped so no tick runs mid-teardown, settings are saved
		/// while logging is still on, and the collection is stopped before Closing is set, because
		/// once Closing is set State no longer reports Running and ActionStop would return without
		/// stopping. The unsaved-changes prompt runs before the file is closed and logged.
		/// </summary>
		void ShutdownApplication()
		{
			// File > Exit comes here before Application.Exit raises Closing, which would save the
			// settings again after the log is closed and store logging as off.
			if (Wrapper.Closing)
				return;

			timer1.Enabled = false;

			SetConfiguration();
			DisposeTrayIcon();
			ActionStop();
			Wrapper.Closing = true;

			CloseGraphs();

			if (frmListen != null)
				ActionListener();

			HandleDirtyFile();

			CloseCurrentFile();

			WriteLogFile(ELogType.AppStop, "Application ended.\n");
			CloseLogFile();

			// With Closing set, the Collection setter finds no running thread and only drops the
			// collection.
			Wrapper.Collection = null;
		}


		private void HandleShutdown()
		{
			ShutdownApplication();

			// Application.Exit raises Closing, which calls ShutdownApplication again; the Closing
			// flag makes that second call return at once.
			Application.Exit();
		}

		#endregion

		#region General methods

		public static bool IsDebug
		{
			get
			{
				return(false);
			}
		}

		/// <summary>
		/// Settings strings use empty for "unset" while fields use null; these two helpers convert
		/// between them.
		/// </summary>
		public static string emptyIfNull(string s)
		{
			return(s != null ? s : string.Empty);
		}

		public static string nullIfEmpty(string s)
		{
			return(!string.IsNullOrEmpty(s) ? s : null);
		}

		/// <summary>
		/// Startup run from Load: settings, then the licence prompt (closing the form if declined),
		/// browser menu availability and server icons, the command line, the tray icon, log,
		/// autoload, autostart and listener for the first instance only, window placement, and
		/// finally the wizard offer when nothing was loaded.
		/// </summary>
		private void HandleLoad()
		{
			GetConfiguration();
			if (!HandleEULA())
			{
				Close();
				return;
			}

			// A browser option is enabled only when BrowserHelper finds a command for it.
			menuOptBrowserFirefox.Enabled = BrowserHelper.GetBrowserCommand(BrowserHelper.EBrowser.Firefox) != null;
			menuOptBrowserIE.Enabled = BrowserHelper.GetBrowserCommand(BrowserHelper.EBrowser.IE) != null;

			sCtxmnuBrowseTitle = menuTargetBrowse.Text;

			iconServerUp = new Icon(GetType(), "ServerOn.ico");
			iconServerDown = new Icon(GetType(), "ServerOff.ico");
			iconServerNot = new Icon(GetType(), "ServerNot.ico");

			bool	bLoadCommand	= false;
			if (asCmdLineArgs != null)
			{
				string			sError	= null;
				CmdParser		clArgs	= new CmdParser();

				// Accepts options a, l, ? and h with at most one file argument; a bad line is
				// reported but startup continues.
				if (!clArgs.Parse(asCmdLineArgs, "al?h", 1))
					sError = "invalid command line";
				else if (clArgs.ArgumentCount > 1)
					sError = "invalid command line argument count";
				else if (clArgs.OptionPresent('?') || clArgs.OptionPresent('h'))
				{
					// The usage box closes the form, but the rest of HandleLoad still runs after
					// it.
					string	sUsage	= "PingView [/a /l] [PingViewCollection.xml]\r\n"+
									"Options:\r\n"+
									"\t/a\tautostart network file (if given)\r\n"+
									"\t/l\tautostart trap listener ";

					ShowMessageBox(sUsage, "PingView Usage");
					Close();
				}
				else
				{
					if (clArgs.OptionPresent('L'))
						bAutostartListener = true;

					if (clArgs.ArgumentCount == 1)
					{
						// A file named on the command line replaces the remembered last collection
						// and is loaded even if autoload is off.
						string	sfnCommand	= clArgs.ArgumentString(0);
						if (File.Exists(sfnCommand))
						{
							sfnCollectionLast = sfnCommand;
							bLoadCommand = true;
							if (clArgs.OptionPresent('A'))
								bAutostart = true;
						}
						else
							sError = string.Format("File not found: '{0}'", sfnCommand);
					}
				}

				if (sError != null)
				{
					ShowMessageBox(sError, "Command Line Error");
				}
			}

			InitTrayIcon();

			// Only the first instance reopens the remembered log and collection and starts the
			// listener; a second instance leaves them alone.
			if (bSingleInstance)
			{
				// Logging resumes only if it was on at the last exit and a log file name is
				// remembered.
				bAutolog = bLogging && !string.IsNullOrEmpty(sfnLog);

				if (sfnCollectionLast == null)
					bAutoload = bAutostart = false;

				if (bAutolog)
				{
					OpenLogFile(sfnLog);
					WriteLogFile(ELogType.AppStart, "Application started.\n");
				}

				if (bAutoload || bAutostart || bLoadCommand)
				{
					// Any load attempt counts as the wizard's chance to run, so the wizard prompt
					// is skipped even if loading fails.
					bWizardRunOnce = true;
					if (LoadPingCollection(sfnCollectionLast))
					{
						if (bAutostart)
						{
							bAutoload = true;
							ActionStart();
						}
					}
					else
						bAutoload = bAutostart = false;
				}

				if (bAutostartListener)
					ActionListener();
			}

			// Negative coordinates, such as a position saved while parked off-screen, fall back to
			// (100, 200).
			ptFormLoad = Location;
			if (ptFormLoad.X < 0 || ptFormLoad.Y < 0)
				ptFormLoad = ptOnScreen;

			// Starting minimized in tray mode parks the window at (-32000, -32000) instead of
			// minimizing it; HandleShow moves it back to ptFormLoad.
			if (bStartMinimized)
			{
				if (bMinimizeToIcon)
					this.Location = ptOffScreen;
				else
					this.WindowState = FormWindowState.Minimized;
			}
			else
				this.Location = ptFormLoad;

			SetTreeBackgroundColor();
			SetTitle();
			HandleActivation();

			// The wizard is offered at most once, since bWizardRunOnce is saved with the settings.
			if (Wrapper.Collection == null && (!bWizardRunOnce))
			{
				Show();
				bWizardRunOnce = true;

				if (YesNoQuestion("The PingView Collection Wizard has not been run. Would you like to run it now?", "PingView Wizard"))
				{
					ActionWizard();
				}
			}
		}

		/// <summary>
		/// Only the X coordinate is compared with the parked off-screen position before restoring
		/// the load position.
		/// </summary>
		protected void HandleShow()
		{
			trayIcon.Visible = bMinimizeToIcon;
			if (this.Location.X == ptOffScreen.X)
				this.Location = ptFormLoad;
			this.BringToFront();
			Show();
		}

		/// <summary>
		/// Created once; the three status icons come from embedded resources, the current status is
		/// applied before the menu is attached, and visibility follows the minimize-to-tray
		/// setting.
		/// </summary>
		public void InitTrayIcon()
		{
			if (trayIcon != null)
				return;

			// Create an instance of the notify icon.
			trayIcon = new System.Windows.Forms.NotifyIcon();
			trayIcon.Visible = false;

			trayIcon.Text = "Ping Viewer";

			iconUp = new Icon(GetType(), "PingTray.ico");
			iconDown = new Icon(GetType(), "PingTrayDown.ico");
			iconCaution = new Icon(GetType(), "PingTrayCaution.ico");
			
			HandleTrayIcon();

			menuCtxTrayIconShow = new MenuItem("Show PingView", new EventHandler(TrayIcon_Show_Click));
			menuCtxTrayIconHide = new MenuItem("Hide PingView", new EventHandler(TrayIcon_Hide_Click));
			menuCtxTrayIconExit = new MenuItem("Exit PingView", new EventHandler(TrayIcon_Exit_Click));

			ctxMenuTrayIcon = new ContextMenu();
			ctxMenuTrayIcon.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] 
				{
					menuCtxTrayIconShow,
					menuCtxTrayIconHide,
					menuCtxTrayIconExit
				}
			);

			trayIcon.DoubleClick += new EventHandler(this.TrayIcon_Show_Click);

			trayIcon.ContextMenu = ctxMenuTrayIcon;
			ctxMenuTrayIcon.Popup += new EventHandler(this.CtxMenuTrayIcon_Popup);

			trayIcon.Visible = bMinimizeToIcon;
		}

		/// <summary>
		/// Chooses tray icon, tooltip text and balloon from the collection status, but only while
		/// running after at least one cycle; otherwise both flags stay true, giving the up icon and
		/// the plain title.
		/// </summary>
		public void HandleTrayIcon()
		{
			if (trayIcon == null)
				return;


			bool	bIconState = true;
			bool	bResultLastCycle = true;

			string	sStatusMsg = null;

			if (Collection != null && Running && Collection.Cycle > 0)
			{
				Trace.WriteLine("HandleTrayIcon: status is " + Collection.Status.ToString());

				bool	bBalloon	= false;
				switch (Collection.Status)
				{
					case PingCollection.EStatus.Down:
						sStatusMsg = Collection.DownMessage;
						bIconState = false;
						break;

					case PingCollection.EStatus.Failed:
						sStatusMsg = Collection.FailedMessage;
						bIconState = false;
						bBalloon = true;
						break;

					case PingCollection.EStatus.Restored:
						sStatusMsg = Collection.RestoredMessage;
						bBalloon = true;
						break;

					case PingCollection.EStatus.Up:
						sStatusMsg = Collection.OperationalMessage;
						break;

					case PingCollection.EStatus.None:
						break;
				}

				// Balloons appear only for the Failed and Restored states and only with a
				// non-empty message; Down and Up just change icon and tooltip text.
				if (bBalloon && sStatusMsg != null && sStatusMsg.Length != 0)
				{
					trayIcon.BalloonTipIcon = bIconState?ToolTipIcon.Info:ToolTipIcon.Warning;
					trayIcon.BalloonTipTitle = "PingView";
					trayIcon.BalloonTipText = sStatusMsg;
					trayIcon.ShowBalloonTip(5);
				}

                bResultLastCycle = Collection.ResultLastCycle;
			}

			// When the last cycle result agrees with the status the icon shows that state: up
			// status with a successful last cycle gives the up icon, failed with failed gives the
			// down icon. A mismatch, such as Restored after a failed last cycle, gives the caution
			// icon.
			trayIcon.Icon = (bResultLastCycle == bIconState ? (bIconState ? iconUp : iconDown) : iconCaution);
			trayIcon.Text = (sStatusMsg == null ? "Ping Viewer" : "Ping Viewer: " + sStatusMsg);
        }

		/// <summary>
		/// Builds "caption: file[ *][ (Running)|(Sleeping)]", for example "Ping Viewer: lan.xml *
		/// (Sleeping)"; a wrapper with no file name shows "(New Collection)".
		/// </summary>
		protected void SetTitle()
		{
			string	sFileName	= Wrapper.FileName != null ? Path.GetFileName(Wrapper.FileName) : "(New Collection)";
			string	sRun		= Running ? (Collection.State == PingCollection.EState.Sleeping ? " (Sleeping)" : " (Running)") : "";

			Text = string.Format("{0}: {1}{2}{3}", sFormCaption, sFileName, (Dirty ? " *" : ""), sRun);
			bDirtyTitle = Dirty;
		}

		/// <summary>
		/// Null when nothing is selected or the node carries no PingTarget.
		/// </summary>
		PingTarget SelectedTarget()
		{
			if (tvTargets.SelectedNode == null)
				return null;

			return tvTargets.SelectedNode.Tag as PingTarget;
		}

		/// <summary>
		/// Null unless a collection is loaded and the node carries a PingTarget.
		/// </summary>
		PingTarget GetSafeTarget(TreeNode tnd)
		{
			if (Collection == null)
				return null;
			if (tnd == null)
				return null;

			PingTarget	pt	= tnd.Tag as PingTarget;
			if (pt == null)
				return null;

			return (pt);
		}

		/// <summary>
		/// With bAllowRemote false, a remote target is treated as no selection.
		/// </summary>
		PingTarget GetSafeSelectedTarget(bool bAllowRemote)
		{
			PingTarget	pt	= GetSafeTarget(tvTargets.SelectedNode);
			if (pt != null)
			{
				if (!bAllowRemote && pt.IsRemote)
					pt = null;
			}
			return pt;
		}

		/// <summary>
		/// Process.Start with a URL opens it with the system's default handler.
		/// </summary>
		void LaunchIEProcess(string sUrl)
		{
			Process.Start(sUrl);
		}

		private static string ExecutingAssemblyPath
		{
			get
			{
				return(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			}
		}

		private static string ExecutableDirectory
		{
			get
			{
				return(Path.GetDirectoryName(Application.ExecutablePath));
			}
		}

		/// <summary>
		/// Sounds resolve against this assembly's folder and Help against the executable's; the two
		/// coincide when this assembly is the running executable.
		/// </summary>
		public static string RootDirectory
		{
			get
			{
				return(ExecutingAssemblyPath);
			}
		}

		private static string HelpDirectory
		{
			get
			{
				return(Path.Combine(ExecutableDirectory, "Help"));
			}
		}

		public static string SoundsDirectory
		{
			get
			{
				return(Path.GetFullPath(Path.Combine(FormPingView.RootDirectory, "Sounds")));
			}
		}

		/// <summary>
		/// In the Closing state both text panels are left as they are; while running, the action
		/// panel keeps the last cycle text from CycleNotify. The server icon shows not configured,
		/// configured but stopped, or running.
		/// </summary>
		private void SetStatusBar()
		{
			switch (State)
			{
				case EState.Idle:
					sbpnlStatus.Text = "Ready";
					sbpnlAction.Text = "";
					break;

				case EState.Running:
					if (Collection.State == PingCollection.EState.Sleeping)
						sbpnlStatus.Text = string.Format("Sleeping ({0} secs)", Collection.CycleSeconds);
					else 
						sbpnlStatus.Text = "Running";
					break;

				case EState.Void:
					sbpnlStatus.Text = "<no collection>";
					sbpnlAction.Text = "";
					break;
			}

			Icon	iconStat	= iconServerNot;
			if (ServerEnabled)
			{
				if (Server != null && Server.Started())
					iconStat = iconServerUp;
				else
					iconStat = iconServerDown;
			}
			sbpnlServer.Icon = iconStat;
		}

		/// <summary>
		/// Black signals that no collection is loaded; the colour is assigned only when it changes.
		/// </summary>
		private void SetTreeBackgroundColor()
		{
			Color	clr	= this.Wrapper.Collection != null ? clrTree : Color.Black;
			if (tvTargets.BackColor != clr)
				tvTargets.BackColor = clr;
		}

		void SetFiddling(bool bStart)
		{
			if (bStart)
				cFiddle++;
			else
				cFiddle--;
		}

		bool Fiddling
		{
			get
			{
				return(cFiddle > 0);
			}
		}

		/// <summary>
		/// Setting it also refreshes the title so the "*" marker follows.
		/// </summary>
		bool Dirty
		{
			get
			{
				return(Wrapper.Dirty);
			}
			set
			{
				Wrapper.Dirty = value;
				SetTitle();
			}
		}

		void ShowMessageBox(string sMsg, string sCaption)
		{
			MessageBox.Show(this, sMsg, sCaption);
		}

		public static bool YesNoQuestion(Control ctrl, string sQuestion, string sCaption)
		{
			return(MessageBox.Show(ctrl, sQuestion, sCaption, MessageBoxButtons.YesNo) == DialogResult.Yes);
		}

		public bool YesNoQuestion(string sQuestion, string sCaption)
		{
			return(YesNoQuestion(this, sQuestion, sCaption));
		}

		public DialogResult YesNoCancelQuestion(string sQuestion, string sCaption)
		{
			return(MessageBox.Show(this, sQuestion, sCaption, MessageBoxButtons.YesNoCancel));
		}

		#endregion

		#region Tree and target methods

		/// <summary>
		/// Remote targets use paler shades of green and red so they stand apart from local ones.
		/// </summary>
		static Color NodeColor(ENodeColor enclr)
		{
			Color	clrRslt	= Color.Purple;

			switch (enclr)
			{
				case ENodeColor.Normal:
					clrRslt = Color.Black;
					break;

				case ENodeColor.Inactive:
					clrRslt = Color.Gray;
					break;

				case ENodeColor.Success:
					clrRslt = Color.Green;
					break;

				case ENodeColor.RemoteSuccess:
					clrRslt = Color.DarkSeaGreen;
					break;

				case ENodeColor.Failure:
					clrRslt = Color.Red;
					break;

				case ENodeColor.RemoteFailure:
					clrRslt = Color.IndianRed;
					break;
			}

			return(clrRslt);
		}

		/// <summary>
		/// Until the collection finishes its first cycle every node is black. After that a node is
		/// grey when ignored, or when its target was not tried in the last completed cycle, and
		/// otherwise green or red by result. A group counts as successful when expanded, so its
		/// children carry the colour, or when it and its whole subtree succeeded.
		/// </summary>
		private Color TargetNodeColor(TreeNode tndNode)
		{
			Color				clrRslt	= NodeColor(ENodeColor.Normal);
			PingTarget			pt		= tndNode.Tag as PingTarget;

			if (pt != null)
			{
                PingCollection pc = pt.Collection;
				if (pc == null || pc.LastCycleCompleted > 0)		// before first cycle completed we display no success info
				{
					if (pt.IsIgnored || pc == null || pt.LastCycleAttempted < pc.LastCycleCompleted)
						clrRslt = NodeColor(ENodeColor.Inactive);
					else
					{
						ENodeColor	enclrSuccess	= pt.IsRemote ? ENodeColor.RemoteSuccess : ENodeColor.Success;
						ENodeColor	enclrFailure	= pt.IsRemote ? ENodeColor.RemoteFailure : ENodeColor.Failure;

						bool		bSuccess	
													= pt.Success;
						if (pt.Type == PingTarget.EType.Group)
							bSuccess = tndNode.IsExpanded || (pt.IsSuccessful && pt.SubtreeSuccessful());

						clrRslt = NodeColor(bSuccess ? enclrSuccess : enclrFailure);
					}
				}
			}

			return(clrRslt);
		}

		/// <summary>
		/// Refreshes one node's text, icon and colour from its target; a node without a target
		/// throws.
		/// </summary>
		private void UpdateTargetBase(TreeNode tnd)
		{
			if (tnd == null)
				throw new ApplicationException("invalid target passed to UpdateTarget");

			PingTarget	pt	= tnd.Tag as PingTarget;
			if (pt == null)
				throw new ApplicationException("invalid target passed to UpdateTarget");

			tnd.Text = pt.ToString();
			int	iImage	= TargetImageIndex(pt);
			tnd.ImageIndex = iImage;
			tnd.SelectedImageIndex = iImage;
			tnd.ForeColor = TargetNodeColor(tnd);
		}

		/// <summary>
		/// BeginUpdate and EndUpdate bracket the changes so the tree repaints once.
		/// </summary>
		private void UpdateTarget(TreeNode tnd, bool bDescend)
		{
			tvTargets.BeginUpdate();

			UpdateTargetBase(tnd);

			if (bDescend)
				UpdateTargetsBase(tnd.Nodes);

			tvTargets.Refresh();
			tvTargets.EndUpdate();
		}

		private void UpdateTargetsBase(TreeNodeCollection tndColl)
		{
			foreach (TreeNode tnd in tndColl)
			{
				UpdateTargetBase(tnd);
				UpdateTargetsBase(tnd.Nodes);
			}
		}

		private void UpdateTargets(TreeNodeCollection tndColl)
		{
			tvTargets.BeginUpdate();

			UpdateTargetsBase(tndColl);

			tvTargets.Refresh();
			tvTargets.EndUpdate();
		}

		private void UpdateTree()
		{
			UpdateTargets(tvTargets.Nodes);
		}

		/// <summary>
		/// Deleting removes the target from the model and rebuilds the whole tree rather than
		/// removing the node.
		/// </summary>
		private void HandleDeleteTarget()
		{
			TreeNode tnd = tvTargets.SelectedNode;
			if (tnd == null)
				return;

			PingTarget	pt	= tnd.Tag as PingTarget;

			pt.Delete();
			Dirty = true;
			ReloadTree();
		}

		private void HandleExpandTarget()
		{
			TreeNode	tndMe	= tvTargets.SelectedNode;
			if (tndMe != null)
				tndMe.ExpandAll();
		}

		/// <summary>
		/// A null parent means the collection root. Only Add is called on the new parent here, and
		/// the tree is then rebuilt from the model.
		/// </summary>
		private void ReparentTarget(PingTarget pt, object oParent)
		{
			if (oParent==null)
                oParent=Collection;
			if (oParent == null)
				throw new ApplicationException("misuse of unparented target");
			else if (oParent is PingCollection)
            {
                PingCollection png = (PingCollection)oParent;
                png.Add(pt);
            }
			else
			{
				PingTarget	ptParent	= oParent as PingTarget;
				ptParent.Add(pt);
			}

			ReloadTree();
			Dirty = true;
		}

		/// <summary>
		/// Only while idle; the model is reset, the tree rebuilt keeping the selection, and target
		/// and trace panes cleared.
		/// </summary>
		private void HandleReset(bool bStatistics, bool bHistory)
		{
			if (State != EState.Idle)
				return;

			Collection.Reset(bStatistics, bHistory);
			ReconstructTree();
			ClearText(Clear.Target | Clear.Trace);
			HandleTargetSelection();
		}

		/// <summary>
		/// Ignoring changes colours and icons of the whole subtree, hence a rebuild; Vital below
		/// only needs a repaint.
		/// </summary>
		private void HandleIgnore()
		{
			PingTarget	pt	= SelectedTarget();
			if (pt != null)
			{
				pt.Ignore = !pt.Ignore;
				ReconstructTree();
				Dirty = true;
			}
		}


		private void HandleVital()
		{
			PingTarget	pt	= SelectedTarget();
			if (pt != null)
			{
				pt.Vital = !pt.Vital;
				UpdateTree();
				Dirty = true;
			}
		}

		/// <summary>
		/// Refreshes the target pane so the zeroed figures show.
		/// </summary>
		private void HandleResetStatistics()
		{
			PingTarget	pt	= SelectedTarget();
			if (pt != null)
			{
				pt.ResetStatistics();
				HandleTargetSelection();
			}
		}

		private void HandleResetHistory()
		{
			PingTarget	pt	= SelectedTarget();
			if (pt != null)
			{
				pt.ResetHistory();
				HandleTargetSelection();
			}
		}

		private void HandleBrowseTarget()
		{
			PingTarget	pt	= SelectedTarget();
			if (pt == null)
				return;

			BrowserHelper.BrowseUrl(browserPreferred, pt.WebURL());
		}

		/// <summary>
		/// Saves the remote collection copy held by the selected local target to an XML file; only
		/// when not running.
		/// </summary>
		public void HandleSaveRemoteCollection()
		{
			PingTarget	pt	= GetSafeSelectedTarget(false);
			if (pt == null)
				return;

			if (Running)
				return;

			if (!pt.HasRemoteCollection)
				return;

			string	sError	= null;
			try
			{
				saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				saveFileDialog1.Filter = "Ping Collection (*.xml)|*.xml";
				saveFileDialog1.Title = "Save Remote Ping Collection";
				
				if (DialogResult.OK == saveFileDialog1.ShowDialog())
					pt.RemoteCollection.Save(saveFileDialog1.FileName);
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Save Remote Collection Error");
			}

			HandleActivation();
		}

		/// <summary>
		/// The numeric value of each member is written into every log line, so the member order
		/// fixes the numbers found in log files.
		/// </summary>
		public enum ELogType
		{
			Unknown,
			LogStart,
			LogStop,
			AppStart,
			AppStop,
			FileOpen,
			FileClose,
			StatusUp,
			StatusDown,
			StatusFailed,
			StatusRestored,
			TargetFailure,
			TargetSuccess
		};

		/// <summary>
		/// Statuses with no case here, including None, become Unknown.
		/// </summary>
		public ELogType ConvertStatus(PingCollection.EStatus est)
		{
			ELogType	eltRslt	= ELogType.Unknown;

			switch (est)
			{
				case PingCollection.EStatus.Down:
					eltRslt = ELogType.StatusDown;
					break;

				case PingCollection.EStatus.Failed:
					eltRslt = ELogType.StatusFailed;
					break;

				case PingCollection.EStatus.Up:
					eltRslt = ELogType.StatusUp;
					break;

				case PingCollection.EStatus.Restored:
					eltRslt = ELogType.StatusRestored;
					break;
			}

			return(eltRslt);
		}

		/// <summary>
		/// Moves a closing graph from the open list to the dispose list; disposal waits for
		/// DisposeGraphs.
		/// </summary>
		public void NotifyGraphClosing(FormGraph frmGraph)
		{
			lstGraphs.Remove(frmGraph);
			lstGraphsDispose.Add(frmGraph);
		}

		/// <summary>
		/// Opens a non-modal graph for the selected local target and tracks it so shutdown can
		/// close it.
		/// </summary>
		private void HandleGraphTarget()
		{
			PingTarget	pt	= GetSafeSelectedTarget(false);
			if (pt == null)
				return;

			string		sError	= null;
			try
			{
				FormGraph	frmGraph	= new FormGraph(this);
				frmGraph.AddTarget(pt);
				frmGraph.Text = string.Format("Responses from '{0}'", pt.Name);
				lstGraphs.Add(frmGraph);
				frmGraph.Show();
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				MessageBox.Show(this, sError, "Graph Test Error");
			}
		}

		/// <summary>
		/// Pings once on the UI thread, which stays busy until the ping returns; DoEvents first
		/// lets pending painting finish. The result box reads, for example, "Ping Succeeded: 12ms".
		/// </summary>
		private void HandlePingTarget()
		{
			PingTarget	pt	= GetSafeSelectedTarget(false);
			if (pt == null)
				return;

			Application.DoEvents();
			Cursor.Current = Cursors.WaitCursor;

			bool	bSuccess		= false;
			string	sResultMessage	= "";
			try
			{
				PingResult	pngrslt	= Collection.PerformPing(pt);
				bSuccess = pngrslt.Success;
				if (bSuccess)
					sResultMessage = string.Format("{0}ms", pngrslt.MSRoundTrip);
				else
					sResultMessage = string.Format("{0} ({1})", pngrslt.StatusMessage(), pngrslt.Error);
			}
			catch (Exception exc)
			{
				sResultMessage = "Exception: " + exc.Message;
			}

			sResultMessage = string.Format("{0}: {1}", (bSuccess ? "Ping Succeeded" : "Ping Failed"), sResultMessage);
			string		sTitle			= string.Format("Ping Result for '{0}'", pt.Name);

			ShowMessageBox(sResultMessage, sTitle);
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Builds nodes depth-first and links node and target both ways through Tag. A target with
		/// a fetched remote collection shows that collection's branches as its children instead of
		/// its own.
		/// </summary>
		private void LoadBranch(TreeNode tndParent, ArrayList alBranches)
		{
			foreach (PingTarget pt in alBranches)
			{
				TreeNode	tndMe	= new TreeNode(pt.ToString());
                
				tndMe.Tag = pt;
				pt.Tag = tndMe;

				if (tndParent == null)
					tvTargets.Nodes.Add(tndMe);
				else
					tndParent.Nodes.Add(tndMe);

				if (pt.HasRemoteCollection)
					LoadBranch(tndMe, pt.RemoteCollection.Branches);
				else
					LoadBranch(tndMe, pt.Branches);
			}

		}

		/// <summary>
		/// Applies each target's saved Expanded flag; the expand and collapse handlers find the
		/// flag already matching and skip their updates. Every node must carry a PingTarget.
		/// </summary>
		private void OpenTree(TreeNodeCollection collTnd)
		{
			foreach (TreeNode node in collTnd)
			{
				PingTarget pt = (PingTarget)node.Tag;
				if (pt.Expanded)
				{
					if (node.IsExpanded == false)
						node.Expand();
				}
				else
				{
					if (node.IsExpanded)
						node.Collapse();
				}
				OpenTree(node.Nodes);
			}
		}

		private void ReloadTree()
		{
			ReloadTree(true);
		}

		/// <summary>
		/// Rebuilds every node from the collection. A selected local target is remembered by
		/// reference and reselected afterwards; a remote selection is dropped. bClearPanes false
		/// keeps the info and target panes.
		/// </summary>
		private void ReloadTree(bool bClearPanes)
		{
			SetFiddling(true);

			PingTarget	ptSelected	= null;
			TreeNode	tnd			= tvTargets.SelectedNode;
			if (tnd != null)
			{
				ptSelected = tnd.Tag as PingTarget;
				if (ptSelected.IsRemote)
					ptSelected = null;
			}

			tvTargets.BeginUpdate();
			// Under Mono, clearing moves the selection node by node, selecting targets that may
			// just have been deleted; with no selection it does not.
			tvTargets.SelectedNode = null;
			tvTargets.Nodes.Clear();

			PingCollection	pngColl	= Collection;
			if (pngColl != null)
			{
				tvTargets.Tag = pngColl;
				LoadBranch(null, pngColl.Branches);
				OpenTree(tvTargets.Nodes);
				UpdateTree();
			}

			if (bClearPanes)
				ClearText(Clear.Info | Clear.Target);

			if (ptSelected != null)
			{
				tnd = FindTargetNode(tvTargets.Nodes, ptSelected);
				if (tnd != null)
					tvTargets.SelectedNode = tnd;
			}

			tvTargets.EndUpdate();
			SetFiddling(false);
			SetTitle();
		}

		private void ReconstructTree()
		{
			ReloadTree(false);
		}

		/// <summary>
		/// OK marks the collection changed and runs PruneOrphanedProxiedTargets; the tree is
		/// rebuilt when that returns more than zero.
		/// </summary>
		private void HandleProxies()
		{
			if (Collection == null)
				return;

			using (FormProxies frmProxies = new FormProxies(Collection, Running))
			{
				if (frmProxies.ShowDialog(this) == DialogResult.OK)
				{
					Dirty = true;
					if (Collection.PruneOrphanedProxiedTargets() > 0)
						ReloadTree();
				}
			}
		}

		/// <summary>
		/// Moves a target up one level: under its grandparent, or to the root when its parent is
		/// top-level. Example: in A/B/C, promoting C puts it under A, and promoting B makes it
		/// top-level; top-level targets are left alone.
		/// </summary>
		private void HandleTargetPromote(TreeNode tnd)
		{
			PingTarget	pt			= (PingTarget)tnd.Tag;
			PingTarget	ptParent	= pt.Parent;
			if (ptParent == null)
				return;

			ReparentTarget(pt, ptParent.Parent);
		}

		/// <summary>
		/// tndTarget is the node under the drop point, the new parent, or null when dropped on
		/// empty space, meaning the collection root. tndDragged is the dragged node. Both must be
		/// local targets.
		/// </summary>
		private void HandleTargetDragDrop(TreeNode tndTarget, TreeNode tndDragged)
		{
			PingTarget	ptTarget	= GetSafeTarget(tndTarget);
			PingTarget	ptDragged	= GetSafeTarget(tndDragged);

			bool		bLocal		= (ptTarget == null || !ptTarget.IsRemote) && ptDragged != null && !ptDragged.IsRemote;
			if (!bLocal)
			{
				MessageBox.Show(this, "Remote targets cannot be used in a drag-and-drop operation.", "Node/Target Drag-and-Drop");
				return;
			}

			// Refuses a drop that would place a target beneath itself, as the message states.
			if (ptTarget != null && ptDragged != null && ptTarget.IsAncestor(ptDragged))
			{
				MessageBox.Show(this, "Drop target is descendent of dragged target.", "Node/Target Drag-and-Drop");
				return;
			}

			// A drop on empty space reparents the target to the root collection.
			object		oParent		= tndTarget == null ? Collection : tndTarget.Tag;
			ReparentTarget(ptDragged, oParent);
			tndDragged.EnsureVisible();
		}

		/// <summary>
		/// The new target is edited before it is attached, and Cancel discards it. ReloadTree runs
		/// either way and replaces the temporary node with one built from the model.
		/// </summary>
		private void HandleAddTarget(TreeNode tndParent)
		{
			if (Running)
				return;

			TreeNode	tndNew	= new TreeNode();
			PingTarget	ptNew	= Collection.MakeTarget();
			tndNew.Tag = ptNew;
			ptNew.Tag = tndNew;

			if (HandleTargetEdit(tndNew))
			{
				if (tndParent == null)
				{
					tvTargets.Nodes.Add(tndNew);
					Collection.Add(ptNew);
				}
				else
				{
					tndParent.Nodes.Add(tndNew);
					PingTarget	ptParent	= tndParent.Tag as PingTarget;
					ptParent.Add(ptNew);
				}
				Dirty = true;
			}

			ReloadTree();
		}

		private void SetTargetToolTip(string s)
		{
			toolTip1.SetToolTip(tvTargets, s);
		}

		private void ResetTargetToolTip()
		{
			SetTargetToolTip(null);
		}

		/// <summary>
		/// Clearing both positions stops HandleTargetsMouseMove until the mouse moves again.
		/// </summary>
		private void ResetTargetsMouseMove()
		{
			ptTargetMouseDisplayed = ptTargetMouse = ptVoid;
			dtTargetMouseMovedLast = PingTarget.DateTimeVoid;
		}

		/// <summary>
		/// The tip shows the resolved DNS address, else the configured IP, else the name, followed
		/// by the last successful contact.
		/// </summary>
		private void HandleTargetToolTip(TreeNode tnd)
		{
			string	sTip	= null;

			if (tnd != null)
			{
				PingTarget	pt	= tnd.Tag as PingTarget;
				if (pt != null)
				{
					IPAddress	ipa		= PingTarget.IsVoidAddress(pt.IPAddressDNS) ? pt.IPAddress : pt.IPAddressDNS;
					string		sAddr	= PingTarget.IsVoidAddress(ipa) ? pt.Name : ipa.ToString();
					sTip = string.Format("{0} [last contact: {1}]", sAddr, pt.DisplayTimeLastSuccessfulPing());
				}
			}

			SetTargetToolTip(sTip);
		}

		private void HandleTargetToolTip()
		{
			HandleTargetToolTip(tvTargets.SelectedNode);
		}

		private void HandleTargetsMouseMove(Point ptMouse)
		{
			HandleTargetToolTip(FindMouseDownTarget(ptMouse));
		}

		/// <summary>
		/// Timer-driven: a tooltip appears once the mouse has rested at a new point for at least
		/// 500 ms, and is not shown again for the same point.
		/// </summary>
		private void HandleTargetsMouseMove()
		{
			if (ptTargetMouse != ptVoid && ptTargetMouse != ptTargetMouseDisplayed && dtTargetMouseMovedLast != PingTarget.DateTimeVoid)
			{
				TimeSpan	tsMoved	= DateTime.Now - dtTargetMouseMovedLast;
				if (tsMoved >= tsTargetsToolTip)
				{
					HandleTargetsMouseMove(ptTargetMouse);
					ptTargetMouseDisplayed = ptTargetMouse;
				}
			}
		}

		/// <summary>
		/// Bit flags combined with |; None clears nothing, and AddToTrace passes its flag set
		/// straight to ClearText.
		/// </summary>
		[Flags]
		private enum Clear
		{
			None				= 0,
			Info				= 0x02,
			Target				= 0x04,
			Trace				= 0x08,
			All					= Info | Target | Trace
		};

		private void ClearText(Clear eclr)
		{
			SetFiddling(true);

			if ((eclr & Clear.Trace) > 0)
				rtbxTrace.Text = null;

			if ((eclr & Clear.Info) > 0)
				SetInfoText(null);

			if ((eclr & Clear.Target) > 0)
				rtbxTarget.Text = null;

			SetFiddling(false);
		}

		/// <summary>
		/// Pink background for Down or Failed, pale turquoise for every other status including
		/// None; a null text only clears the pane.
		/// </summary>
		void SetInfoText(string sRtf)
		{
			Color	clrInfo	= clrFlagTransition;
			switch (Wrapper.Status)
			{
				case PingCollection.EStatus.Down:
				case PingCollection.EStatus.Failed:
					clrInfo = clrFlagDown;
					break;

				default:
					clrInfo = clrFlagUp;
					break;
			}

			rtbxInfo.BackColor = clrInfo;
			rtbxInfo.Clear();
			if (sRtf != null)
				rtbxInfo.Rtf = sRtf;
		}

		/// <summary>
		/// Caps display at 25 characters plus "...": a 30-character address shows as its first 25
		/// characters followed by "...". Null shows "?? not set ??".
		/// </summary>
		string DisplayAddress(string sAdd)
		{
			if (sAdd == null)
				sAdd = "?? not set ??";

			if (sAdd.Length > 25)
				sAdd = string.Format("{0}...", sAdd.Substring(0, 25));

			return (sAdd);
		}

		string DisplayAddress(PingTarget pt)
		{
			return(DisplayAddress(pt.Address));
		}


		#region Target method support

		/// <summary>
		/// Base by type: TCP and PingViewServer start at TcpActive (4), groups at Group (8), ICMP
		/// and any other type at 0; then 1 is added if ignored and 2 if vital, where a group's
		/// vitality comes from IsVital. Example: an ignored vital TCP target gives 4 + 1 + 2 = 7,
		/// TcpVitalIgnored.
		/// </summary>
		int TargetImageIndex(PingTarget pt)
		{
			bool bIgnore = pt.IsIgnored;
			bool bVital = pt.Vital;
            int iRet = 0;

			switch (pt.Type)
			{
				case PingTarget.EType.TCP:
				case PingTarget.EType.PingViewServer:
					iRet += (int)EImages.TcpActive;
					break;

				case PingTarget.EType.Group:
					iRet += (int)EImages.Group;
					bVital = pt.IsVital();
					break;

				case PingTarget.EType.ICMPPing:
					break;
			}

			iRet += (Convert.ToInt32(bIgnore) + 2 * Convert.ToInt32(bVital));

            return (iRet);
		}

		#endregion

		#endregion

		/// <summary>
		/// Parked position used to hide the window when starting minimized to tray, and fallback
		/// position when the saved location is negative.
		/// </summary>
		readonly Point ptOffScreen = new Point(-32000, -32000);
		readonly Point ptOnScreen = new Point(100, 200);

		#region Tree methods (aka: 'the collection of targets')

		/// <summary>
		/// Depth-first search by reference; null when no node carries the target.
		/// </summary>
		TreeNode FindTargetNode(TreeNodeCollection nodes, PingTarget pt)
		{
			foreach (TreeNode tnd in nodes)
			{
				PingTarget	ptTreeNode	= tnd.Tag as PingTarget;
				if (pt == ptTreeNode)
					return(tnd);
				
				TreeNode	tndChild	= FindTargetNode(tnd.Nodes, pt);
				if (tndChild != null)
					return(tndChild);
			}
			return(null);
		}

		/// <summary>
		/// Matches on the vertical band only, so a point anywhere across a node's row counts; nodes
		/// are searched in tree order.
		/// </summary>
		TreeNode FindMouseDownNode(TreeNodeCollection nodes, Point ptMouse)
		{
			foreach (TreeNode tnd in nodes)
			{
				Rectangle	rctBounds	= tnd.Bounds;
				if (rctBounds.Top <= ptMouse.Y && rctBounds.Bottom >= ptMouse.Y)
					return(tnd);
				
				TreeNode	tndChild	= FindMouseDownNode(tnd.Nodes, ptMouse);
				if (tndChild != null)
					return(tndChild);
			}
			return(null);
		}

		TreeNode FindMouseDownTarget(Point ptMouse)
		{
			return(FindMouseDownNode(tvTargets.Nodes, ptMouse));
		}

		#endregion

		#region Main screen control methods

		/// <summary>
		/// Classifies nodes for the Find commands: Indeterminate when the target has no attempts or
		/// is filtered out as non-vital, otherwise Checked for success and Unchecked for failure.
		/// </summary>
		public class PingTreeWalker : TreeViewWalker
		{
			bool				bVitalOnly;


			public PingTreeWalker(bool bVitalOnly)
			{
				this.bVitalOnly = bVitalOnly;
			}

			public override CheckState ExtractCheck(TreeNode tnd)
			{
				CheckState	eRC	= CheckState.Indeterminate;

				PingTarget	pt	= tnd.Tag as PingTarget;
				if (pt != null && pt.Attempts > 0)
				{
					if (pt.Vital || !bVitalOnly)
						eRC = (pt.Success ? CheckState.Checked : CheckState.Unchecked);
				}

				return(eRC);
			}
		}

		/// <summary>
		/// Starts from the selection, or the first root node; failed searches ask the walker for
		/// Unchecked nodes and plain target searches for Indeterminate. When nothing matches, a
		/// suppressible warning is shown.
		/// </summary>
		private void HandleFindNextPrev(bool bNext, bool bFailed, bool bVitalOnly)
		{
			if (tvTargets.Nodes.Count < 1)
				return;

			TreeNode				node		= tvTargets.SelectedNode;
			if (node == null)
				node = tvTargets.Nodes[0];

			PingTreeWalker			walker		= new PingTreeWalker(bVitalOnly);
			CheckState				eRequired	= (bFailed ? CheckState.Unchecked : CheckState.Indeterminate);

			TreeNode	nodeMatch	= walker.Next(node, eRequired, bNext);
			if (nodeMatch != null)
			{
				tvTargets.SelectedNode = nodeMatch;
				nodeMatch.EnsureVisible();
				tvTargets.Focus();
			}
			else
			{
 				FormUIMessage.UIDetails	uidet	= new FormUIMessage.UIDetails();
				uidet.sDialogCaption			= "Find Target Warning";
				uidet.bShowCheckbox				= true;
				uidet.sMessage					= "No more such targets in that direction.";
				HandleUIMessage(uidet, EUIOptions.NoFindWarning);
			}
		}

		[Flags]
		public enum EUIOptions
		{
			None				= 0x0000,
			NoFindWarning		= 0x0001
		};

		/// <summary>
		/// A message tied to a flag is skipped when that flag is set, and ticking the dialog's
		/// checkbox sets it; messages passed with EUIOptions.None are always shown.
		/// </summary>
		private void HandleUIMessage(FormUIMessage.UIDetails uidet, EUIOptions uiopt)
		{
			if (uiopt != EUIOptions.None && (uiOptions & uiopt) > 0)
				return;

			FormUIMessage frmUiMsg = new FormUIMessage(uidet);
			frmUiMsg.ShowDialog(this);

			if (frmUiMsg.UICheckMark)
			{
				if (uiopt != EUIOptions.None)
					uiOptions |= uiopt;
			}
		}

		/// <summary>
		/// Only while idle. The modal rescan returns a table mapping each affected target to update
		/// flags, reported line by line to the trace; a deleted target reports only the deletion.
		/// Returns true for any completed scan, even with no changes, and the tree is rebuilt in
		/// every case.
		/// </summary>
		private bool HandleUpdateParameters(bool bPruneNetwork)
		{
			if (Wrapper == null || Wrapper.Collection == null || Wrapper.State != EState.Idle)
				return(false);

			PingCollection	col		= Collection;
			string			sCaption		= "Rescan Network";
			string			sMessage		= null;   
			bool			bCollChanged	= false;
                     
		    Cursor.Current = Cursors.WaitCursor;
			sbpnlAction.Text = "Rescanning network; please wait...";
			FormRescan	frmRescan	= new FormRescan(col);
			frmRescan.Prune			= bPruneNetwork;
			this.Update();
			DialogResult	dlgRslt	= frmRescan.ShowDialog();
			sbpnlAction.Text = "";

			if (dlgRslt == DialogResult.OK)
			{
				Hashtable	tbl		= null;
				sbpnlAction.Text = "Incorporating updates to network...";
				PingCollection.EScanResult	eRslt	= frmRescan.GetScanResults(out tbl);
				switch (eRslt)
				{
					case PingCollection.EScanResult.CollectionUnchanged:
					case PingCollection.EScanResult.CollectionChanged:
						foreach (PingTarget pt in tbl.Keys)
						{
							PingCollection.EUpdParams	eupm	= (PingCollection.EUpdParams)tbl[pt];
							string						sName	= pt.Name;

							if (((eupm & PingCollection.EUpdParams.Deleted) > 0))
							{
								AddToTrace(string.Format("Node deleted: '{0}' ('{1}')\n", pt.IPAddressDNS, pt.Name));
							}
							else
							{
								if (((eupm & PingCollection.EUpdParams.Added) > 0))
								{
									AddToTrace(string.Format("Node added for '{0}' ('{1}')\n", pt.Name, pt.AddressDNS));
								}

								if (((eupm & PingCollection.EUpdParams.IP) > 0))
								{
									AddToTrace(string.Format("Specific (fixed) IP address for '{0}' changed to {1}\n", sName, pt.IPAddress));
								}

								if (((eupm & PingCollection.EUpdParams.DynIP) > 0))
								{
									AddToTrace(string.Format("Dynamic (variable) IP address for '{0}' changed to {1}\n", sName, pt.IPAddressDNS));
								}

								if (((eupm & PingCollection.EUpdParams.MAC) > 0))
								{
									AddToTrace(string.Format("MAC address for '{0}' changed to '{1}'\n", sName, pt.MACAddress));
								}

								if (((eupm & PingCollection.EUpdParams.HostName) > 0))
								{
									AddToTrace(string.Format("Hostname changed for address '{0}' ('{1}')\n", pt.IPAddressDNS, pt.Name));
								}
							}
						}
						if (tbl.Keys.Count > 0)
							sMessage = "Some network parameters changed.";
						bCollChanged = true;
						break;

					case PingCollection.EScanResult.InvalidConfiguration:
						sMessage = "Collection scan start/stop addresses not yet configured.";
						break;

					case PingCollection.EScanResult.UnknownError:
						sMessage = "Unknown error occurred.";
						break;
				}
			}
			else
			{
				// A user abort is reported; a plain cancel shows nothing.
				switch (frmRescan.DialogResult)
				{
					case DialogResult.Abort:
						sMessage = "Operation terminated by user.";
						break;

					case DialogResult.Cancel:
						sMessage = null;
						break;
				}
			}
                        
			sbpnlAction.Text = null;
			ReloadTree();
			Cursor.Current = Cursors.Default;
                        
			if (sMessage != null)
				MessageBox.Show(this, sMessage, sCaption);

			return(bCollChanged);
		}

		#endregion

		#region Event handlers

		private void HandleStartMinimized()
		{
			bStartMinimized = !bStartMinimized;

			HandleActivation();
		}

		/// <summary>
		/// Verbose gates PingNotify, and the subscription follows it so a quiet collection delivers
		/// no ping events to this form.
		/// </summary>
		private void HandleVerboseToggle()
		{
			Verbose = !Verbose;
			if (Verbose == false)
			{
				if (Collection != null)
					Collection.PingNotifyEvent -= new PingCollection.PingNotify(PingNotify);
			}
			else
			{
				if (Collection != null)
					Collection.PingNotifyEvent += new PingCollection.PingNotify(PingNotify);
			}

			HandleActivation();
		}

		/// <summary>
		/// Any collection state change refreshes menus, title and status bar.
		/// </summary>
		void HandleStateChangeNotifyEvent(object sender, PingCollection.EState estOld, PingCollection.EState estNew)
		{
			HandleActivation();
		}

		/// <summary>
		/// Recomputes menus, checkmarks, drag-and-drop, tray and taskbar presence, tooltip, title
		/// and status bar from the current state; called after nearly every change. In the Closing
		/// state the per-state menu block is skipped.
		/// </summary>
		void HandleActivation()
		{
			bool bCollectionLoaded = Collection != null;
			bool	bCanAddRemove			= false;

			switch (State)
			{
				case EState.Idle:
					menuFileNew.Enabled = menuFileOpen.Enabled = true;
                    menuFileNew.Enabled = menuActionStart.Enabled = true;
					menuActionStop.Enabled = false;
					menuFileClose.Enabled = bCollectionLoaded;
					menuActionResetHistory.Enabled = menuActionReset.Enabled = true;
					menuOptionsProxies.Enabled = menuOptionsProperties.Enabled = true;
					menuOptionsVerbose.Enabled = true;
					menuOptionsSounds.Enabled = true;
					menuActionsWizard.Enabled = true;
					menuActionCycle.Enabled = false;
					menuActionsUpdate.Enabled = bCollectionLoaded;
					menuOptionsApp.Enabled = true;
					bCanAddRemove = true;
					break;

				case EState.Running:
					menuFileNew.Enabled = menuFileOpen.Enabled = menuFileClose.Enabled = false;
					menuActionStart.Enabled = false;
					menuActionStop.Enabled = true;
					menuActionResetHistory.Enabled = menuActionReset.Enabled = false;
					menuOptionsProxies.Enabled = menuOptionsProperties.Enabled = true;
					menuOptionsVerbose.Enabled = true;
					menuOptionsSounds.Enabled = true;
					menuActionsWizard.Enabled = false;
					menuActionsUpdate.Enabled = false;
                    menuActionCycle.Enabled = Collection.State == PingCollection.EState.Sleeping;
					menuOptionsApp.Enabled = false;
					break;

				case EState.Void:
					menuFileNew.Enabled = menuFileOpen.Enabled = true;
					menuFileClose.Enabled = false;
					menuActionStart.Enabled = false;
					menuActionStop.Enabled = false;
					menuActionResetHistory.Enabled = menuActionReset.Enabled = false;
					menuOptionsProxies.Enabled = menuOptionsProperties.Enabled = false;
					menuOptionsVerbose.Enabled = false;
					menuOptionsSounds.Enabled = false;
					menuActionsWizard.Enabled = true;
					menuActionCycle.Enabled = false;
					menuActionsUpdate.Enabled = false;
					menuOptionsApp.Enabled = true;
					break;
			}

			// Drag-and-drop reorders targets, so it is allowed only while idle and when enabled.
			tvTargets.AllowDrop				= bCanAddRemove && bAllowDragDrop;
	        menuFileSave.Enabled = State == EState.Idle;
            menuFileSaveQuick.Enabled = State == EState.Idle  && QuickSaveAllowed();
	        menuOptionsVerbose.Checked = Verbose;
			menuOptionsSounds.Checked = SoundsEnabled;
			menuOptionsAutostart.Checked = bAutostart;
			menuOptionsAutostartListener.Checked = bAutostartListener;
			menuOptionsAutoscan.Checked = bAutoscan;
			menuOptionsLogAll.Checked = bLogAll;
            menuOptionAutoSave.Checked = bAutosave;
            menuOptionAutoLoad.Checked = bAutoload;
			menuOptionStartMinimized.Checked = bStartMinimized;
			menuOptionAllowDragDrop.Checked = bAllowDragDrop;
			menuActionTest.Visible = IsTesting;
			menuActionsPowerLaw.Visible = IsTesting;

			menuActionTest.Enabled = IsTesting && !Running;
			menuActionsPowerLaw.Enabled = IsTesting && frmLaw == null && Collection != null;

			menuActionListener.Checked = frmListen != null;
			menuActionViewLog.Enabled = sfnLog != null && bLogging && frmvl == null;

			menuActionsMinimizeToIcon.Checked = bMinimizeToIcon;

			menuOptionsMonitorRemote.Checked = bMonitorRemote;

			// Before Load completes the taskbar flag is left alone. Changing ShowInTaskbar
			// recreates the window, so the tree's expansion is reapplied from the targets
			// afterwards.
			if (bLoaded && ShowInTaskbar != !bMinimizeToIcon)
			{
				ShowInTaskbar = !bMinimizeToIcon;
				OpenTree(tvTargets.Nodes);
			}

			if (trayIcon != null)
			{
				if (trayIcon.Visible != bMinimizeToIcon)
				{
					trayIcon.Visible = bMinimizeToIcon;
				}
			}


			menuOptBrowserFirefox.Checked = browserPreferred == BrowserHelper.EBrowser.Firefox;
			menuOptBrowserIE.Checked = browserPreferred == BrowserHelper.EBrowser.IE;

			HandleTargetToolTip();
			SetTitle();
			SetStatusBar();
		}

		private void HandleAutoSave()
		{
			bAutosave = !bAutosave;
			HandleActivation();
		}


		private void HandleAutoLoad()
		{
			bAutoload = !bAutoload;
			HandleActivation();
		}


		/// <summary>
		/// A changed collection must be saved or discarded first; cancelling keeps the current
		/// collection.
		/// </summary>
		private void HandleFileNew()
		{
			if (!HandleCloseFile())
				return;

			SwitchPingCollection(PingCollection.Create(), null);
			HandleActivation();
		}

		#endregion

		#region File handling

		/// <summary>
		/// A null name saves to the current file. The saved name becomes the last collection for
		/// autoload, and the dirty flag is cleared only after Save returns; exceptions reach the
		/// caller.
		/// </summary>
		private bool SaveCollectionBase(string sfn)
		{
			PingCollection	pngColl	= Collection;
			if (pngColl == null)
				return(true);

			if (sfn == null)
				sfn = Wrapper.FileName;

			pngColl.Save(sfn);
			Wrapper.FileName = sfn;
			sfnCollectionLast = sfn;
			SetTitle();
			Dirty = false;

			return(true);
		}

		/// <summary>
		/// Reports errors in a message box and returns false instead of throwing.
		/// </summary>
		private bool SaveCollection(string sfn)
		{
			bool	bSaved	= false;
			string	sError	= null;
			try
			{
				bSaved = SaveCollectionBase(sfn);
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				ShowMessageBox(sError, "Save Collection Error");

			HandleActivation();
			SetTitle();
			return(bSaved);
		}

		/// <summary>
		/// Quick save needs a remembered name whose file still exists; otherwise Save behaves as
		/// Save As.
		/// </summary>
		private bool QuickSaveAllowed()
		{
			return(Wrapper.FileName != null && File.Exists(Wrapper.FileName));
		}

		private bool HandleSaveFile(bool bQuick)
		{
			string	sError	= null;
			bool	bSaved	= false;
			try
			{
				if (bQuick)
					bQuick = QuickSaveAllowed();

				if (bQuick)
					bSaved = SaveCollectionBase(Wrapper.FileName);
				else
				{
					saveFileDialog1.Filter = "Ping Collection (*.xml)|*.xml";
					saveFileDialog1.Title = "Save Ping Collection";
					if (Wrapper.FileName != null)
					{
						saveFileDialog1.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(Wrapper.FileName));
						saveFileDialog1.FileName = Path.GetFileName(Wrapper.FileName);
					}
					bSaved = saveFileDialog1.ShowDialog(this) == DialogResult.OK && SaveCollectionBase(saveFileDialog1.FileName);
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				ShowMessageBox(sError, "Save Collection Error");

			HandleActivation();
			SetTitle();
			return(bSaved);
		}

		/// <summary>
		/// LoadPingCollection replaces the current collection only when the chosen file loads.
		/// </summary>
		private void HandleOpenFile()
		{
			openFileDialog1.Filter = "Ping Collection (*.xml)|*.xml";
			openFileDialog1.Title = "Load Ping Collection";
			if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
				LoadPingCollection(openFileDialog1.FileName);

			HandleActivation();
			SetTitle();
		}

		/// <summary>
		/// True means the caller may go on: nothing changed, autosave ran, the user declined to
		/// save, or the save succeeded. False only when the user chose to save and it failed or was
		/// cancelled; with autosave the save result is not checked.
		/// </summary>
		private bool HandleDirtyFile()
		{
			if (!Dirty)
				return(true);

			if (bAutosave)
				SaveCollection(null);
			else if (YesNoQuestion("Current ping collection has changed.  Save it now?", "Save Collection") && !HandleSaveFile(true))
				return(false);

			return(true);
		}

		/// <summary>
		/// Logs and traces the close, clearing info and target panes, and drops the collection,
		/// which stops it first if running; the power-law window loses its collection.
		/// </summary>
		private void CloseCurrentFile()
		{
			if (Wrapper.Collection == null)
				return;

			if (frmLaw != null)
				frmLaw.Collection = null;

			string	sfn		= Wrapper.FileName != null ? Wrapper.FileName : "<unnamed>";
			string	sMsg	= string.Format("\"{0}\" closed\n", sfn);
			WriteLogFile(ELogType.FileClose, sMsg);

			sMsg = string.Format("Collection file \"{0}\" closed\n", sfn);
			AddToTrace(sMsg, Clear.Info | Clear.Target);

			Wrapper.Collection = null;
		}

		/// <summary>
		/// Returns false when unsaved changes could not be dealt with; HandleFileNew then keeps the
		/// current collection.
		/// </summary>
		private bool HandleCloseFile()
		{
			if (!HandleDirtyFile())
				return(false);

			CloseCurrentFile();
			ReloadTree();
			HandleActivation();
			SetTreeBackgroundColor();
			SetTitle();
			return(true);
		}

		#endregion

		#region Log file methods

		/// <summary>
		/// Appends one line such as "host: Router: FAILED (vital)  (status)"; uppercase result
		/// words are used when the target is Altered. A failed target that has succeeded before
		/// gets a second, indented line with its DNS address and last contact.
		/// </summary>
		private void TraceLine(PingTarget pt, ref StringBuilder sbld)
		{
			if (sbld == null)
				sbld = new StringBuilder();

			string	sResult	= pt.Altered ? (pt.Success ? "RESTORED" : "FAILED") : (pt.Success ? "success" : "failure");
			sbld.AppendFormat("{0}: {1}: {2} {3}", pt.Address, pt.Name, sResult, (pt.Vital ? "(vital)" : ""));

			if (!pt.Success)
				sbld.AppendFormat("  ({0})", pt.Status);

			if (!pt.Success && pt.Successes > 0)
				sbld.AppendFormat("\r\n\t\t({0}: last contact {1})", pt.IPAddressDNS.ToString(), pt.DisplayTimeLastSuccessfulPing());

			sbld.Append("\n");
		}

		/// <summary>
		/// Each entry is "[local time|type number] text" and is flushed at once; nothing is written
		/// unless a log file is open. Example: AppStart has value 3, so it writes "[...|3]
		/// Application started.".
		/// </summary>
		private void WriteLogFile(ELogType elt, string sLine)
		{
			if (!bLogging || txwLog == null)
				return;

			txwLog.Write("[{0}|{1}] {2}", DateTime.Now.ToString(), (int)elt, sLine);
			txwLog.Flush();
		}

		/// <summary>
		/// Per-target lines reach the log only for vital targets unless all activity is logged.
		/// </summary>
		private void WriteLogFile(ELogType elt, PingTarget pt)
		{
			if (!bLogging)
				return;

			if (!bLogAll && !pt.Vital)
				return;

			StringBuilder	sbld	= null;
			TraceLine(pt, ref sbld);
			WriteLogFile(elt, sbld.ToString());
		}

		/// <summary>
		/// Writes a closing entry before closing, and leaves bLogging false, which SetConfiguration
		/// then saves.
		/// </summary>
		private void CloseLogFile()
		{
			if (!bLogging)
				return;

			if (txwLog != null)
			{
				WriteLogFile(ELogType.LogStop, "Logging ended.\n");
				txwLog.Close();
			}

			if (fsLog != null)
				fsLog.Close();

			txwLog = null;
			fsLog = null;
			bLogging = false;
		}

		/// <summary>
		/// Appends to an existing file; FileShare.Read lets the log viewer read it while it is
		/// open. On failure logging is off and the remembered name is cleared.
		/// </summary>
		private void OpenLogFile(string sfn)
		{
			string	sError	= null;

			CloseLogFile();

			try
			{
				FileMode	fm	= File.Exists(sfn) ? FileMode.Append : FileMode.OpenOrCreate;
				fsLog = new FileStream(sfn, fm, FileAccess.Write, FileShare.Read);
				txwLog = new StreamWriter(fsLog);
				sfnLog = sfn;
				bLogging = true;
				WriteLogFile(ELogType.LogStart, "Logging started.\n");
			}
			catch (Exception exc)
			{
				sError = exc.Message;
				fsLog = null;
				txwLog = null;
				sfnLog = null;
				bLogging = false;
			}

			if (sError != null)
				MessageBox.Show(this, sError, "Logging Unavailable");
		}

		/// <summary>
		/// Toggles logging; starting asks for a file, defaulting to the last one, and appends
		/// without an overwrite prompt.
		/// </summary>
		private void HandleLog()
		{
			if (bLogging)
				CloseLogFile();
			else
			{
				if (sfnLog != null)
				{
					saveFileDialog1.InitialDirectory = Path.GetDirectoryName(sfnLog);
					saveFileDialog1.FileName = Path.GetFileName(sfnLog);
				}
				saveFileDialog1.Filter = "PingView Log Files (*.txt)|*.txt";
				saveFileDialog1.Title = "Select Log File";
				saveFileDialog1.CheckPathExists = true;
				saveFileDialog1.ValidateNames = true;
				saveFileDialog1.OverwritePrompt = false;

				if (saveFileDialog1.ShowDialog(this) == DialogResult.OK)
					OpenLogFile(saveFileDialog1.FileName);
			}

			HandleActivation();
		}

		/// <summary>
		/// One viewer at a time; a viewer closed earlier is disposed before the new one opens.
		/// </summary>
		private void HandleViewLogFile()
		{
			if (sfnLog == null || frmvl != null)
				return;

			if (frmvlDisposable != null)
			{
				frmvlDisposable.Dispose();
				frmvlDisposable = null;
			}

			string	sError	= null;
			try
			{
				frmvl = new FormViewLog(sfnLog);
				frmvl.FormClosing += new FormClosingEventHandler(frmvl_FormClosing);
				frmvl.Show();
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				ShowMessageBox(sError, "Log Viewing Failure");

			HandleActivation();
		}

		/// <summary>
		/// Disposal is deferred to the timer or the next open, so the form is not disposed during
		/// its own closing.
		/// </summary>
		private void frmvl_FormClosing(object sender, FormClosingEventArgs e)
		{
			frmvlDisposable = frmvl;
			frmvl = null;
			HandleActivation();
		}

		#endregion

		#region Timer and actions

		/// <summary>
		/// Runs every 500 ms. The counter makes a nested tick, such as one pumped while a dialog
		/// opened from here is showing, return at once. Work done: drain queued ping notifications,
		/// periodic GC, close a listener that signalled, status bar, tooltip and deferred
		/// disposals.
		/// </summary>
		private void HandleTimer()
		{
			if (cTimerEntries != 0)
				return;

			cTimerEntries++;

			DrainNotifyQueue();

			TimeSpan	tsSinceGC	= DateTime.Now - dtLastGC;
			if (tsSinceGC > tsGC)
			{
				dtLastGC = DateTime.Now;
				GC.Collect();
			}

			if (frmListen != null && mrevListen.WaitOne(0, false))
			{
				mrevListen.Reset();
				ActionListener();
			}

			SetStatusBar();
			HandleTargetsMouseMove();
			DisposeGraphs();

			if (frmvlDisposable != null)
			{
				frmvlDisposable.Dispose();
				frmvlDisposable = null;
			}

			cTimerEntries--;
		}

		/// <summary>
		/// Starts the worker, blocking until it is under way, then starts the server if the
		/// collection is configured for one.
		/// </summary>
		private void ActionStart()
		{
			if (State != EState.Idle)
				return;

			Cursor.Current = Cursors.WaitCursor;
			Wrapper.Start();
			HandleActivation();
			Cursor.Current = Cursors.Default;
			HandleTrayIcon();
			AddToTrace("Collection started.\n");

			if (ServerEnabled)
				ActionPingViewServer(EControl.Start);

			SetStatusBar();
		}

		/// <summary>
		/// Stopping blocks on the stop dialog until the collection is idle; the status text is
		/// painted first so "Stopping..." shows during the wait. The server is always shut down
		/// afterwards.
		/// </summary>
		private void ActionStop()
		{
			if (!Running)
				return;

			sbpnlAction.Text = "";
			sbpnlStatus.Text = "Stopping...";
			Cursor.Current = Cursors.WaitCursor;
			SetStatusBar();
			this.Refresh();

			Wrapper.Stop();
			AddToTrace("Collection stopped. Cycle number reset.\n");
			ReconstructTree();
			HandleActivation();
			Cursor.Current = Cursors.Default;
			HandleTrayIcon();
			SetStatusBar();
			this.Refresh();

			ActionPingViewServer(EControl.Stop);
		}

		/// <summary>
		/// A collection from the wizard replaces the current one, is marked changed and turns
		/// autosave off, so the user is asked before it is written.
		/// </summary>
		private void ActionWizard()
		{
			string	sError	= null;
			try
			{
				using (FormWizard frmWizard = new FormWizard())
				{
					Cursor.Current = Cursors.WaitCursor;
					this.Refresh();

					if (frmWizard.ShowDialog(this) == DialogResult.OK)
					{
						if (frmWizard.Collection != null)
						{
							SwitchPingCollection(frmWizard.Collection, null);
							Collection.Dirty = true;
							bAutosave = false;
						}
						SetTitle();
					}
					Cursor.Current = Cursors.Default;
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				ShowMessageBox(sError, "Error Running Wizard");

			HandleActivation();
		}

		/// <summary>
		/// Toggles the trap listener window; closing remembers its log file name for the next
		/// start.
		/// </summary>
		private void ActionListener()
		{
			if (frmListen != null)
			{
				cTimerEntries++;
				sfnListenerLogFile = frmListen.LogFileName;
				frmListen.Close();
				frmListen.Dispose();
				frmListen = null;
				cTimerEntries--;
			}
			else
			{
				// Closing the previous listener set mrevListen; left set, the next tick would
				// close this one.
				mrevListen.Reset();
				frmListen = new FormListener(sfnListenerLogFile, true, mrevListen);
				frmListen.Show();
			}

			HandleActivation();
		}

		/// <summary>
		/// Cuts the sleep between cycles short; does nothing unless the collection is sleeping.
		/// </summary>
		public void ActionCycleNow()
		{
			if (Collection.State != PingCollection.EState.Sleeping)
				return;

			Collection.Arouse();
		}

		/// <summary>
		/// One power-law window at a time; its closing handler clears frmLaw.
		/// </summary>
		private void ActionPowerLaw()
		{
			if (frmLaw != null)
				return;

			frmLaw = new FormPowerLaw(Collection);
			frmLaw.FormClosing += new FormClosingEventHandler(frmLaw_FormClosing);
			frmLaw.Show();
			HandleActivation();
		}

		private void frmLaw_FormClosing(object sender, FormClosingEventArgs e)
		{
			frmLaw = null;
			HandleActivation();
		}

		#endregion

		public enum ERepositoryType
		{
			Memory,
			SQL,
			Web
		};

		#region Ping Repository handlers

		/// <summary>
		/// Builds the collection server's store from the configured type; any construction failure
		/// is reported and an in-memory store is used instead, so a server can still start.
		/// </summary>
		private CollectionStore GetRepository()
		{
			string		sError	= null;
			CollectionStore	rpyRslt	= null;
			try
			{
				switch (eRepositoryType)
				{
					case ERepositoryType.Memory:
						rpyRslt = new CollectionDictionary();
						break;

					case ERepositoryType.SQL:
						rpyRslt = new SQLRepository(sSqlConnection);
						break;

					case ERepositoryType.Web:
						rpyRslt = new WebRepositoryClient(sWebConnection, sWebBinding);
						break;
				}
			}
			catch (Exception exc)
			{
				if (exc.InnerException == null)
					sError = exc.Message;
				else
					sError = string.Format("{0} ({1})", exc.Message, exc.InnerException.Message);
				rpyRslt = null;
			}
			if (sError != null)
			{
				sError = string.Format("{0}\r\nDefaulted to in-memory collection repository.", sError);
				rpyRslt = new CollectionDictionary();
				ShowMessageBox(sError, "Repository Creation Failure");
			}

			return rpyRslt;
		}

		#endregion

		#region Server management

		/// <summary>
		/// Any existing server is stopped, unhooked and dropped first, so Start always builds a new
		/// server with the collection's current password, port and permissions. Returns the
		/// resulting state: Stop when asked to stop, when there is no collection, or when the
		/// server failed to start.
		/// </summary>
		private EControl ActionPingViewServer(EControl ectl)
		{
			if (Collection == null)
				ectl = EControl.Stop;

			EControl	ectlRslt	= ectl;
			EControl	ectlWas		= (Server != null && Server.Started()) ? EControl.Start : EControl.Stop;

			if (Server != null)
			{
				Cursor.Current = Cursors.WaitCursor;
				if (Server.Started())
				{
					sbpnlAction.Text = "Stopping server...";
					Server.Stop();
					sbpnlAction.Text = "Server stopped.";
				}
				Server.ResetLocalCollection();
				SetMonitorRemote(false);
				Server = null;
				Cursor.Current = Cursors.Default;
			}

			if (ectl == EControl.Start)
			{
				CollectionStore	store	= GetRepository();
				Server = new ControlCollectionServer(store, Collection.RemotePassword, Collection.RemotePort, this);

				CollectionServer.EEnable	eEnable	= CollectionServer.EEnable.None;
				// FetchCollection is granted for remote queries. EnableRemoteStorage sets EnableAll
				// on top of it.
				if (Collection.EnableRemote)
					eEnable |= CollectionServer.EEnable.FetchCollection;
				if (Collection.EnableRemoteStorage)
					eEnable |= CollectionServer.EEnable.EnableAll;
				Server.Enable = eEnable;

				SetMonitorRemote(bMonitorRemote);

				if (!Server.Start() || !Server.Started())
				{
					MessageBox.Show(this, "PingView Server failed to start.  Check that no other program is utilizing the server TCP port and that you are running with sufficient permission to open a public port.  Your firewall may be blocking this operation.", "PingView Server Failure");
					ectlRslt = EControl.Stop;
					Server = null;
				}
			}

			SetServerIconToolTip();
			SetStatusBar();
			Trace.WriteLine(string.Format("FormPingView.ActionPingViewServer: server now: {0}; was: {1}", ectlRslt, ectlWas));

			return(ectlRslt);
		}

		/// <summary>
		/// Writes one trace line per command the server handled, while monitoring is on; non-empty
		/// result text is wrapped in parentheses.
		/// </summary>
		private void collSrv_ControlCommandNotifyEvent(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
		{
			StringBuilder	sbldMsg	= new StringBuilder();

			if (!string.IsNullOrEmpty(sResult))
				sResult = string.Format("({0})", sResult);

			sbldMsg.AppendFormat("Collection Server command: {0} from {1}, result {2} {3}\n", escmd, ipaClient, (bResult ? "Successful" : "Failed"), sResult);
			AddToTrace(sbldMsg.ToString());
		}

		/// <summary>
		/// Called at each cycle end: publishes a sanitized XML copy while the collection is not
		/// idle, SafeForCapture holds and the server is up; otherwise the server's copy is
		/// withdrawn.
		/// </summary>
		private void SetServerCollection()
		{
			if (Server != null)
			{
				if (Collection != null && Collection.SafeForCapture && Collection.State != PingCollection.EState.Idle && Server.Started())
				{
					string	sXml	= Collection.SaveToSanitizedString();
					// A store that fails is reported here, so the cycle still ends and monitoring
					// goes on.
					try
					{
						Server.SetLocalCollection(Collection.CollectionGuid, sXml);
					}
					catch (Exception exc)
					{
						AddToTrace(string.Format("Collection Server: the collection was not stored ({0})\n", exc.Message));
					}
				}
				else
					Server.ResetLocalCollection();
			}
		}

		/// <summary>
		/// Only a change of value touches the subscription, so the handler is never added twice.
		/// </summary>
		private void HandleMonitorRemote(bool bMonitor)
		{
			bool	bWas	= bMonitorRemote;
			bMonitorRemote = bMonitor;
			if (bWas != bMonitorRemote)
				SetMonitorRemote(bMonitorRemote);
		}

		/// <summary>
		/// With no server this does nothing; ActionPingViewServer applies the setting when it
		/// creates one.
		/// </summary>
		private void SetMonitorRemote(bool bStartMonitor)
		{
			if (Server != null)
			{
				if (bStartMonitor)
					Server.ControlCommandNotifyEvent += new ControlCollectionServer.ControlCommandNotify(collSrv_ControlCommandNotifyEvent);
				else
					Server.ControlCommandNotifyEvent -= new ControlCollectionServer.ControlCommandNotify(collSrv_ControlCommandNotifyEvent);
			}
		}

		/// <summary>
		/// Tooltip for the server panel, for example "Server configured and is running on port
		/// 9000; collection query is enabled and remote storage is not enabled. Click for more...".
		/// </summary>
		private void SetServerIconToolTip()
		{
			StringBuilder	sbldTip	= new StringBuilder();

			if (Collection == null)
				sbldTip.Append("No collection.");
			else if (!ServerEnabled)
				sbldTip.Append("Server not configured");
			else
			{
				bool	bRunning	= Server != null && Server.Started();
				sbldTip.AppendFormat("Server configured and is {0}", (bRunning ? "running" : "not running."));
				if (bRunning)
					sbldTip.AppendFormat(" on port {0}; collection query is {1} and remote storage is {2}.", Collection.RemotePort, (Collection.EnableRemote ? "enabled" : "not enabled"), (Collection.EnableRemoteStorage ? "enabled" : "not enabled"));
			}

			sbldTip.Append(" Click for more...");
			sbpnlServer.ToolTipText = sbldTip.ToString();
		}

		#endregion

		#region Tray messages

		/// <summary>
		/// lock is re-entrant for its owning thread, so other threads wait here, and
		/// bPingNotifyActive is only found true when PingNotify is re-entered on the thread already
		/// handling one; that nested event is queued for the timer instead of being handled inside
		/// the first.
		/// </summary>
		private void PingNotify(object sender, PingCollection.PingEventInfo pngInfo)
		{
			if (!Verbose)
				return;

			lock (this)
			{
				if (bPingNotifyActive)
					mtqNotify.Put(pngInfo);
				else
				{
					bPingNotifyActive = true;
					HandlePingNotify(pngInfo);
					bPingNotifyActive = false;
				}
			}
		}

		/// <summary>
		/// Get returning null means the queue is empty.
		/// </summary>
		private void DrainNotifyQueue()
		{
			for (;;)
			{
				PingCollection.PingEventInfo	pngInfo	= mtqNotify.Get();
				if (pngInfo == null)
					return;

				HandlePingNotify(pngInfo);
			}
		}

		/// <summary>
		/// Formats one ping event into the trace pane; a Done event that completes a branch adds a
		/// second line with the branch result.
		/// </summary>
		private void HandlePingNotify(PingCollection.PingEventInfo pngInfo)
		{
			PingResult	pngrslt				= pngInfo.pngRslt;
			StringBuilder	sbld			= new StringBuilder();
			StringBuilder	sbldTrace		= null;
			string			sAddress		= DisplayAddress(pngInfo.sTargetAddress);

			switch (pngInfo.ePing)
			{
				case PingCollection.EPingEvent.Initiate:
					sbld.Append(string.Format("{0}: initiate", sAddress));
					break;

				case PingCollection.EPingEvent.Response:
					sbld.Append(string.Format("{0}: response {1} ({2})", sAddress, (pngrslt.Success ? "success" : "failure"), pngrslt.ToString()));
					break;

				case PingCollection.EPingEvent.Done:
					sbld.Append(string.Format("{0}: '{1}' ({2} ms)", sAddress, pngInfo.sTargetStatus, pngInfo.cmsDelayAverage));
					if (pngInfo.sBranchAddress != null && pngInfo.bBranchComplete)
					{
						sbldTrace = new StringBuilder();
						sbldTrace.Append(string.Format("Branch {0} complete: {1}", pngInfo.sBranchName, (pngInfo.bBranchSuccessful ? "success" : "failure")));
					}
					break;
			}

			sbld.Append("\n");


			AddToTrace(sbld);

			if (sbldTrace != null)
			{
				sbldTrace.Append("\n");
				AddToTrace(sbldTrace);
			}
			
		}

		#endregion

		#region Cycle management

		/// <summary>
		/// Writes one RTF line per non-ignored target at this level, indented by depth. Failed
		/// targets get location, type and repair lines and their children are skipped; successful
		/// ones recurse. Top-level or failed lines are bold and failed vital ones red, and changed
		/// targets, or all in verbose mode, also go to trace and log.
		/// </summary>
		private void CycleNotifyBranches(ArrayList alBranches, ref RTFBuilder rtfbld)
		{
			string					sIndentString	= null;

			foreach (PingTarget	pt in alBranches)
			{
				if (pt.IsIgnored)
					continue;

				bool	bSuccess	= pt.Success;
				StringBuilder	sbldLog		= null;
				if (pt.Altered || Verbose)
				{
					TraceLine(pt, ref sbldLog);
					AddToTrace(sbldLog);
					WriteLogFile((bSuccess ? ELogType.TargetSuccess : ELogType.TargetFailure), pt);
				}

				// The indent is computed once, from the first non-ignored target, and reused for
				// its siblings.
				if (sIndentString == null)
				{
					sIndentString = "";
					int	cTabs	= pt.Depth();
					while (cTabs-- > 0)
						sIndentString += "\\tab ";
				}

				bool	bBold	= pt.Parent == null || !bSuccess;

                rtfbld.Mark();
				rtfbld.Append(sIndentString);
				if (pt.Vital && !bSuccess)
					rtfbld.Color(RTFBuilder.EColor.Red);
				
				if (bBold)
					rtfbld.Bold();
		
				if (pt.IsRealTarget)
				{
					rtfbld.AppendFormat("{0}:\\tab {1}\\tab ", DisplayAddress(pt), pt.ToString());
					rtfbld.Append(bSuccess ? "success" : "FAILED");

					if (!PingTarget.IsVoidAddress(pt.IPAddressDNS))
						rtfbld.AppendFormat("\\tab ({0})", pt.IPAddressDNS.ToString());
                }
				else
				{
					rtfbld.AppendFormat("{0}:\\tab", pt.ToString());
				}
                rtfbld.Unmark();
				rtfbld.NewLine();

				if (bSuccess)
				{
					CycleNotifyBranches(pt.Branches, ref rtfbld);
				}
				else
				{
					rtfbld.Append(sIndentString);
					rtfbld.Tab();
                    rtfbld.Mark();
					rtfbld.Bold();
					rtfbld.Append("Location: ");
                    rtfbld.Unmark();
                    rtfbld.Append(pt.Location);
                    rtfbld.Mark();
					rtfbld.Tab();
					rtfbld.Bold();
					rtfbld.Append("Type: ");
					rtfbld.Unmark();
					rtfbld.Append(pt.Type.ToString());
					rtfbld.NewLine();
					rtfbld.Append(sIndentString);
					rtfbld.Tab();
                    rtfbld.Mark();
                    rtfbld.Bold();
                    rtfbld.Append("Repair action: ");
                    rtfbld.Unmark();
                    rtfbld.Append(pt.Repair);
					rtfbld.NewLine();
				}
			}
		}

		#endregion

		#region Notify from PingCollection

		/// <summary>
		/// Only CycleEnd is handled; other notifications are only traced.
		/// </summary>
		void CycleNotify(PingCollection pngColl, PingCollection.ENotify entfy)
		{
			Trace.WriteLine(string.Format("FormPingView.CycleNotify: {0}", entfy));

			switch (entfy)
			{
				case PingCollection.ENotify.CycleEnd:
					StringBuilder	sbldStatus	= new StringBuilder();

					sbldStatus.AppendFormat("{0} since {1}", pngColl.StatusLine(), pngColl.DateTimeThisMajorTransition);
					if (PingCollection.MajorStatus(pngColl.Status) != pngColl.StatusLastMajorTransition
						&& pngColl.StatusLastMajorTransition != PingCollection.EStatus.None)
					{
						if (pngColl.DateTimeLastMajorTransition != PingTarget.DateTimeVoid)
							sbldStatus.AppendFormat("; previous status was {0} as of {1}", pngColl.StatusLastMajorTransition.ToString(), pngColl.DateTimeLastMajorTransition);
					}
					sbpnlAction.Text = sbldStatus.ToString();

					HandleTrayIcon();

					RTFBuilder	rtfbld	= new RTFBuilder();
					CycleNotifyBranches(pngColl.Branches, ref rtfbld);
					SetInfoText(rtfbld.ToString());

					// The cycle line is traced and logged on the first cycle and on Restored or
					// Failed, not on every steady cycle.
					bool	bLog	= pngColl.Cycle < 2 || pngColl.Status == PingCollection.EStatus.Restored || pngColl.Status == PingCollection.EStatus.Failed;
					if (bLog)
					{
						string	sLine	= CycleLine(pngColl);
						AddToTrace(sLine);
						WriteLogFile(ConvertStatus(pngColl.Status), sLine);
					}

					// The failure script runs at every cycle end that leaves the status Down.
					if (pngColl.Status == PingCollection.EStatus.Down)
					{
						RunFailureScript();
					}

					// The server copy is refreshed before the tree is rebuilt and the selection
					// redisplayed.
					SetServerCollection();
					ReconstructTree();
					HandleTargetSelection();
					break;
			}
		}

		#endregion

		#region Trace management

		/// <summary>
		/// For example "cycle 12: &lt;status line&gt; (failed 3 times) at &lt;time&gt;"; the repeat
		/// count appears only when CycleDwellCount is above zero.
		/// </summary>
		private string CycleLine(PingCollection pngColl)
		{
			StringBuilder	sbld	= new StringBuilder();

			sbld.AppendFormat("cycle {0}: {1}", pngColl.Cycle, pngColl.StatusLine());
			if (pngColl != null && pngColl.CycleDwellCount > 0)
				sbld.AppendFormat(" ({0} {1} times)", (pngColl.ResultLastCycle ? "succeeded" : "failed"), pngColl.CycleDwellCount);

			sbld.AppendFormat(" at {0}\n", DateTime.Now.ToString());

			return(sbld.ToString());
		}

		/// <summary>
		/// A true result clears any error text; errors and exceptions are shown in a message box.
		/// </summary>
		private void RunFailureScript()
		{
			string	sError	= null;
			try
			{
				if (Collection.RunFailureScript(out sError))
					sError = null;
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				MessageBox.Show(this, sError, "Failure Script Execution Error");
		}

		#endregion

		#region Resources

		/// <summary>
		/// Resources are looked up as "PingView." followed by the name; GetManifestResourceStream
		/// returns null when none has that name.
		/// </summary>
		public static Stream GetResourceStream(string sResName)
		{
			StringBuilder	sbldProject	= new StringBuilder("PingView");

			sbldProject.Append(".");
			sbldProject.Append(sResName);

			return(Assembly.GetExecutingAssembly().GetManifestResourceStream(sbldProject.ToString()));
		}

		/// <summary>
		/// Null when the resource does not exist.
		/// </summary>
		public static string GetResourceString(string sResName)
		{
			string		sRslt	= null;

			using (Stream strm = GetResourceStream(sResName))
			{
				if (strm != null)
				{
					using (StreamReader rdr = new StreamReader(strm))
						sRslt = rdr.ReadToEnd();
				}
			}

			return(sRslt);
		}

		#endregion

		#region PingCollection management and access routines

		/// <summary>
		/// Loads, switches to and optionally rescans a collection; any failure is shown and false
		/// returned. A file that fails to load leaves the current collection in place.
		/// </summary>
		private bool LoadPingCollection(string sfnPing)
		{
			string	sErrMsg	= null;

			Cursor.Current = Cursors.WaitCursor;
			bool	bAddressesChanged	= false;

			try
			{
				string			sError	= null;
				PingCollection	pngColl	= PingCollection.Load(sfnPing, true, out sError);
				if (pngColl == null)
					throw new ApplicationException(string.Format("Unable to load ping collection: {0}", sError));

				SwitchPingCollection(pngColl, sfnPing);

				if (bAutoscan)
				{
					HandleUpdateParameters(false);
				}
			}
			catch (Exception exc)
			{
				sErrMsg = exc.Message;
			}

			if (sErrMsg != null)
				ShowMessageBox(sErrMsg, "File Load Error");
			else if (bAddressesChanged)
				ShowMessageBox("Warning: Some addresses have been updated.", "Load Collection");
			Cursor.Current = Cursors.Default;
			HandleActivation();

			return(sErrMsg == null);
		}

		/// <summary>
		/// Order: stop any server, log, hand the new collection to the power-law window, reset
		/// pause and dirty, default a zero cycle to 60 seconds, then set Collection before FileName
		/// because the setter clears the name. A new collection is named NewPingViewCollection.xml
		/// in the wrapper, while sfnCollectionLast stays null so it is not autoloaded.
		/// </summary>
		private void SwitchPingCollection(PingCollection pngCollNew, string sfnCollection)
		{
			sfnCollectionLast = sfnCollection;
			if (sfnCollection == null)
				sfnCollection = "NewPingViewCollection.xml";

			string		sMsg	= string.Format("File \"{0}\" opened\n", sfnCollection);

            ActionPingViewServer(EControl.Stop);
			WriteLogFile(ELogType.FileOpen, sMsg);

			if (frmLaw != null)
				frmLaw.Collection = pngCollNew;

			pngCollNew.Pause = false;
			pngCollNew.Dirty = false;
			if (pngCollNew.CycleSeconds == 0)
				pngCollNew.CycleSeconds = 60;

			Wrapper.Collection		= pngCollNew;
			Wrapper.FileName		= sfnCollection;

			// Cycle, state and outgoing events always go to this form; ping events only in verbose
			// mode.
			Collection.CycleNotifyEvent += new PingCollection.CycleNotify(CycleNotify);
			Collection.StateChangeNotifyEvent += new PingCollection.StateChangeNotify(HandleStateChangeNotifyEvent);
			Collection.OutgoingNotifyEvent += new PingCollection.OutgoingNotify(HandleOutgoingNotify);

			if (Verbose)
				Collection.PingNotifyEvent += new PingCollection.PingNotify(PingNotify);

			SetTreeBackgroundColor();
			ReloadTree();
			AddToTrace(string.Format("Collection file '{0}' loaded.\n", sfnCollection));
		}

		/// <summary>
		/// When the collection pushes to a remote server, a sanitized copy is sent from a new
		/// thread; the command result is traced only while monitoring is on.
		/// </summary>
		void HandleOutgoingNotify(object sender)
		{
			string		sError	= null;

			try
			{
				PingCollection	pngColl	= (PingCollection)sender;
				if (pngColl.IsRemoteOutgoingEnabled())
				{
					string	sXml	= pngColl.SaveToSanitizedString();
					OutgoingNotificationThread	ont	= new OutgoingNotificationThread(pngColl.CollectionGuid, sXml, pngColl.RemoteAddressOutgoing, pngColl.RemoteOutgoingPort, pngColl.RemoteOutgoingPassword, this);
					if (bMonitorRemote)
						ont.Client.ControlRequestNotifyEvent += new ControlCollectionClient.ControlRequestNotify(Client_ControlRequestNotifyEvent);
					new Thread(new ThreadStart(ont.Run)).Start();
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Outgoing Remote Error");
			}
		}

		/// <summary>
		/// Traces a command this instance sent as a client, with its result.
		/// </summary>
		void Client_ControlRequestNotifyEvent(object sender, TcpBase.EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
		{
			Trace.WriteLine(string.Format("RequestNotify: {0}, client {1}, result was {2} ({3})", escmd, ipaClient, (bResult ? "successful" : "failed"), sResult));

			StringBuilder	sbldMsg	= new StringBuilder();

			sbldMsg.AppendFormat("Collection Client command: {0} to {1}, result {2} ({3})\n", escmd, ipaClient, (bResult ? "Successful" : "Failed"), sResult);
			AddToTrace(sbldMsg.ToString());
		}

		private void AddToTraceDebug(string sLine)
		{
		}

		private void AddToTrace(StringBuilder sbLine)
		{
			AddToTrace(sbLine.ToString());
		}

		private void AddToTrace(string sLine)
		{
			AddToTrace(sLine, Clear.None);
		}

		/// <summary>
		/// Newest first: the time-stamped line is placed above the existing text, which is cut to
		/// its first 20000 characters, so the oldest entries fall off. eclr names panes to clear
		/// before adding.
		/// </summary>
		private void AddToTrace(string sLine, Clear eclr)
		{
			if (sLine == null)
				sLine = "";

			ClearText(eclr);

			string	sLast	= "";

			if (rtbxTrace.Text != null)
			{
				sLast = rtbxTrace.Text;

				if (sLast.Length > 20000)
					sLast = sLast.Substring(0, 20000);
			}

			StringBuilder	sbldNew	= new StringBuilder();
			DateTime		dt		= DateTime.Now;
			sbldNew.AppendFormat("[{0} {1}] ", dt.ToShortDateString(), dt.ToLongTimeString());
			sbldNew.Append(sLine);
			sbldNew.Append(sLast);

			rtbxTrace.Text = sbldNew.ToString();
			rtbxTrace.ScrollToCaret();
		}

		#endregion

		#region Target properites

		/// <summary>
		/// Bold label, ": ", value and a tab; then a line break when bEOL, else a second tab so the
		/// next property follows on the same line. A null value prints empty.
		/// </summary>
		private void TargetPropLine(string sProp, string sValue, ref RTFBuilder rtfbld, bool bEOL)
		{
			if (sValue == null)
				sValue = "";

			rtfbld.Mark();
			rtfbld.Bold();
			rtfbld.AppendFormat(sProp);
			rtfbld.Unmark();
			rtfbld.Append(": ");

			rtfbld.Append(sValue);
			rtfbld.Tab();
			if (bEOL)
				rtfbld.NewLine();
			else
				rtfbld.Tab();
		}

		private void TargetPropLine(string sProp, string sValue, ref RTFBuilder rtfbld)
		{
			TargetPropLine(sProp, sValue, ref rtfbld, true);
		}

		/// <summary>
		/// Clears the target pane and shows the selected node's target, or nothing when no node is
		/// selected.
		/// </summary>
		private void HandleTargetSelection()
		{
			PingTarget	pt	= null;
			TreeNode	tnd	= tvTargets.SelectedNode;
			rtbxTarget.Text = "";
			if (tnd != null)
				pt = tnd.Tag as PingTarget;

			HandleTargetSelection(pt);
		}

		/// <summary>
		/// asType is indexed by the numeric value of pt.Type, so its order must follow that enum.
		/// Statistics appear after the first attempt; throughput is an integer percent, so 7
		/// successes in 9 attempts shows 77%. A negative moving average means no recent data and
		/// the historical average is used; if that is negative too the line is left out.
		/// </summary>
		private void HandleTargetSelection(PingTarget pt)
		{
			string[]				asType		=
				new string[] { "ICMP", "TCP", "PingView Server", "Group", "Pushed Client" };

			rtbxTarget.Text						=	"";

			RTFBuilder				rtfbld		= new RTFBuilder();
            
			if (pt != null)
			{
				bool				bGroup		= pt.Type == PingTarget.EType.Group;

				if (pt.IsRemote)
					TargetPropLine(">>> REMOTE NODE <<<", null, ref rtfbld, false);

				if (!bGroup)
				{
					bool			bPort		= pt.Port >= 0;
					TargetPropLine("Address", pt.Address, ref rtfbld, !bPort);
					if (bPort)
						TargetPropLine("Port", pt.Port.ToString(), ref rtfbld, true);
				}

				TargetPropLine("Name", pt.ToString(), ref rtfbld, false);
				TargetPropLine("Type", asType[(int)pt.Type], ref rtfbld);
				TargetPropLine("Location", pt.Location, ref rtfbld, false);
				TargetPropLine("Repair", pt.Repair, ref rtfbld);

				if (bGroup)
				{
					if (pt.Attempts > 0)
					{
						TargetPropLine("Results", pt.IsSuccessful ? "Successful" : "Failure", ref rtfbld);
					}
				}
				else
				{
					if (pt.IsProxied)
					{
						TargetPropLine("Proxy", pt.Proxy.ToString(), ref rtfbld, false);
						if (pt.IsProxyExtension)
							TargetPropLine("Extension", pt.ProxyExtension, ref rtfbld, false);
					}

					if (pt.Attempts > 0)
					{
						TargetPropLine("Last contact", pt.DisplayTimeLastSuccessfulPing(), ref rtfbld);
						int	iPercent	= (pt.Successes * 100) / pt.Attempts;
						string	sPercent	= string.Format("{0}%", iPercent);
						TargetPropLine("Throughput", sPercent, ref rtfbld, false);
						TargetPropLine("Attempts", pt.Attempts.ToString(), ref rtfbld, false);
						TargetPropLine("Failures", pt.Failures.ToString(), ref rtfbld);

						float	flAvg	= pt.MovingAverageDelay.Average();
						string	sLabel	= "Recent round trip avg (ms)";
						if (flAvg < 0)
						{
							flAvg = pt.HistoricalPingAverage;
							sLabel = "Historical round trip avg (ms)";
						}
						if (flAvg >= 0)
							TargetPropLine(sLabel, flAvg.ToString(), ref rtfbld);
					}

					if (!PingTarget.IsVoidAddress(pt.IPAddressDNS))
						TargetPropLine("IP Address", pt.IPAddressDNS.ToString(), ref rtfbld, false);

					if (pt.MACAddress != null)
						TargetPropLine("MAC Address", pt.MACAddress, ref rtfbld);

					if (pt.IsRemoteTarget)
						AppendRemoteCollection(pt, ref rtfbld);
				}
			}

			rtbxTarget.Rtf = rtfbld.ToString();

			HandleActivation();
		}

		/// <summary>
		/// Appends the fetched remote collection: its GUID, a warning when it differs from the
		/// requested one, its status in green, red or black, then its targets. Errors are written
		/// into the pane rather than thrown.
		/// </summary>
		void AppendRemoteCollection(PingTarget pt, ref RTFBuilder rtfbld)
		{
			try
			{
				if (pt.HasRemoteCollection)
				{
					PingCollection	pc	= pt.RemoteCollection;
					RTFBuilder.EColor	rfclr;
					switch (pc.RunningStatus)
					{
						case PingCollection.EStatus.Up:
						case PingCollection.EStatus.Restored:
							rfclr = RTFBuilder.EColor.DarkGreen;
							break;

						case PingCollection.EStatus.Down:
						case PingCollection.EStatus.Failed:
							rfclr = RTFBuilder.EColor.Red;
							break;

						default:
							rfclr = RTFBuilder.EColor.Black;
							break;
					}

					rtfbld.Mark();

					rtfbld.NewLine();
					rtfbld.Append("Remote Instance Guid: ");
					rtfbld.Append(pc.CollectionGuid.ToString());

					if (pt.RemoteGuid != Guid.Empty && pt.RemoteGuid != pc.CollectionGuid)
					{
						rtfbld.Append("WARNING: requested guid was: ");
						rtfbld.Append(pt.RemoteGuid.ToString());
					}

					rtfbld.NewLine();
					rtfbld.Append("Remote Instance Status: ");
					rtfbld.Bold();
					rtfbld.Color(rfclr);
					rtfbld.Append(pc.RunningStatus.ToString());

					rtfbld.Unmark();

					rtfbld.NewLine();
					rtfbld.NewLine();
					rtfbld.Append("___________  Remote Instance Targets  _________________");
					rtfbld.NewLine();

					foreach (PingTarget ptChild in pc.Branches)
					{
						AppendRemoteCollectionTarget(ptChild, ref rtfbld, 0);
					}
				}
				else
					rtfbld.Append("Status indeterminate: No remote instance data available");
			}
			catch (Exception exc)
			{
				rtfbld.AppendFormat("ERROR: using remote instance data ({0})", exc.Message);
			}

			rtfbld.NewLine();
		}

		/// <summary>
		/// Ignored targets and their subtrees are left out, and children are listed only under
		/// successful targets, one extra tab per level.
		/// </summary>
		void AppendRemoteCollectionTarget(PingTarget pt, ref RTFBuilder rtfbld, int cDepth)
		{
			if (pt.Ignore)
				return;

			for (int cTabs = 0; cTabs < cDepth; cTabs++)
				rtfbld.Tab();
			
			rtfbld.Mark();

			TargetPropLine("Name", pt.ToString(), ref rtfbld, false);
			if (pt.Success)
			{
				rtfbld.Append("Status: ");
				rtfbld.Mark();
				rtfbld.Bold();
				rtfbld.Append("Success");
				rtfbld.Unmark();
				rtfbld.AppendFormat("; attempts {0}/{1}", pt.Successes, pt.Attempts); 
			}
			else
			{
				rtfbld.Append("Status: ");
				rtfbld.Bold();
				rtfbld.Color(RTFBuilder.EColor.Red);
				rtfbld.Append("Failed");
			}

			rtfbld.Unmark();
			rtfbld.NewLine();

			if (pt.Success)
			{
				foreach (PingTarget ptChild in pt.Branches)
				{
					AppendRemoteCollectionTarget(ptChild, ref rtfbld, cDepth + 1);
				}
			}
		}

		/// <summary>
		/// Read-only when running or for remote targets; returns true only when the user pressed OK
		/// on an editable dialog. A new target not yet attached has no collection and borrows the
		/// wrapper's.
		/// </summary>
		bool HandleTargetEdit(TreeNode tnd)
		{
			PingTarget	pt		= tnd.Tag as PingTarget;
			if (pt == null)
				return false;

			string		sError	= null;
			bool		bChanged	= false;
			try
			{
				bool		bReadOnly	= Running || pt.IsRemote;

				PingCollection	pngCollParent	= pt.Collection;
				if (pngCollParent == null)
					pngCollParent = Wrapper.Collection;

				using (FormTargetEdit frmEdit = new FormTargetEdit(pt, pngCollParent, !bReadOnly))
				{
					if (frmEdit.ShowDialog(this) == DialogResult.OK)
					{
						Dirty = !bReadOnly;
						bChanged = !bReadOnly;
					}
				}

                ReconstructTree();
                HandleTargetSelection(pt);
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Target Properties Error");
			}
			HandleActivation();

			return bChanged;
		}

		/// <summary>
		/// Shows the remote copy read-only, and only while idle.
		/// </summary>
		private void HandleRemoteCollectionProperties(PingTarget pt)
		{
			if (State != EState.Idle || pt == null || !pt.HasRemoteCollection)
				return;

			using (FormCollectionProperties frmProp = new FormCollectionProperties(pt.RemoteCollection, true))
			{
				frmProp.ShowDialog(this);
			}
		}

		/// <summary>
		/// Editable while idle, read-only while running.
		/// </summary>
		private void HandleCollectionProperties()
		{
			if (Collection == null || (State != EState.Idle && State != EState.Running))
				return;

			string	sError	= null;
			try
			{
				bool			bReadOnly	= State == EState.Running;
				using (FormCollectionProperties frmProp = new FormCollectionProperties(Collection, bReadOnly))
				{
					frmProp.ShowDialog(this);
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Collection Properties Error");
			}
			HandleActivation();
		}

		/// <summary>
		/// New repository settings take effect when the server next starts; a running server only
		/// triggers a warning.
		/// </summary>
		private void HandleApplicationConfiguration()
		{
			string		sError	= null;
			try
			{
				using (FormConfig frmConfig = new FormConfig())
				{
					frmConfig.Type = eRepositoryType;
					frmConfig.SqlConnection = sSqlConnection;
					frmConfig.WebBinding = sWebBinding;
					frmConfig.WebConnection = sWebConnection;

					if (frmConfig.ShowDialog(this) == DialogResult.OK)
					{
						eRepositoryType		= frmConfig.Type;
						sWebConnection		= frmConfig.WebConnection;
						sWebBinding			= frmConfig.WebBinding;
						sSqlConnection		= frmConfig.SqlConnection;

						if (Server != null && Server.Started())
							ShowMessageBox("Collection server must be stopped and restarted for changes to take effect.", "Configuration Warning");
					}
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Application Configuration Error");
			}
			HandleActivation();
		}

		private void StartHelpBrowser()
		{
			BrowserHelper.BrowseFile(browserPreferred, Path.Combine(HelpDirectory, "default.htm"));
		}

		private void HandleHelpAbout()
		{
			FormAbout		frmAbout	= new FormAbout();
			frmAbout.ShowDialog(this);
		}

		/// <summary>
		/// bEnumerate adds every GUID in the server's storage to the message; cmsAutoClose is
		/// passed on to the message form.
		/// </summary>
		private void HandleHelpShowServerStatus(bool bEnumerate, int cmsAutoClose)
		{
			FormUIMessage.UIDetails	uidet	= new FormUIMessage.UIDetails();
			uidet.sCheckboxMessage			= null;
			uidet.bShowCheckbox				= false;
			uidet.sDialogCaption			= "PingView Server Status";

			StringBuilder	sbldMsg			= new StringBuilder();

			if (Collection == null)
			{
				sbldMsg.Append("No collection.");
			}
			else if (!ServerEnabled)
			{
				sbldMsg.Append("Server is not configured.");
			}
			else if (Server == null)
			{
				sbldMsg.Append("Server configured but not active");
			}
			else
			{
				sbldMsg.AppendFormat("Server configured and active. State is {0}.", (Server.Started() ? "running" : "stopped"));
				if (Collection == null)
					sbldMsg.Append("\r\nNo collection is loaded.");
				sbldMsg.AppendFormat("\r\nPassword is '{0}', port number is {1}", Server.Password, Server.Port);
				sbldMsg.AppendFormat("\r\nRemote requests are {0}.", (Server.IsEnabled(TcpBase.EServerCommand.FetchCollection) ? "enabled" : "disabled"));
				sbldMsg.AppendFormat("\r\nCollection storage is {0}.", (Server.IsEnabled(TcpBase.EServerCommand.StoreCollection) ? "enabled" : "disabled"));
				sbldMsg.AppendFormat("\r\nRemote clients {0} query all collection GUIDs.", (Server.IsEnabled(TcpBase.EServerCommand.AllGuids) ? "may" : "may not"));
				sbldMsg.AppendFormat("\r\nRemote clients {0} remove specific collection GUIDs.", (Server.IsEnabled(TcpBase.EServerCommand.ClearCollection) ? "may" : "may not"));
				sbldMsg.AppendFormat("\r\nRemote clients {0} prune stale collections.", (Server.IsEnabled(TcpBase.EServerCommand.Prune) ? "may" : "may not"));
				if (bEnumerate)
				{
					List<Guid>				loGuids	= Server.Storage.AllGuids();
					if (loGuids != null)
					{
						sbldMsg.Append("\r\nGuids in storage:");
						foreach (Guid guid in loGuids)
						{
							sbldMsg.AppendFormat("\r\n\t{0}", guid);
						}
					}
				}

				if (IsDebug && Collection != null)
				{
					sbldMsg.AppendFormat("\r\n\r\n(Collection password is '{0}', collection port number is {1})", Collection.RemotePassword, Collection.RemotePort);
					sbldMsg.AppendFormat("\r\n(Current collection specifies remote requests are {0}.)", (Collection.EnableRemote ? "enabled" : "disabled"));
					sbldMsg.AppendFormat("\r\n(Current collection specifies collection storage is {0}.)", (Collection.EnableRemoteStorage ? "enabled" : "disabled"));
					bool	bSync	= ServerAndCollectionInSync();
					sbldMsg.AppendFormat("\r\n(Server specifications {0} collection specifications.)", (bSync ? "match" : "DO NOT MATCH"));
				}
			}

			uidet.sMessage = sbldMsg.ToString();
			using (FormUIMessage frmMsg = new FormUIMessage(uidet, cmsAutoClose))
			{
				frmMsg.ShowDialog(this);
			}
		}

		/// <summary>
		/// Compares the collection's server settings with the live server. &amp;&amp; binds tighter
		/// than ||, so with no server the two count as in sync when neither remote feature is
		/// enabled, or when not running.
		/// </summary>
		bool ServerAndCollectionInSync()
		{
			bool	bSync	= false;

			if (Collection == null)
				bSync = Server == null;
			else if (Server == null)
				bSync = !Collection.EnableRemote && !Collection.EnableRemoteStorage || !Running;
			else
			{
				bSync = Collection.RemotePassword == Server.Password;
				bSync = bSync && Collection.RemotePort == Server.Port;
				bSync = bSync && Collection.EnableRemote == Server.IsEnabled(TcpBase.EServerCommand.FetchCollection);
				bSync = bSync && Collection.EnableRemoteStorage == Server.IsEnabled(TcpBase.EServerCommand.StoreCollection);
			}

			return(bSync);
		}

		/// <summary>
		/// The answer is stored in the configuration, so the dialog keeps appearing until it is
		/// accepted once.
		/// </summary>
		protected bool HandleEULA()
		{
			bool		bAccepted	= CurrentConfiguration.HasUserAcceptedEULA;
			if (!bAccepted)
			{
				using (FormEula frm = new FormEula())
				{
					CurrentConfiguration.HasUserAcceptedEULA = frm.ShowDialog(this) == DialogResult.OK;
					bAccepted = CurrentConfiguration.HasUserAcceptedEULA;
				}
			}
			return(bAccepted);
		}

		#endregion

		#region Configuration handling methods

		private Configurator CurrentConfiguration
		{
			get;
			set;
		}

		/// <summary>
		/// Zero in any geometry value means not saved and keeps the designer value. A second
		/// instance reads only geometry, UI options and browser, and an unavailable saved browser
		/// falls back to IE.
		/// </summary>
		protected void GetConfiguration()
		{
			CurrentConfiguration			= Configurator.Load();
			Configurator	cnf				= CurrentConfiguration;
			if (cnf == null)
				throw new ApplicationException("Unable to load/create configuration file");

			int			cTreeWidth				= cnf.TreeWidth;
			int			cX						= cnf.FormWidth;
			int			cY						= cnf.FormHeight;
			int			iLocX					= cnf.LocationX;
			int			iLocY					= cnf.LocationY;
			uiOptions							= cnf.UIOptions;

			if (bSingleInstance)
			{
				bAutosave						= cnf.Autosave;
				bAutoload						= cnf.Autoload;
				bAutostart						= cnf.Autostart;
				bAutoscan						= cnf.Autoscan;
				bAutolog						= cnf.Autolog;
				bLogging						= cnf.Logging;
				bWizardRunOnce					= cnf.WizardRunOnce;
				bAutostartListener				= cnf.AutostartListener;
				bLogAll							= cnf.LogAllFailures;
				IsTesting							= cnf.Testing;
				bStartMinimized					= cnf.StartMinimized;
				bMinimizeToIcon					= cnf.MinimizeToIcon;
				bAllowDragDrop					= cnf.AllowDragDrop;
				bMonitorRemote					= cnf.MonitorRemote;
				sfnListenerLogFile				= nullIfEmpty(cnf.ListenerLogFileName);
				sfnCollectionLast				= nullIfEmpty(cnf.CollectionFileName);
				sfnLog							= nullIfEmpty(cnf.LogFileName);
				eRepositoryType					= cnf.RepositoryType;
				sSqlConnection					= nullIfEmpty(cnf.RepositorySqlConnection);
				sWebConnection					= nullIfEmpty(cnf.RepositoryWebConnection);
				sWebBinding						= nullIfEmpty(cnf.RepositoryWebBinding);
			}
			browserPreferred					= cnf.Browser;
			if (BrowserHelper.GetBrowserCommand(browserPreferred) == null)
				browserPreferred = BrowserHelper.EBrowser.IE;

			SuspendLayout();
			if (iLocX != 0)
				Left = iLocX;
			if (iLocY != 0)
				Top = iLocY;
			if (cX != 0)
				Width = cX;
			if (cY != 0)
				Height = cY;
			if (cTreeWidth != 0)
				panelLeft.Width = cTreeWidth;
			ResumeLayout();
		}

		/// <summary>
		/// Geometry is saved only in the Normal window state, so a minimized or maximized session
		/// keeps the last normal size. A second instance saves only geometry, browser and UI
		/// options, and a failed save throws.
		/// </summary>
		protected void SetConfiguration()
		{
			Configurator	cnf				= CurrentConfiguration;
	
			if(WindowState == FormWindowState.Normal )
            {
				cnf.TreeWidth					= panelLeft.Width;
				cnf.FormWidth					= this.Width;
				cnf.FormHeight					= this.Height;

				if (WindowState == FormWindowState.Normal)
				{
					cnf.LocationX					= Left;
					cnf.LocationY					= Top;
				}
			}

			if (bSingleInstance)
			{
				cnf.Autoload						= bAutoload;
				cnf.Autosave						= bAutosave;

				cnf.StartMinimized					= bStartMinimized;
				cnf.AllowDragDrop					= bAllowDragDrop;
				cnf.MinimizeToIcon					= bMinimizeToIcon;
				cnf.Autostart						= bAutostart;
				cnf.Autoscan						= bAutoscan;
				cnf.Autolog							= bAutolog;
				cnf.Logging							= bLogging;
				cnf.AutostartListener				= bAutostartListener;
				cnf.LogAllFailures					= bLogAll;
				cnf.WizardRunOnce					= bWizardRunOnce;
				cnf.MonitorRemote					= bMonitorRemote;
				cnf.ListenerLogFileName				= sfnListenerLogFile;
				cnf.CollectionFileName				= sfnCollectionLast;
				cnf.LogFileName						= sfnLog;
				cnf.RepositoryType					= eRepositoryType;
				cnf.RepositorySqlConnection			= sSqlConnection;
				cnf.RepositoryWebConnection			= sWebConnection;
				cnf.RepositoryWebBinding			= sWebBinding;
			}

			cnf.Browser							= browserPreferred;
			cnf.UIOptions						= uiOptions;

			string		sError	= null;
			if (!cnf.Save(out sError))
				throw new ApplicationException(sError);
		}

		#endregion

		#region Test

		public static bool IsTesting
		{
			get
			{
				return(false);
			}
			set
			{
				bTest = value;
			}
		}

		/// <summary>
		/// "Other" runs the rescan dialog test.
		/// </summary>
		private void ActionTest(ETest et)
		{
			switch (et)
			{
				case ETest.WMI:
					ActionTestWMI();
	                break;

				case ETest.Graph:
					ActionTestGraph();
					break;

				case ETest.Proxies:
					ActionTestProxies();
					break;

				default:
					ActionTestDefault();
	                break;
			}
		}

		private void ActionTestDefault()
		{
			ActionTestRescanDialog();
		}

		/// <summary>
		/// Non-modal rescan dialog for testing; only while idle.
		/// </summary>
		private void ActionTestRescanDialog()
		{
			PingCollection	col		= Wrapper.Collection;
			if (col == null)
				return;

			if (Wrapper.State != EState.Idle)
				return;

			FormRescan	frmRescan	= new FormRescan(col);
			frmRescan.Show(this);
		}

		/// <summary>
		/// Blocks the UI thread for about 101 seconds, one sleep per step from 100000 down to 0 in
		/// steps of 1000, while the test server runs.
		/// </summary>
		private void ActionTestServer()
		{
			if (Collection == null)
				return;

			string		sTestError	= null;

			ControlCollectionServer	srv	= new ControlCollectionServer(Collection.RemotePassword, Collection.RemotePort, this);
			try
			{
				srv.SetLocalCollection(Collection.CollectionGuid, Collection.SaveToSanitizedString());
				srv.Start();

				for (long lTime = 100 * 1000; lTime >= 0; lTime -= 1000)
				{
					Thread.Sleep(1000);
				}

				srv.Stop();
			}
			catch (Exception exc)
			{
				sTestError = exc.Message;
			}

			if (sTestError != null)
				ShowMessageBox(sTestError, "Server Testing Failure");

			HandleActivation();
		}

		private void ActionTestMachineName()
		{
			string	sMachineName	= "TESTMACHINE";
			string	sError			= null;

			try
			{
				IPHostEntry	ipHostEntry	= Dns.GetHostEntry(sMachineName);
				if (ipHostEntry.AddressList == null || ipHostEntry.AddressList.Length < 1)
					sError = "Machine address unavailable";
				else
					ShowMessageBox(string.Format("Machine {0} is at {1}", sMachineName, ipHostEntry.AddressList[0]), "Test Result");
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
				ShowMessageBox(sError, "Test Failed");
		}

		private void ActionTestWMI()
		{
			string	sError	= null;

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				rtbxTrace.Text = WMIHelper.Enumerate(true).ToString();
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Test Function Error");
			}

			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Listens for 60 one-second sleeps on the UI thread before stopping.
		/// </summary>
		private void ActionTestListener()
		{
			string	sError	= null;

			try
			{
				TrapListener	tl	= new TrapListener();
				tl.Listen();
				for (int i = 60 * 1000; i > 0; i -= 1000)
				{
					Thread.Sleep(1000);
				}
				tl.Stop();
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Trap Listening error");
			}
		}

		/// <summary>
		/// Runs discovery over a fixed test address range and reports only errors.
		/// </summary>
		private void ActionTestDiscoverer()
		{
			IPAddress		ipStart		= IPAddress.Parse("192.168.1.1");
			IPAddress		ipEnd		= IPAddress.Parse("192.168.2.1");
			PingDiscoverer	pngd		= new PingDiscoverer(ipStart, ipEnd, null);
			string			sError		= null;

			try
			{
				pngd.Discover();
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				ShowMessageBox(sError, "Test Function Failed");
			}
		}

		/// <summary>
		/// Shows an empty graph modally.
		/// </summary>
		private void ActionTestGraph()
		{
			string		sError		= null;
			try
			{
				using (FormGraph frmGraph = new FormGraph(this))
				{
					frmGraph.ShowDialog(this);
				}
			}
			catch (Exception exc)
			{
				sError = exc.Message;
			}

			if (sError != null)
			{
				MessageBox.Show(this, sError, "Graph Test Error");
			}
		}

		/// <summary>
		/// Same as the Proxies command but refused while running and always editable.
		/// </summary>
		private void ActionTestProxies()
		{
			if (Collection == null)
				return;

			if (Running)
				return;

			using (FormProxies frmProxies = new FormProxies(Collection, false))
			{
				if (frmProxies.ShowDialog(this) == DialogResult.OK)
				{
					Dirty = true;
					if (Collection.PruneOrphanedProxiedTargets() > 0)
						ReloadTree();
				}
			}
		}

		#endregion
	}
}
