/*
 * Runs PingCollection monitoring cycles against loopback ICMP and TCP targets and checks the
 * per-target and collection outcome, stopping from the sleeping state, history purging and reset,
 * host name resolution, and the MTWorker pool. With CycleSeconds at 0, these tests expect Process
 * to return after one cycle on the calling thread, so results can be asserted right away. With a
 * long cycle, Process runs on its own thread and is ended by Stop. The worker test checks that
 * results come back once each on the thread that owns a control.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PingView;
using Xunit;
using ZenraTra.MT;
using ZenraTra.Net;

namespace PingView.Tests
{
    public class MonitoringTests
    {
        /// <summary>
        /// Binds port 0 so the system picks a free loopback port, reads it and releases it, leaving
        /// a port nothing listens on unless another process binds it first.
        /// </summary>
        static int ClosedPort()
        {
            TcpListener lsnr = new TcpListener(IPAddress.Loopback, 0);
            lsnr.Start();
            int iPort = ((IPEndPoint)lsnr.LocalEndpoint).Port;
            lsnr.Stop();
            return iPort;
        }

        static PingTarget AddTcp(PingCollection pngColl, string sName, int iPort)
        {
            PingTarget pt = pngColl.MakeTarget("127.0.0.1", sName, 1);
            pt.Type = PingTarget.EType.TCP;
            pt.Port = iPort;
            pngColl.Add(pt);
            return pt;
        }

        [Fact]
        public void OneCycleOverIcmpTcpAndGroup()
        {
            // A live listener gives the open TCP target a port that accepts connections; finally
            // stops it.
            TcpListener lsnr = new TcpListener(IPAddress.Loopback, 0);
            lsnr.Start();
            try
            {
                PingCollection pngColl = PingCollection.Create();
                pngColl.CycleSeconds = 0;
                PingTarget ptIcmp = pngColl.MakeTarget("127.0.0.1", "loop", 1);
                pngColl.Add(ptIcmp);
                PingTarget ptOpen = AddTcp(pngColl, "open", ((IPEndPoint)lsnr.LocalEndpoint).Port);
                PingTarget ptClosed = AddTcp(pngColl, "closed", ClosedPort());
                // Marking the closed-port target vital is what turns the collection status to
                // Failed after this cycle.
                ptClosed.Vital = true;
                // A group has an empty address, and its child is added to the group, not to the
                // collection.
                PingTarget ptGroup = pngColl.MakeTarget("", "group", 1);
                ptGroup.Type = PingTarget.EType.Group;
                pngColl.Add(ptGroup);
                PingTarget ptChild = pngColl.MakeTarget("127.0.0.1", "child", 1);
                ptGroup.Add(ptChild);

                pngColl.Process();

                Assert.Equal(PingCollection.EState.Idle, pngColl.State);
                Assert.Equal(1, pngColl.LastCycleCompleted);
                Assert.True(ptIcmp.Success);
                Assert.True(ptOpen.Success);
                Assert.False(ptClosed.Success);
                Assert.True(ptGroup.Success);
                // The child is dispatched once its group succeeds.
                Assert.True(ptChild.Success);
                // One attempt: the child is checked once, in the same cycle as its group.
                Assert.Equal(1, ptChild.Attempts);
                // A vital target down on the first cycle: Failed, not Down.
                Assert.Equal(PingCollection.EStatus.Failed, pngColl.RunningStatus);
            }
            finally
            {
                lsnr.Stop();
            }
        }

        [Fact]
        public void StopWhileSleepingEndsTheRun()
        {
            PingCollection pngColl = PingCollection.Create();
            // A 600-second cycle keeps the collection asleep after its first cycle long enough for
            // Stop to be called during the sleep.
            pngColl.CycleSeconds = 600;
            pngColl.Add(pngColl.MakeTarget("127.0.0.1", "loop", 1));

            // Process runs on its own thread because with a nonzero cycle it keeps looping until
            // stopped.
            Thread thrd = new Thread(pngColl.Process);
            thrd.Start();
            DateTime dtLimit = DateTime.Now.AddSeconds(20);
            // Polls every 20 ms for up to 20 seconds until the first cycle ends and the collection
            // reports Sleeping.
            while (pngColl.State != PingCollection.EState.Sleeping && DateTime.Now < dtLimit)
                Thread.Sleep(20);
            Assert.Equal(PingCollection.EState.Sleeping, pngColl.State);

            // Stop from another thread must wake the sleep; the 10-second Join below fails if the
            // loop waits out the 600 seconds.
            pngColl.Stop();

            Assert.True(thrd.Join(10000));
            Assert.Equal(PingCollection.EState.Idle, pngColl.State);
            // Only the first cycle completed, so Stop during the sleep started no further cycle.
            Assert.Equal(1, pngColl.LastCycleCompleted);
        }

        [Fact]
        public void HistoryOlderThanTheLimitIsPurged()
        {
            PingCollection pngColl = PingCollection.Create();
            pngColl.CycleSeconds = 0;
            // With a one-hour limit the note from two hours ago is past it and the one from 30
            // minutes ago is not.
            pngColl.HistoryMaximumTimeSpan = TimeSpan.FromHours(1);
            PingTarget pt = AddTcp(pngColl, "closed", ClosedPort());
            pt.Notes.Add(new PingNote(true, DateTime.Now.AddHours(-2), 1));
            pt.Notes.Add(new PingNote(true, DateTime.Now.AddMinutes(-30), 1));

            // After the cycle two notes remain and the first is within the hour, so the
            // two-hour-old note was removed and the failed TCP check added one.
            pngColl.Process();

            Assert.Equal(2, pt.Notes.Count);
            Assert.True(DateTime.Now - pt.Notes[0].dtEvent < TimeSpan.FromHours(1));
        }

        [Fact]
        public void IcmpResolveGivesOnlyAnIPv4Address()
        {
            IPAddress ip;
            string sErr;

            // the ICMP ping sends to IPv4 addresses only
            Assert.False(IcmpHelper.Resolve("::1", out ip, out sErr));
            Assert.NotNull(sErr);
        }

        [Fact]
        public void ResetHistoryOnStartClearsHistoryAndKeepsStatistics()
        {
            PingCollection pngColl = PingCollection.Create();
            pngColl.CycleSeconds = 0;
            // With the reset, HistoricalPings restarts from the 5 set below and counts only this
            // cycle's ping, ending at 1, while the existing note is kept and the cycle adds one,
            // for 2.
            pngColl.ResetHistoryOnStart = true;
            PingTarget pt = AddTcp(pngColl, "closed", ClosedPort());
            pt.HistoricalPings = 5;
            pt.Notes.Add(new PingNote(true, DateTime.Now.AddMinutes(-1), 1));

            pngColl.Process();

            Assert.Equal(1f, pt.HistoricalPings);
            Assert.Equal(2, pt.Notes.Count);
        }

        [Fact]
        public void AHostNameAddressResolvesToItsIPv4Address()
        {
            PingCollection pngColl = PingCollection.Create();
            // A host name as the address: GetIPAddress must give the IPv4 loopback for localhost,
            // not ::1.
            PingTarget pt = pngColl.MakeTarget("localhost", "by name", 1);

            Assert.Equal(IPAddress.Parse("127.0.0.1"), pt.GetIPAddress());
        }

        /// <summary>
        /// Minimal pending and done items carrying an index, so each done item can be traced back
        /// to the item that produced it.
        /// </summary>
        class Item : MTDelegatedPendingItem { public int i; }
        class Done : MTDelegatedDoneItem { public int i; }

        [Fact]
        public void WorkerDeliversEveryDoneItemOnceOnTheNotifyThread()
        {
            const int cItems = 200;
            // Counts deliveries per index; every slot must end at exactly 1, so a lost or doubled
            // delivery fails.
            int[] acSeen = new int[cItems];
            int cDone = 0;
            bool bOtherThread = false;
            Thread thrdTest = Thread.CurrentThread;

            using (Control ctrl = new Control())
            {
                // CreateControl gives the control a window handle on the test thread, which is the
                // thread each done callback is then expected to run on.
                ctrl.CreateControl();
                // The first delegate turns a pending item into a done item; the second counts each
                // done item and notes if it ran on any thread but the test thread.
                MTWorker<Item, Done> wrkr = new MTWorker<Item, Done>(
                    it => new Done { i = it.i },
                    dn => { acSeen[dn.i]++; cDone++; bOtherThread |= Thread.CurrentThread != thrdTest; },
                    4, ctrl);
                wrkr.Start();
                for (int i = 0; i < cItems; i++)
                    wrkr.PutPending(new Item { i = i });

                DateTime dtLimit = DateTime.Now.AddSeconds(20);
                // Application.DoEvents pumps this thread's messages so deliveries posted to it
                // actually run; without pumping cDone would never reach 200 and the loop would end
                // only at the 20-second limit.
                while (cDone < cItems && DateTime.Now < dtLimit)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                wrkr.Stop();
                // One more pump after Stop runs any delivery still queued, so a late duplicate
                // would still show up in acSeen.
                Application.DoEvents();
            }

            Assert.All(acSeen, c => Assert.Equal(1, c));
            Assert.False(bOtherThread);
        }
    }
}
