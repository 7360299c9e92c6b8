/*
 * Drives the program's forms without a user: collection properties, target edit, the main window's
 * target tree, walking the tree for failures, graph windows, the log viewer and a folder watcher.
 * Private fields and handlers are reached by reflection through Get and Call, and Click calls a
 * handler the way the form's own event would. Tests that need the main window build it on a new
 * STA thread through OnWindowThread and load their collection into it with SwitchPingCollection.
 * The other forms are created and disposed on the test thread, and most are never shown, so their
 * Load handler is called by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PingView;
using Xunit;
using ZenraTra.Forms;

// Mono's Windows Forms and libgdiplus are not safe to drive from several test threads at once
// (fonts crash the test host), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PingView.Tests
{
    public class ScreensTests
    {
        #region Helpers

        /// <summary>
        /// Instance members of any visibility; static members are left out, so Get and Call reach
        /// only instance fields and methods.
        /// </summary>
        const BindingFlags bfAll = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// A misspelt field name makes GetField return null, and the call then throws
        /// NullReferenceException.
        /// </summary>
        static T Get<T>(object o, string sField)
        {
            return (T)o.GetType().GetField(sField, bfAll).GetValue(o);
        }

        /// <summary>
        /// Picks the first method with that name and the same argument count, so overloads
        /// differing only in parameter types are not told apart; with no match mi is null and
        /// Invoke throws.
        /// </summary>
        static object Call(object o, string sMethod, params object[] aoArgs)
        {
            MethodInfo mi = Array.Find(o.GetType().GetMethods(bfAll),
                m => m.Name == sMethod && m.GetParameters().Length == aoArgs.Length);
            try
            {
                return mi.Invoke(o, aoArgs);
            }
            catch (TargetInvocationException exc)
            {
                // Rethrows the handler's own exception so assertions and test output show it
                // instead of the reflection wrapper.
                throw exc.InnerException;
            }
        }

        /// <summary>
        /// Passes the form as sender and EventArgs.Empty, as a click or Load event would.
        /// </summary>
        static void Click(Form frm, string sHandler)
        {
            Call(frm, sHandler, frm, EventArgs.Empty);
        }

        /// <summary>
        /// The main window names the thread it is built on, which can be done once per thread, so
        /// each window test gets an STA thread of its own; a hang fails the test.
        /// </summary>
        static void OnWindowThread(Action act)
        {
            // Captured on the window thread and rethrown wrapped on the test thread, since an
            // exception escaping a plain thread would end the whole process instead of failing one
            // test.
            Exception excThread = null;
            Thread thrd = new Thread(() =>
            {
                try { act(); }
                catch (Exception exc) { excThread = exc; }
            });
            // Windows Forms needs a single-threaded apartment for the controls it builds.
            thrd.SetApartmentState(ApartmentState.STA);
            thrd.Start();
            // A hung window thread is left running; only the Join times out and fails the test.
            Assert.True(thrd.Join(60000), "window thread hung");
            if (excThread != null)
                throw new Exception("window thread failed", excThread);
        }

        static FormPingView MakeWindow(PingCollection pngColl)
        {
            FormPingView frm = new FormPingView(new string[0], false);
            // Loads the test's collection into the window, with null as the second argument, so
            // the tree shows exactly these targets.
            Call(frm, "SwitchPingCollection", pngColl, null);
            return frm;
        }

        static TreeNode Node(FormPingView frm, PingTarget pt)
        {
            // Searches from the tree's top-level nodes through the window's own FindTargetNode; a
            // null result means the target has no node.
            return (TreeNode)Call(frm, "FindTargetNode", Get<TreeView>(frm, "tvTargets").Nodes, pt);
        }

        #endregion

        /// <summary>
        /// Sets every field on the properties form, presses OK, then checks the live collection, a
        /// save and load round trip, and that a saved value shows again in a new form.
        /// </summary>
        [Fact]
        public void CollectionPropertiesApplySaveAndReopen()
        {
            PingCollection pngColl = PingCollection.Create();
            // Cleared first so the later assertion proves that OK set Dirty.
            pngColl.Dirty = false;
            string sFile = Path.Combine(Path.GetTempPath(), "pvprops" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                using (FormCollectionProperties frm = new FormCollectionProperties(pngColl, false))
                {
                    Get<NumericUpDown>(frm, "nudCycleSeconds").Value = 15;
                    Get<NumericUpDown>(frm, "nudCycleDwell").Value = 3;
                    Get<CheckBox>(frm, "ckbxDwellFailuresOnly").Checked = true;
                    Get<NumericUpDown>(frm, "nudWorkerThreads").Value = 7;
                    Get<NumericUpDown>(frm, "nudTCPTimeout").Value = 3000;
                    // 90 minutes in the form becomes a 90-minute HistoryMaximumTimeSpan in the
                    // collection.
                    Get<NumericUpDown>(frm, "nudHistoryMinutes").Value = 90;
                    Get<TextBox>(frm, "tbxScanStart").Text = "127.0.0.1";
                    Get<TextBox>(frm, "tbxScanStop").Text = "127.0.0.20";
                    Get<TextBox>(frm, "tbxDownMessage").Text = "Loopback is down";
                    Get<TextBox>(frm, "tbxSoundFailed").Text = "/tmp/failed.wav";
                    Get<TextBox>(frm, "tbxFailureScript").Text = "/tmp/failed.sh";
                    Get<CheckBox>(frm, "ckbxEnableRemote").Checked = true;
                    Get<TextBox>(frm, "tbxRemotePassword").Text = "secret77";
                    Get<NumericUpDown>(frm, "nudRemotePort").Value = 24000;
                    Get<NumericUpDown>(frm, "nudRemoteStale").Value = 300;
                    Get<CheckBox>(frm, "ckbxEnableRemoteOutgoing").Checked = true;
                    Get<TextBox>(frm, "tbxRemoteAddressOutgoing").Text = "127.0.0.1";
                    Get<NumericUpDown>(frm, "nudRemoteOutgoingPort").Value = 24001;

                    Click(frm, "butnOK_Click");
                    Assert.Equal(DialogResult.OK, frm.DialogResult);
                }
                Assert.True(pngColl.Dirty);
                Assert.Equal(15, pngColl.CycleSeconds);
                Assert.Equal(TimeSpan.FromMinutes(90), pngColl.HistoryMaximumTimeSpan);
                Assert.Equal("127.0.0.20", pngColl.ScanStopAddress);
                Assert.True(pngColl.IsRemoteOutgoingEnabled());

                pngColl.Save(sFile);
                string sError;
                // Load is given true as its second argument, and sError must stay null when
                // loading succeeds.
                PingCollection pngLoaded = PingCollection.Load(sFile, true, out sError);
                Assert.Null(sError);
                Assert.Equal(15, pngLoaded.CycleSeconds);
                Assert.Equal(3, pngLoaded.CycleDwell);
                Assert.True(pngLoaded.DwellFailuresOnly);
                Assert.Equal(7, pngLoaded.WorkerThreads);
                Assert.Equal(3000, pngLoaded.TCPTimeout);
                Assert.Equal(TimeSpan.FromMinutes(90), pngLoaded.HistoryMaximumTimeSpan);
                Assert.Equal("127.0.0.1", pngLoaded.ScanStartAddress);
                Assert.Equal("127.0.0.20", pngLoaded.ScanStopAddress);
                Assert.Equal("Loopback is down", pngLoaded.DownMessage);
                Assert.Equal("/tmp/failed.wav", pngLoaded.SoundFailed);
                Assert.Equal("/tmp/failed.sh", pngLoaded.FailureScript);
                Assert.True(pngLoaded.IsRemoteEnabled());
                Assert.Equal("secret77", pngLoaded.RemotePassword);
                Assert.Equal(24000, pngLoaded.RemotePort);
                Assert.Equal(300, pngLoaded.RemoteStorageStaleAfterSeconds);
                Assert.Equal("127.0.0.1", pngLoaded.RemoteAddressOutgoing);
                Assert.Equal(24001, pngLoaded.RemoteOutgoingPort);

                // What was saved shows again in the form.
                using (FormCollectionProperties frm = new FormCollectionProperties(pngLoaded, false))
                    Assert.Equal("Loopback is down", Get<TextBox>(frm, "tbxDownMessage").Text);
            }
            finally
            {
                File.Delete(sFile);
            }
        }

        /// <summary>
        /// Three ways the collection must stay untouched: disposing the form without OK, OK on a
        /// read-only form, and StoreFields failing on a bad scan start address.
        /// </summary>
        [Fact]
        public void CollectionPropertiesCancelReadOnlyAndBadAddressChangeNothing()
        {
            PingCollection pngColl = PingCollection.Create();
            pngColl.Dirty = false;

            using (FormCollectionProperties frm = new FormCollectionProperties(pngColl, false))
            {
                Get<NumericUpDown>(frm, "nudCycleSeconds").Value = 99;
                Get<TextBox>(frm, "tbxDownMessage").Text = "changed";
            }
            // 30 seconds and the down message are the values PingCollection.Create leaves, and
            // disposing without OK keeps them and leaves Dirty false.
            Assert.Equal(30, pngColl.CycleSeconds);
            Assert.Equal("NETWORK IS DOWN", pngColl.DownMessage);
            Assert.False(pngColl.Dirty);

            // true opens the form read-only: OK is hidden and the fields disabled, and even
            // calling the OK handler directly must store nothing.
            using (FormCollectionProperties frm = new FormCollectionProperties(pngColl, true))
            {
                Assert.False(Get<Button>(frm, "butnOK").Visible);
                Assert.False(Get<NumericUpDown>(frm, "nudCycleSeconds").Enabled);
                Get<NumericUpDown>(frm, "nudCycleSeconds").Value = 99;
                Click(frm, "butnOK_Click");
            }
            Assert.Equal(30, pngColl.CycleSeconds);
            Assert.False(pngColl.Dirty);

            using (FormCollectionProperties frm = new FormCollectionProperties(pngColl, false))
            {
                Get<NumericUpDown>(frm, "nudCycleSeconds").Value = 99;
                Get<TextBox>(frm, "tbxScanStart").Text = "127.0.0.x";
                // StoreFields returns an error text naming the scan start field, and the 99 typed
                // into the cycle field before it must not reach the collection.
                string sError = (string)Call(frm, "StoreFields");
                Assert.Contains("scan start", sError);
            }
            Assert.Equal(30, pngColl.CycleSeconds);
            Assert.False(pngColl.Dirty);
        }

        /// <summary>
        /// The form is never shown, so its Load handler is called by hand before the fields are
        /// filled.
        /// </summary>
        [Fact]
        public void TargetEditStoresItsFieldsIntoTheTarget()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = pngColl.MakeTarget();
            using (FormTargetEdit frm = new FormTargetEdit(pt, pngColl, true))
            {
                Click(frm, "FormTargetEdit_Load");
                Get<TextBox>(frm, "tbxName").Text = "Loopback SSH";
                Get<TextBox>(frm, "tbxAddress").Text = "127.0.0.1";
                Get<TextBox>(frm, "tbxLocation").Text = "rack 1";
                // The type combo's indexes follow the EType values, so the cast selects TCP, and
                // choosing TCP fills the port box with 80.
                Get<ComboBox>(frm, "cbxType").SelectedIndex = (int)PingTarget.EType.TCP;
                Assert.Equal("80", Get<TextBox>(frm, "tbxPort").Text);

                // Picking a named port fills in its number.
                ComboBox cbxPorts = Get<ComboBox>(frm, "cbxPortNames");
                // The entry for port 22 is found by its value, not by position, so the list order
                // does not matter.
                for (int i = 0; i < cbxPorts.Items.Count; i++)
                    if (((FormTargetEdit.KnownPort)cbxPorts.Items[i]).Port == 22)
                        cbxPorts.SelectedIndex = i;
                Assert.Equal("22", Get<TextBox>(frm, "tbxPort").Text);

                Get<NumericUpDown>(frm, "nudPings").Value = 2;
                Get<CheckBox>(frm, "ckbxVital").Checked = true;
                Get<CheckBox>(frm, "ckbxIgnore").Checked = true;
                TextBox tbxMgmt = Get<TextBox>(frm, "tbxMgmt");
                // Enter and Leave are raised around the edit as a user tabbing through the box
                // would raise them.
                Click(frm, "tbxMgmt_Enter");
                tbxMgmt.Text = "http://127.0.0.1:8022/admin";
                Click(frm, "tbxMgmt_Leave");

                Click(frm, "butnOK_Click");
            }

            Assert.Equal("Loopback SSH", pt.Name);
            Assert.Equal("127.0.0.1", pt.Address);
            Assert.Equal("rack 1", pt.Location);
            Assert.Equal(PingTarget.EType.TCP, pt.Type);
            Assert.Equal(22, pt.Port);
            Assert.Equal(2, pt.Pings);
            Assert.True(pt.Vital);
            Assert.True(pt.Ignore);
            Assert.Equal("http://127.0.0.1:8022/admin", pt.ManagementURL);
        }

        [Fact]
        public void TargetEditRefusesAnUnresolvableNameAndIsReadOnlyWhenAsked()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = pngColl.MakeTarget("127.0.0.1", "loop", 1);
            using (FormTargetEdit frm = new FormTargetEdit(pt, pngColl, true))
            {
                Click(frm, "FormTargetEdit_Load");
                // A label over 63 characters fails in the resolver, so no query leaves the machine.
                Get<TextBox>(frm, "tbxAddress").Text = new string('x', 64) + ".invalid";
                // The error text comes back through an out parameter, which reflection writes into
                // this array slot; the same array is reused for the second call.
                object[] aoArgs = new object[] { null };
                Assert.False((bool)Call(frm, "HandleValidatingNewIPAddress", aoArgs));
                Assert.Equal("Unknown host name", aoArgs[0]);

                Get<TextBox>(frm, "tbxAddress").Text = "127.0.0.2";
                // A literal IPv4 address needs no lookup and is accepted.
                Assert.True((bool)Call(frm, "HandleValidatingNewIPAddress", aoArgs));
            }

            // Read-only turns off the controls that are showing.
            using (FormTargetEdit frm = new FormTargetEdit(pt, pngColl, false))
            {
                // false as the last argument opens the form read-only; showing it raises Load,
                // after which OK and the name box are disabled and Cancel stays usable.
                frm.Show();
                Assert.False(Get<Button>(frm, "butnOK").Enabled);
                Assert.False(Get<TextBox>(frm, "tbxName").Enabled);
                Assert.True(Get<Button>(frm, "butnCancel").Enabled);
            }
        }

        /// <summary>
        /// Pressing OK without edits must not overwrite the MAC address stored on the target.
        /// </summary>
        [Fact]
        public void TargetEditKeepsTheStoredMacWhenOkIsPressedWithoutChanges()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = pngColl.MakeTarget("127.0.0.1", "loop", 1);
            pt.MACAddress = "00-11-22-33-44-55";
            using (FormTargetEdit frm = new FormTargetEdit(pt, pngColl, true))
            {
                Click(frm, "FormTargetEdit_Load");
                Click(frm, "butnOK_Click");
            }
            Assert.Equal("00-11-22-33-44-55", pt.MACAddress);
        }

        [Fact]
        public void TargetEditStoresTheServerGuidIntoTheTargetItFills()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = pngColl.MakeTarget("127.0.0.2", "server", 1);
            pt.Type = PingTarget.EType.PingViewServer;
            Guid guid = Guid.NewGuid();
            using (FormTargetEdit frm = new FormTargetEdit(pt, pngColl, true))
            {
                Click(frm, "FormTargetEdit_Load");
                Get<TextBox>(frm, "tbxGuid").Text = guid.ToString();
                // Perform Test fills a new target this way, and must leave the edited one alone.
                PingTarget ptTest = pngColl.MakeTarget();
                // Call matches by argument count, so this picks the one-argument StoreFields that
                // fills the given target.
                Call(frm, "StoreFields", ptTest);
                Assert.Equal(guid, ptTest.RemoteGuid);
                Assert.Equal(Guid.Empty, pt.RemoteGuid);
            }
        }

        /// <summary>
        /// Builds A and B at the top level and nests D under C under A, then promotes C, drops it
        /// on B and on empty space, and deletes it, checking model and tree after each step.
        /// </summary>
        [Fact]
        public void TreeAddPromoteReparentAndDelete()
        {
            OnWindowThread(() =>
            {
                PingCollection pngColl = PingCollection.Create();
                PingTarget ptA = pngColl.MakeTarget("127.0.0.1", "A", 1);
                pngColl.Add(ptA);
                PingTarget ptB = pngColl.MakeTarget("127.0.0.2", "B", 1);
                pngColl.Add(ptB);
                using (FormPingView frm = MakeWindow(pngColl))
                {
                    // Add under a target, as HandleAddTarget does once the edit is accepted.
                    PingTarget ptC = pngColl.MakeTarget("127.0.0.3", "C", 1);
                    ptA.Add(ptC);
                    PingTarget ptD = pngColl.MakeTarget("127.0.0.4", "D", 1);
                    ptC.Add(ptD);
                    // The targets were added straight to the model, so the tree is rebuilt from it
                    // before their nodes are looked up.
                    Call(frm, "ReloadTree");
                    Assert.Same(ptA, ptC.Parent);

                    // Promoting moves C from under A to the top level and marks the collection
                    // dirty.
                    Call(frm, "HandleTargetPromote", Node(frm, ptC));
                    Assert.Null(ptC.Parent);
                    Assert.True(pngColl.Branches.Contains(ptC));
                    Assert.False(ptA.Branches.Contains(ptC));
                    Assert.True(pngColl.Dirty);

                    // Dropped on another target, then on empty space (the root).
                    Call(frm, "HandleTargetDragDrop", Node(frm, ptB), Node(frm, ptC));
                    // The drop target is passed first and the dragged node second; D moves along
                    // with C, and D's node now sits under C's node.
                    Assert.Same(ptB, ptC.Parent);
                    Assert.Same(ptC, ptD.Parent);
                    Assert.Equal("C", Node(frm, ptD).Parent.Text);
                    // A null drop target puts C back at the top level.
                    Call(frm, "HandleTargetDragDrop", null, Node(frm, ptC));
                    Assert.Null(ptC.Parent);
                    Assert.False(ptB.Branches.Contains(ptC));

                    // Deleting acts on the selected node; C goes with D under it, leaving only A
                    // and B as top-level nodes.
                    Get<TreeView>(frm, "tvTargets").SelectedNode = Node(frm, ptC);
                    Call(frm, "HandleDeleteTarget");
                    Assert.False(pngColl.Branches.Contains(ptC));
                    Assert.Null(Node(frm, ptC));
                    Assert.Null(Node(frm, ptD));
                    Assert.Equal(2, Get<TreeView>(frm, "tvTargets").Nodes.Count);
                }
            });
        }

        /// <summary>
        /// Builds a tree by hand: up (vital, succeeded) holds failed, which holds never (vital, no
        /// attempt), followed at the top by vital failed and last.
        /// </summary>
        [Fact]
        public void FindWalksFailedAndVitalTargets()
        {
            PingCollection pngColl = PingCollection.Create();
            TreeView tv = new TreeView();
            // Attempts is set to 1 only when a result is given, so the node made with null has
            // never been tried and is skipped when looking for failures.
            Func<TreeNodeCollection, string, bool?, bool, TreeNode> add = (tnc, sName, bSuccess, bVital) =>
            {
                PingTarget pt = pngColl.MakeTarget("127.0.0.1", sName, 1);
                if (bSuccess.HasValue)
                {
                    pt.Attempts = 1;
                    pt.Success = bSuccess.Value;
                }
                pt.Vital = bVital;
                TreeNode tnd = new TreeNode(sName);
                tnd.Tag = pt;
                tnc.Add(tnd);
                return tnd;
            };
            TreeNode tndUp = add(tv.Nodes, "up", true, true);
            TreeNode tndFailed = add(tndUp.Nodes, "failed", false, false);
            TreeNode tndNever = add(tndFailed.Nodes, "never", null, true);
            TreeNode tndVitalFailed = add(tv.Nodes, "vital failed", false, true);
            TreeNode tndLast = add(tv.Nodes, "last", true, false);

            // false walks every target, while true walks only vital ones.
            FormPingView.PingTreeWalker walkAll = new FormPingView.PingTreeWalker(false);
            FormPingView.PingTreeWalker walkVital = new FormPingView.PingTreeWalker(true);

            // With Unchecked the walk stops only on failed targets and does not wrap: forward from
            // up gives failed, then vital failed, then null; backward from last gives vital
            // failed, then failed, then null.
            Assert.Same(tndFailed, walkAll.Next(tndUp, CheckState.Unchecked, true));
            Assert.Same(tndVitalFailed, walkAll.Next(tndFailed, CheckState.Unchecked, true));
            Assert.Null(walkAll.Next(tndVitalFailed, CheckState.Unchecked, true));
            Assert.Same(tndVitalFailed, walkAll.Next(tndLast, CheckState.Unchecked, false));
            Assert.Same(tndFailed, walkAll.Next(tndVitalFailed, CheckState.Unchecked, false));
            Assert.Null(walkAll.Next(tndFailed, CheckState.Unchecked, false));

            // The vital walker skips failed, which is not vital, and going back from vital failed
            // finds nothing.
            Assert.Same(tndVitalFailed, walkVital.Next(tndUp, CheckState.Unchecked, true));
            Assert.Null(walkVital.Next(tndVitalFailed, CheckState.Unchecked, false));

            // Next/Previous Target visits every node, down into children and back up.
            Assert.Same(tndNever, walkAll.Next(tndFailed, CheckState.Indeterminate, true));
            // Forward from never, the deepest node under up, climbs back out to vital failed, and
            // backward from vital failed goes down to never.
            Assert.Same(tndVitalFailed, walkAll.Next(tndNever, CheckState.Indeterminate, true));
            Assert.Same(tndNever, walkAll.Next(tndVitalFailed, CheckState.Indeterminate, false));

            // A node stack goes on from the node it last returned.
            NodeStack ns = new NodeStack(tndUp);
            // Starting at up, each call returns the next node in depth-first order: failed, never,
            // then vital failed.
            Assert.Same(tndFailed, ns.Next(CheckState.Indeterminate, true));
            Assert.Same(tndNever, ns.Next(CheckState.Indeterminate, true));
            Assert.Same(tndVitalFailed, ns.Next(CheckState.Indeterminate, true));
        }

        /// <summary>
        /// Opens graphs for A and B, closes A's graph as a user would and the rest as exiting does;
        /// both graph lists must end empty and A's graph disposed.
        /// </summary>
        [Fact]
        public void GraphsReportClosingSoExitEnds()
        {
            OnWindowThread(() =>
            {
                PingCollection pngColl = PingCollection.Create();
                PingTarget ptA = pngColl.MakeTarget("127.0.0.1", "A", 1);
                pngColl.Add(ptA);
                PingTarget ptB = pngColl.MakeTarget("127.0.0.2", "B", 1);
                pngColl.Add(ptB);
                using (FormPingView frm = MakeWindow(pngColl))
                {
                    TreeView tv = Get<TreeView>(frm, "tvTargets");
                    tv.SelectedNode = Node(frm, ptA);
                    // HandleGraphTarget graphs the selected node, so the selection is set before
                    // each call.
                    Call(frm, "HandleGraphTarget");
                    tv.SelectedNode = Node(frm, ptB);
                    Call(frm, "HandleGraphTarget");
                    List<FormGraph> lstGraphs = Get<List<FormGraph>>(frm, "lstGraphs");
                    Assert.Equal(2, lstGraphs.Count);
                    // Graphs are listed in the order opened, and each title names its target.
                    Assert.Equal("Responses from 'B'", lstGraphs[1].Text);

                    // One closed by the user, the other by the exit path.
                    FormGraph frmGraphA = lstGraphs[0];
                    // Closing a graph must drop it from lstGraphs at once, so only B's remains.
                    frmGraphA.Close();
                    Assert.Single(lstGraphs);
                    Call(frm, "CloseGraphs");
                    Assert.Empty(lstGraphs);
                    Assert.Empty(Get<List<FormGraph>>(frm, "lstGraphsDispose"));
                    Assert.True(frmGraphA.IsDisposed);
                }
            });
        }

        [Fact]
        public void FolderWatcherDropsChangesWhileNobodyListens()
        {
            using (FSWatcher fsw = new FSWatcher(Path.GetTempPath()))
            {
                fsw.Enabled = true;
                // No handler is attached, so the event is raised by hand with nobody listening;
                // the test passes if no exception comes out.
                Call(fsw, "OnCreated", fsw, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetTempPath(), "new.txt"));
            }
        }

        [Fact]
        public void LogViewerShowsAndFollowsTheLogBeingWritten()
        {
            // The log path is chosen outside the window thread and deleted only after that thread
            // ends, once finally has closed the log.
            string sFile = Path.Combine(Path.GetTempPath(), "pvlog" + Guid.NewGuid().ToString("N") + ".txt");
            OnWindowThread(() =>
            {
                using (FormPingView frm = MakeWindow(PingCollection.Create()))
                {
                    try
                    {
                        Call(frm, "OpenLogFile", sFile);
                        Call(frm, "HandleViewLogFile");
                        FormViewLog frmvl = Get<FormViewLog>(frm, "frmvl");
                        // The viewer's first control is taken to be its text box.
                        TextBox tbx = (TextBox)frmvl.Controls[0];
                        Assert.Contains("Logging started.", tbx.Text);

                        Call(frm, "CloseLogFile");
                        // The tick handler is called directly instead of waiting for the timer, so
                        // the line written on closing is read at once.
                        Click(frmvl, "timer1_Tick");
                        Assert.Contains("Logging ended.", tbx.Text);
                        // The start line must end with CRLF and the next line begin with "[", so
                        // entries show on separate lines.
                        Assert.Contains("started.\r\n[", tbx.Text);
                        frmvl.Close();
                        // Closing the viewer must clear the window's reference to it.
                        Assert.Null(Get<FormViewLog>(frm, "frmvl"));
                    }
                    finally
                    {
                        // Runs again after a successful close, so the test expects closing an
                        // already closed log to be harmless; it also closes the log when an
                        // assertion fails early.
                        Call(frm, "CloseLogFile");
                    }
                }
            });
            File.Delete(sFile);
        }
    }
}
