/*
 * Runs network discovery and rescans against loopback addresses. PingDiscoverer is run directly,
 * and once more under a trace listener that stalls its thread, to check that discovery ends and
 * reports every host that answers. Rescans go through the FormRescan dialog or straight through
 * PingCollection.RescanNetwork with hand-built result tables, checking which targets are added,
 * re-addressed or left alone and which EScanResult comes back. The last tests cover the ARP MAC
 * lookup failing on loopback and the range a NICInfo computes from an address and mask.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using PingView;
using Xunit;
using ZenraTra.Net;

namespace PingView.Tests
{
    /// <summary>
    /// Discovery over loopback ranges only: every 127.0.0.x address answers a ping here.
    /// </summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Shows the rescan dialog modally and requires it to close with OK, then returns the scan
        /// result and, through tbl, the table that maps each changed PingTarget to its EUpdParams
        /// value.
        /// </summary>
        static PingCollection.EScanResult Rescan(PingCollection pngColl, out Hashtable tbl)
        {
            // As Actions > Rescan and Update Network runs it: the dialog scans and closes itself.
            using (FormRescan frmRescan = new FormRescan(pngColl))
            {
                // ShowDialog blocks until the form closes, so the results are read only after the
                // scan has finished; any result other than OK fails the test first.
                Assert.Equal(DialogResult.OK, frmRescan.ShowDialog());
                return frmRescan.GetScanResults(out tbl);
            }
        }

        [Fact]
        public void DiscoverFindsTheLoopbackHostsThatAnswer()
        {
            PingDiscoverer pngFind = new PingDiscoverer(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.3"), null);
            // Discover runs on the test thread here, so the assertions below see the state it
            // leaves when it returns.
            pngFind.Discover();

            Assert.Equal(3, pngFind.Discoveries.Count);
            for (int i = 1; i <= 3; i++)
                Assert.True(pngFind.Discoveries.ContainsKey(IPAddress.Parse("127.0.0." + i)));
            // DiscoveryActive must be cleared by the time Discover returns.
            Assert.False(pngFind.DiscoveryActive);
        }

        /// <summary>
        /// Holds up the discovering thread right after it queues the end address, until the workers
        /// have finished all the items it had queued.
        /// </summary>
        class HoldAfterQueuingTheEnd : TraceListener
        {
            /// <summary>
            /// Address text the discoverer names in its "Discover: start" trace line; seeing that
            /// line is the moment to hold the thread.
            /// </summary>
            public string sEnd;
            /// <summary>
            /// Item count matched as ", N of " in the processed line, so with 2 the text ", 2 of "
            /// matches while ", 12 of " does not.
            /// </summary>
            public int cItems;
            /// <summary>
            /// Set from a worker thread and waited on by the discovering thread; it starts
            /// unsignalled and is never reset, so a second start line would not wait again.
            /// </summary>
            ManualResetEvent evntAllDone = new ManualResetEvent(false);
            /// <summary>
            /// Reporting thread-safety, together with Trace.UseGlobalLock turned off in the test,
            /// lets workers write trace lines while the discovering thread is blocked inside
            /// WriteLine; under the global lock they would queue behind it and the hold would only
            /// time out.
            /// </summary>
            public override bool IsThreadSafe { get { return true; } }
            /// <summary>
            /// Only whole lines are matched, so partial writes are ignored.
            /// </summary>
            public override void Write(string sMessage) { }
            public override void WriteLine(string sMessage)
            {
                // Tested before the start line, so a worker's completion line can signal the event
                // while the discovering thread waits in the other branch.
                if (sMessage.StartsWith("Discover: processed ") && sMessage.Contains(", " + cItems + " of "))
                    evntAllDone.Set();
                else if (sMessage == "Discover: start " + sEnd)
                {
                    // Bounded at 10 seconds so a missing completion line only delays discovery;
                    // the test's 20-second Join still fails if Discover never ends.
                    evntAllDone.WaitOne(10000);
                    Thread.Sleep(200);  // lets the last worker make its completion check
                }
            }
        }

        /// <summary>
        /// Forces the order in which workers finish every item, the end address included, before
        /// the discoverer moves on from queuing it; Discover must still notice that all work is
        /// done and return.
        /// </summary>
        [Fact]
        public void DiscoverEndsWhenTheEndAddressIsDoneBeforeItIsCounted()
        {
            // One address and the item that fetches the NetBIOS names.
            HoldAfterQueuingTheEnd lsnr = new HoldAfterQueuingTheEnd { sEnd = "127.0.0.1", cItems = 2 };
            // Trace listeners and the lock setting are process-wide, so the old setting is saved
            // here and restored in finally together with removing the listener.
            bool bGlobalLock = Trace.UseGlobalLock;
            Trace.UseGlobalLock = false;
            Trace.Listeners.Add(lsnr);
            try
            {
                PingDiscoverer pngFind = new PingDiscoverer(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.1"), null);
                // A thread of its own lets a hang show up as a failed Join, and the background
                // flag keeps a stuck thread from holding the process open.
                Thread thrd = new Thread(pngFind.Discover);
                thrd.IsBackground = true;
                thrd.Start();

                // 20 seconds covers the listener's 10-second hold plus its 200 ms pause with room
                // to spare.
                Assert.True(thrd.Join(20000));
                Assert.Equal(1, pngFind.Discoveries.Count);
            }
            finally
            {
                Trace.Listeners.Remove(lsnr);
                Trace.UseGlobalLock = bGlobalLock;
            }
        }

        [Fact]
        public void RescanAddsNewHostsThenReportsUnchanged()
        {
            PingCollection pngColl = PingCollection.Create();
            pngColl.Add(pngColl.MakeTarget("127.0.0.1", "one", 4));
            pngColl.IPScanStart = IPAddress.Parse("127.0.0.1");
            pngColl.IPScanStop = IPAddress.Parse("127.0.0.3");
            Hashtable tbl;

            Assert.Equal(PingCollection.EScanResult.CollectionChanged, Rescan(pngColl, out tbl));
            Assert.Equal(2, tbl.Count);
            foreach (PingTarget pt in tbl.Keys)
            {
                Assert.Equal(PingCollection.EUpdParams.Added, tbl[pt]);
                Assert.Contains(pt, pngColl.Branches.ToArray());
            }
            Assert.Equal(3, pngColl.Branches.Count);

            // Every host in the range is known by now, so the result is CollectionUnchanged with
            // an empty table and no extra branch.
            Assert.Equal(PingCollection.EScanResult.CollectionUnchanged, Rescan(pngColl, out tbl));
            Assert.Empty(tbl);
            Assert.Equal(3, pngColl.Branches.Count);
        }

        /// <summary>
        /// With IPScanStart and IPScanStop left unset the dialog still closes with OK, but the
        /// result is InvalidConfiguration and tbl is an empty table rather than null, since
        /// Assert.Empty would throw on null.
        /// </summary>
        [Fact]
        public void RescanWithoutScanRangeIsInvalidConfiguration()
        {
            PingCollection pngColl = PingCollection.Create();
            Hashtable tbl;

            Assert.Equal(PingCollection.EScanResult.InvalidConfiguration, Rescan(pngColl, out tbl));
            Assert.Empty(tbl);
        }

        [Fact]
        public void RescanFollowsAHostByItsMACAddress()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = pngColl.MakeTarget("127.0.0.9", "moved", 4);
            pt.MACAddress = "02-00-00-00-00-01";
            pngColl.Add(pt);
            pngColl.IPScanStart = IPAddress.Parse("127.0.0.1");
            pngColl.IPScanStop = IPAddress.Parse("127.0.0.9");
            PingDiscoverer.HostInfo hi = new PingDiscoverer.HostInfo(IPAddress.Parse("127.0.0.7"));
            hi.MACAddress = "02-00-00-00-00-01";
            // Keys are IPAddress values mapped to HostInfo, the same key type the first test
            // checks in Discoveries.
            Hashtable hshFound = new Hashtable();
            hshFound[hi.Address] = hi;
            Hashtable tbl;

            Assert.Equal(PingCollection.EScanResult.CollectionChanged, pngColl.RescanNetwork(hshFound, null, false, out tbl));
            Assert.Equal(PingCollection.EUpdParams.IP, tbl[pt]);
            Assert.Equal("127.0.0.7", pt.Address);
        }

        /// <summary>
        /// An empty discovery table plus one NetBIOS name: the name becomes the single new target,
        /// with the name as its address and port 139.
        /// </summary>
        [Fact]
        public void RescanAddsANetBiosNameOnce()
        {
            PingCollection pngColl = PingCollection.Create();
            pngColl.IPScanStart = IPAddress.Parse("127.0.0.1");
            pngColl.IPScanStop = IPAddress.Parse("127.0.0.3");
            List<string> lstNetBios = new List<string> { "LOOPHOST" };
            Hashtable tbl;

            Assert.Equal(PingCollection.EScanResult.CollectionChanged, pngColl.RescanNetwork(new Hashtable(), lstNetBios, false, out tbl));
            PingTarget pt = (PingTarget)Assert.Single(pngColl.Branches);
            Assert.Equal(PingCollection.EUpdParams.Added, tbl[pt]);
            Assert.Equal("LOOPHOST", pt.Address);
            Assert.Equal(139, pt.Port);

            // Passing the same name again matches the existing target, so the result is
            // CollectionUnchanged and there is still one branch.
            Assert.Equal(PingCollection.EScanResult.CollectionUnchanged, pngColl.RescanNetwork(new Hashtable(), lstNetBios, false, out tbl));
            Assert.Single(pngColl.Branches);
        }

        /// <summary>
        /// A loopback address has no ARP neighbour entry, so the lookup must return false with a
        /// null MAC, an error code other than uint.MaxValue and a message.
        /// </summary>
        [Fact]
        public void MACLookupOfAHostWithoutNeighbourEntryFails()
        {
            string sMAC, sMsg;
            uint uiError;

            Assert.False(PingCollection.GetMACAddressFromARP(IPAddress.Parse("127.0.0.1"), out sMAC, out uiError, out sMsg));
            Assert.Null(sMAC);
            Assert.NotEqual(uint.MaxValue, uiError);
            Assert.NotNull(sMsg);
        }

        [Fact]
        public void SubnetRangeSpansTheMaskedNetwork()
        {
            WMIHelper.NICInfo ni = new WMIHelper.NICInfo();
            ni.ipAddr = IPAddress.Parse("127.0.1.70");
            ni.ipSubnet = IPAddress.Parse("255.255.255.192");
            IPAddress ipStart, ipEnd;

            Assert.True(ni.SubnetRange(out ipStart, out ipEnd));
            Assert.Equal(IPAddress.Parse("127.0.1.64"), ipStart);
            Assert.Equal(IPAddress.Parse("127.0.1.127"), ipEnd);
        }
    }
}
