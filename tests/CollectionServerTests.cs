/*
 * Runs CollectionServer and CollectionClient against each other over loopback, with a
 * CollectionDictionary as the server's store. xUnit builds a fresh instance for every test, so
 * each test gets its own store, free port and started server, and xUnit calls Dispose afterwards
 * to stop that server. Tests drive commands through new clients and then read the store directly,
 * so they check what the server really kept as well as what the client reports. The later tests
 * check subclassed and window-bound servers, and BinaryBuffer and TcpBase field encoding, without
 * a server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PingView;
using Xunit;
using ZenraTra.Net;

namespace PingView.Tests
{
    /// <summary>
    /// CollectionServer and CollectionClient over loopback with an in-memory CollectionDictionary
    /// store, as two PingView instances talk to each other.
    /// </summary>
    public class CollectionServerTests : IDisposable
    {
        /// <summary>
        /// The password the fixture server expects; tests pass other strings to provoke refusal.
        /// </summary>
        private const string sPassword = "test password";
        /// <summary>
        /// Read directly by the tests to confirm what the server stored, cleared or pruned.
        /// </summary>
        private readonly CollectionDictionary store = new CollectionDictionary();
        private readonly CollectionServer srv;
        private readonly int iPort;

        public CollectionServerTests()
        {
            iPort = FreePort();
            srv = new CollectionServer(store, sPassword, iPort);
            srv.PendingPollMS = 20;
            // Every command is accepted unless a test narrows this, as DisabledCommandRefused
            // does.
            srv.Enable = CollectionServer.EEnable.EnableAll;
            Assert.True(srv.Start());
        }

        public void Dispose()
        {
            srv.Stop();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port; stopping the listener frees it for
        /// the server to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int iFree = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            return iFree;
        }

        /// <summary>
        /// Each call makes a new client, so every command in a test goes over its own connection.
        /// </summary>
        private CollectionClient Client(string sPass)
        {
            return new CollectionClient("127.0.0.1", sPass, iPort);
        }

        [Fact]
        public void StoreThenFetchCollection()
        {
            Guid guid = Guid.NewGuid();
            string sXml = "<PingCollection>" + new string('x', 5000) + "</PingCollection>";
            string sErr;

            Assert.True(Client(sPassword).StoreCollection(guid, sXml, out sErr), sErr);
            // The guid just stored is the only one in the fresh store.
            Assert.Equal(new[] { guid }, Client(sPassword).AllGuids(out sErr));

            StoredCollection strc = Client(sPassword).RequestStoredCollection(guid, out sErr);
            Assert.NotNull(strc);
            Assert.Equal(sXml, strc.Collection);
            // The stored address is where the request came from, here loopback because the client
            // connected to 127.0.0.1.
            Assert.Equal(IPAddress.Loopback, strc.Address);

            // an unknown guid is refused with the server's reason
            Assert.Null(Client(sPassword).RequestStoredCollection(Guid.NewGuid(), out sErr));
            // The refusal reason reaches the client through sErr.
            Assert.Contains("LocalCollectionUnavailable", sErr);
        }

        [Fact]
        public void EmptyGuidFetchesLocalCollection()
        {
            Guid guid = Guid.NewGuid();
            string sErr;
            // Guid.Empty asks for the server's local collection rather than a stored one.
            srv.SetLocalCollection(guid, "<local/>");

            StoredCollection strc = Client(sPassword).RequestStoredCollection(Guid.Empty, out sErr);
            Assert.Equal("<local/>", strc.Collection);

            srv.ResetLocalCollection();
            // After the reset the store holds no guids, so the local collection leaves nothing
            // behind in it.
            Assert.Empty(store.AllGuids());
        }

        [Fact]
        public void WrongPasswordRefused()
        {
            Guid guid = Guid.NewGuid();
            string sErr;
            Assert.True(Client(sPassword).StoreCollection(guid, "<a/>", out sErr), sErr);

            Assert.False(Client("wrong").StoreCollection(Guid.NewGuid(), "<b/>", out sErr));
            Assert.Contains("InvalidPassword", sErr);
            Assert.Null(Client("wrong").RequestStoredCollection(guid, out sErr));
            Assert.Contains("InvalidPassword", sErr);
            // The store still holds only the first guid, so the refused store wrote nothing.
            Assert.Equal(new[] { guid }, store.AllGuids());
        }

        [Fact]
        public void DisabledCommandRefused()
        {
            string sErr;
            // Only fetching stays enabled; storing and listing guids must now be refused.
            srv.Enable = CollectionServer.EEnable.FetchCollection;

            Assert.False(Client(sPassword).StoreCollection(Guid.NewGuid(), "<a/>", out sErr));
            Assert.Contains("UnacceptableCommand", sErr);
            Assert.Null(Client(sPassword).AllGuids(out sErr));
            Assert.Contains("UnacceptableCommand", sErr);
            Assert.Empty(store.AllGuids());
        }

        [Fact]
        public void PruneAndClear()
        {
            Guid guidStale = Guid.NewGuid();
            Guid guidKept = Guid.NewGuid();
            Guid guidCleared = Guid.NewGuid();
            string sErr;
            // Stored straight into the store so its time can be set an hour back; collections
            // stored through the client get the current time.
            store.Store(new StoredCollection(guidStale, DateTime.Now.AddHours(-1), IPAddress.Loopback, "<stale/>"));
            Assert.True(Client(sPassword).StoreCollection(guidKept, "<kept/>", out sErr), sErr);
            Assert.True(Client(sPassword).StoreCollection(guidCleared, "<cleared/>", out sErr), sErr);

            Assert.True(Client(sPassword).Prune(out sErr), sErr);
            Assert.True(Client(sPassword).ClearCollection(guidCleared, out sErr), sErr);

            // Prune removed the hour-old entry but kept the fresh one, and Clear removed exactly
            // the guid it named.
            Assert.Equal(new[] { guidKept }, store.AllGuids());
        }

        /// <summary>
        /// A collection server whose first client fails to start.
        /// </summary>
        private class FirstClientFailsServer : CollectionServer
        {
            /// <summary>
            /// Counts the connections handed to InitiateClient so that only the first one fails.
            /// </summary>
            private int cClients;

            public FirstClientFailsServer(CollectionStore store, int iPort) : base(store, sPassword, iPort)
            {
            }

            /// <summary>
            /// The first accepted connection is closed and an exception thrown; every later one
            /// goes to the base class unchanged.
            /// </summary>
            protected override void InitiateClient(TcpClient client)
            {
                if (cClients++ == 0)
                {
                    client.Close();
                    throw new InvalidOperationException("client not started");
                }
                base.InitiateClient(client);
            }
        }

        [Fact]
        public void FailedClientLeavesServerServingAndStoppable()
        {
            string sErr;
            int iPortFail = FreePort();
            FirstClientFailsServer fsrv = new FirstClientFailsServer(store, iPortFail);
            fsrv.PendingPollMS = 20;
            fsrv.Enable = CollectionServer.EEnable.EnableAll;
            Assert.True(fsrv.Start());

            // This client gets the closed first connection, so its Prune fails.
            Assert.False(new CollectionClient("127.0.0.1", sPassword, iPortFail).Prune(out sErr));
            Guid guid = Guid.NewGuid();
            // The second connection is served normally, showing the throw did not stop the server
            // from accepting.
            Assert.True(new CollectionClient("127.0.0.1", sPassword, iPortFail).StoreCollection(guid, "<a/>", out sErr), sErr);
            Assert.Equal(new[] { guid }, store.AllGuids());

            // Stop runs on a task with a 5 s limit, so a hang fails the test instead of blocking
            // the run.
            Assert.True(Task.Run(() => fsrv.Stop()).Wait(5000), "Stop did not return");
            Assert.False(fsrv.Started());
        }

        [Fact]
        public void MonitorSeesEachCommandOnTheWindowThread()
        {
            string sErr;
            int iPortCtl = FreePort();
            // The test thread also creates ctrl, so events raised on this thread id count as
            // arriving on the window thread.
            int idWindow = Thread.CurrentThread.ManagedThreadId;
            List<string> lstSeen = new List<string>();
            using (Control ctrl = new Control())
            {
                // Creates the window handle on this thread; a Control needs one before calls can
                // be marshalled onto its thread.
                ctrl.CreateControl();
                ControlCollectionServer csrv = new ControlCollectionServer(sPassword, iPortCtl, ctrl);
                csrv.PendingPollMS = 20;
                csrv.Enable = CollectionServer.EEnable.EnableAll;
                csrv.ControlCommandNotifyEvent += (sender, escmd, ipa, bResult, sResult) =>
                    lstSeen.Add(string.Format("{0} {1} {2} {3}", Thread.CurrentThread.ManagedThreadId == idWindow, escmd, bResult, sResult));
                Assert.True(csrv.Start());
                try
                {
                    Guid guid = Guid.NewGuid();
                    // the server notifies once its connection closes, so each command is awaited
                    new CollectionClient("127.0.0.1", sPassword, iPortCtl).StoreCollection(guid, "<a/>", out sErr);
                    // Pumps window messages with Application.DoEvents so marshalled notifications
                    // can run on this thread, giving up after 5 s.
                    for (DateTime dtEnd = DateTime.Now.AddSeconds(5); lstSeen.Count < 1 && DateTime.Now < dtEnd; Thread.Sleep(10))
                        Application.DoEvents();
                    new CollectionClient("127.0.0.1", "wrong", iPortCtl).Prune(out sErr);
                    for (DateTime dtEnd = DateTime.Now.AddSeconds(5); lstSeen.Count < 2 && DateTime.Now < dtEnd; Thread.Sleep(10))
                        Application.DoEvents();
                    // Each entry reads: on window thread, command, result, result text; a
                    // successful store reports its guid and the wrong password gives the refusal
                    // message.
                    Assert.Equal(new[] { "True StoreCollection True " + guid, "True Prune False invalid password read from PingView Server" }, lstSeen);
                }
                finally
                {
                    csrv.Stop();
                }
            }
        }

        [Fact]
        public void ProtocolFieldsRoundTrip()
        {
            // Two non-ASCII characters check that the text survives encoding, and the padding
            // makes it several thousand characters long.
            string sXml = "<PingCollection>\u00e9\u4e2d" + new string('x', 3000) + "</PingCollection>";
            byte[] abGuid = Guid.NewGuid().ToByteArray();
            BinaryBuffer bbOut = new BinaryBuffer(false);
            // Fields are read back below in the same order and with the same password they were
            // written with.
            bbOut.StoreEncryptedLengthAndData(abGuid, sPassword);
            bbOut.StoreCompressedEncryptedString(sXml, sPassword);
            byte[] abWire = bbOut.SafeBytes();

            BinaryBuffer bbIn = new BinaryBuffer(abWire, null, false);
            Assert.Equal(abGuid, bbIn.FetchEncryptedLengthAndData(sPassword));
            Assert.Equal(sXml, bbIn.FetchCompressedEncryptedString(sPassword));

            // the same bytes under another password do not give the text back
            bbIn = new BinaryBuffer(abWire, null, false);
            // Reads past the guid field without decrypting it, so the next read starts at the
            // string field.
            bbIn.FetchLengthAndData();
            // Any exception type passes; the test only requires that a wrong password does not
            // quietly return text.
            Assert.ThrowsAny<Exception>(() => bbIn.FetchCompressedEncryptedString("other password"));

            // the stored form is the compressed text
            Assert.Equal(sXml, new StoredCollection(Guid.Empty, DateTime.Now, IPAddress.Loopback, sXml).Collection);
            // A hash made from one password validates that password and rejects another.
            Assert.True(TcpBase.ValidPasswordHash(sPassword, TcpBase.PasswordHash(sPassword)));
            Assert.False(TcpBase.ValidPasswordHash("other password", TcpBase.PasswordHash(sPassword)));

            // a client made for typed fields keeps them once connected
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            try
            {
                // Both ends pass true; the client connects before AcceptTcpClient is called
                // because the listener queues the pending connection.
                using (TcpBase.ActiveClient ac = new TcpBase.ActiveClient(true))
                {
                    ac.Connect("127.0.0.1", ((IPEndPoint)tl.LocalEndpoint).Port);
                    ac.WriteString(sXml);
                    // Flush pushes the buffered string onto the socket before the accepting side
                    // tries to read it.
                    ac.Flush();
                    using (TcpBase.ActiveClient acSrv = new TcpBase.ActiveClient(tl.AcceptTcpClient(), true))
                        Assert.Equal(sXml, acSrv.ReadString());
                }
            }
            finally
            {
                tl.Stop();
            }
        }

        [Fact]
        public void BufferFieldsAreReadOnlyAsTheTypeStored()
        {
            // with data types, a field of another type is refused, not decoded
            BinaryBuffer bbOut = new BinaryBuffer(true);
            bbOut.StoreString("<a/>");
            // The field was written as a string, so reading it as an int throws
            // ApplicationException instead of returning a number.
            Assert.Throws<ApplicationException>(() => new BinaryBuffer(bbOut.SafeBytes(), null, true).FetchInt());

            // a stored value is built only as the type asked for
            bbOut = new BinaryBuffer(false);
            bbOut.Store(new Version(1, 2));
            bbOut.Store<object>(new Version(1, 2));
            BinaryBuffer bbIn = new BinaryBuffer(bbOut.SafeBytes(), null, false);
            Version v;
            object o;
            // The value stored as a Version comes back through Fetch as an equal Version.
            Assert.True(bbIn.Fetch(out v));
            Assert.Equal(new Version(1, 2), v);
            // The value written through Store<object> yields false when fetched as object, so
            // Fetch reports this through its return value rather than by throwing.
            Assert.False(bbIn.Fetch(out o));
        }
    }
}
