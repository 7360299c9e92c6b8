/*
 * Tests the SNMP trap listener and the forms built on it by sending real traps to the local
 * machine with the snmptrap tool. Form tests run on their own STA thread through RunOnUiThread and
 * use PumpUntil to process window messages until the expected lines show. Each test stops its
 * listeners or closes its forms before leaving, since every listener binds the same port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PingView;
using Xunit;
using ZenraTra.Net;

namespace PingView.Tests
{
    /// <summary>
    /// The listener binds UDP 162 (root), and traps are sent to it by Debian's snmptrap.
    /// </summary>
    public class TrapListenerTests
    {
        /// <summary>
        /// Every trap carries its text as one string value under this identifier.
        /// </summary>
        private const string sOid = "1.3.6.1.4.1.3955.1.1.0";

        private static void SendTrap(bool bV1, string sLine)
        {
            // The two argument forms send the same line as an SNMP v1 or v2c trap with community
            // public to 127.0.0.1.
            string sArgs = bV1
                ? "-v 1 -c public 127.0.0.1 \"\" 127.0.0.1 6 1 \"\" " + sOid + " s \"" + sLine + "\""
                : "-v 2c -c public 127.0.0.1 \"\" 1.3.6.1.4.1.3955.1 " + sOid + " s \"" + sLine + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("snmptrap", sArgs);
            psi.UseShellExecute = false;
            // The caller goes on only after the tool has exited.
            using (Process p = Process.Start(psi))
                p.WaitForExit();
        }

        /// <summary>Pumps messages on this thread until bDone holds or the seconds pass.</summary>
        private static bool PumpUntil(Func<bool> bDone, int cSeconds = 5)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(cSeconds);
            while (!bDone() && DateTime.Now < dtEnd)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // bDone is checked once more so a condition met during the last sleep still counts.
            return bDone();
        }

        /// <summary>Runs a forms test on a thread of its own, as a program's UI thread.</summary>
        private static void RunOnUiThread(ThreadStart ts)
        {
            Exception excTest = null;
            // An exception on this thread would otherwise not reach xUnit, so it is kept and
            // rethrown, wrapped, on the test thread after Join.
            Thread thr = new Thread(() => { try { ts(); } catch (Exception exc) { excTest = exc; } });
            thr.SetApartmentState(ApartmentState.STA);
            thr.Start();
            thr.Join();
            if (excTest != null)
                throw new Exception("UI thread failed", excTest);
        }

        [Fact]
        public void ListenerRaisesOneLinePerTrap()
        {
            TrapListener listener = new TrapListener();
            List<TrapListener.TrapLine> ltl = new List<TrapListener.TrapLine>();
            CountdownEvent cde = new CountdownEvent(2);
            // The list is locked in the handler in case the event is raised on another thread;
            // each call signals, so Wait returns once both traps are in.
            listener.TrapNotifyEvent += (sender, tl) => { lock (ltl) ltl.Add(tl); cde.Signal(); };
            DateTime dtStart = DateTime.Now;
            listener.Listen();
            try
            {
                SendTrap(true, "@out 127.0.0.1 1234 www.example.com 80");
                SendTrap(false, "@in 127.0.0.2 4321 www.example.org 443");
                Assert.True(cde.Wait(5000));
                // The short pause lets any extra notification arrive, so the count of two also
                // shows that each trap raises one line.
                Thread.Sleep(300);

                int iError;
                string sError;
                Assert.True(listener.Success(out iError, out sError));
                Assert.Equal(2, ltl.Count);
                // The first entry is the v1 trap, so lines come out in the order sent.
                Assert.Equal(IPAddress.Parse("127.0.0.1"), ltl[0].Host);
                Assert.Equal("@out 127.0.0.1 1234 www.example.com 80", ltl[0].Line);
                Assert.Equal("@in 127.0.0.2 4321 www.example.org 443", ltl[1].Line);
                Assert.InRange(ltl[0].TimeStamp, dtStart, DateTime.Now);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PortTakenReportsAddressInUseAndFreesOnStop()
        {
            TrapListener listenerFirst = new TrapListener();
            TrapListener listenerSecond = new TrapListener();
            int iError;
            string sError;

            listenerFirst.Listen();
            listenerSecond.Listen();
            Assert.True(listenerFirst.Success(out iError, out sError));
            // Only one listener can hold the port; the second reports error 10048, the
            // address-in-use case the test name refers to.
            Assert.False(listenerSecond.Success(out iError, out sError));
            Assert.Equal(10048, iError);

            listenerFirst.Stop();
            // Listen is called again on the instance that failed, which shows it can retry once
            // the first listener has stopped.
            listenerSecond.Listen();
            try
            {
                Assert.True(listenerSecond.Success(out iError, out sError));
            }
            finally
            {
                listenerSecond.Stop();
            }
        }

        [Fact]
        public void ListenerFormSplitsLinksysLinesAndLogsThem()
        {
            string sfnLog = Path.GetTempFileName();
            RunOnUiThread(() =>
            {
                FormListener frm = new FormListener(sfnLog, false, new ManualResetEvent(false));
                frm.Show();
                ListView lv = (ListView)frm.Controls["lvOutput"];

                // Traps arrive in order, so the shown line also tells that the first was handled.
                SendTrap(false, "no firewall line");
                SendTrap(false, "@out 127.0.0.2 1234 www.example.com 80");
                SendTrap(false, "@out 127.0.0.2 2345 www.my-site.example 443");
                // The line that doesn't start with @ makes no list row, so the two rows are the
                // two firewall lines.
                Assert.True(PumpUntil(() => lv.Items.Count > 1));

                Assert.Equal(2, lv.Items.Count);
                Func<int, string[]> columns = iItem =>
                {
                    string[] asColumns = new string[lv.Items[iItem].SubItems.Count];
                    for (int i = 0; i < asColumns.Length; i++)
                        asColumns[i] = lv.Items[iItem].SubItems[i].Text;
                    // Skips column 0 and takes the next six: sender, direction without the @,
                    // address, port, host and port.
                    return new List<string>(asColumns).GetRange(1, 6).ToArray();
                };
                Assert.Equal(new[] { "127.0.0.1", "out", "127.0.0.2", "1234", "www.example.com", "80" }, columns(0));
                Assert.Equal(new[] { "127.0.0.1", "out", "127.0.0.2", "2345", "www.my-site.example", "443" }, columns(1));
                Assert.Equal(2, frm.UniqueAddresses().Length);

                frm.Close();
            });

            // The log is read after the UI thread has ended, and it holds all three traps,
            // including the one with no list row.
            string[] asLog = File.ReadAllLines(sfnLog);
            File.Delete(sfnLog);
            Assert.Equal(3, asLog.Length);
            Assert.EndsWith("\t127.0.0.1\tno firewall line", asLog[0]);
        }

        [Fact]
        public void StartListenerAfterClosingOneStaysOpen()
        {
            RunOnUiThread(() =>
            {
                using (FormPingView frm = new FormPingView(new string[0], true))
                {
                    // The menu item is a private field, so it is read by reflection and clicked as
                    // a user would.
                    MenuItem miListener = (MenuItem)typeof(FormPingView)
                        .GetField("menuActionListener", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(frm);

                    miListener.PerformClick();
                    // The second click closes the listener the first opened, leaving the item
                    // unchecked.
                    miListener.PerformClick();
                    Assert.False(miListener.Checked);

                    miListener.PerformClick();
                    // The main form's timer runs every 500 ms; let it tick a few times.
                    PumpUntil(() => !miListener.Checked, 2);
                    Assert.True(miListener.Checked);

                    // The last click closes the listener so its port is free for the other tests.
                    miListener.PerformClick();
                }
            });
        }
    }
}
