using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using PingView;
using Xunit;

namespace PingView.Tests
{
    /// <summary>
    /// CollectionServer and CollectionClient over loopback with an in-memory CollectionDictionary
    /// store, as two PingView instances talk to each other.
    /// </summary>
    public class CollectionServerTests : IDisposable
    {
        private const string sPassword = "test password";
        private readonly CollectionDictionary store = new CollectionDictionary();
        private readonly CollectionServer srv;
        private readonly int iPort;
        private readonly List<string> lstNotified = new List<string>();

        public CollectionServerTests()
        {
            iPort = FreePort();
            srv = new CollectionServer(store, sPassword, iPort);
            srv.PendingPoolMS = 20;
            srv.Enable = CollectionServer.EEnable.EnableAll;
            srv.CommandNotifyEvent += (sender, escmd, ipa, bResult, sResult) =>
            {
                lock (lstNotified)
                    lstNotified.Add(string.Format("{0} {1} {2}", escmd, bResult, sResult));
            };
            Assert.True(srv.Start());
        }

        public void Dispose()
        {
            srv.Stop();
        }

        private static int FreePort()
        {
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int iFree = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            return iFree;
        }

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
            Assert.Equal(new[] { guid }, Client(sPassword).AllGuids(out sErr));

            StoredCollection strc = Client(sPassword).RequestStoredCollection(guid, out sErr);
            Assert.NotNull(strc);
            Assert.Equal(sXml, strc.Collection);
            Assert.Equal(IPAddress.Loopback, strc.Address);

            // an unknown guid is refused with the server's reason
            Assert.Null(Client(sPassword).RequestStoredCollection(Guid.NewGuid(), out sErr));
            Assert.Contains("LocalCollectionUnavailable", sErr);
        }

        [Fact]
        public void EmptyGuidFetchesLocalCollection()
        {
            Guid guid = Guid.NewGuid();
            string sErr;
            srv.SetLocalCollection(guid, "<local/>");

            StoredCollection strc = Client(sPassword).RequestStoredCollection(Guid.Empty, out sErr);
            Assert.Equal("<local/>", strc.Collection);

            srv.ResetLocalCollection();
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
            Assert.Equal(new[] { guid }, store.AllGuids());
        }

        [Fact]
        public void DisabledCommandRefused()
        {
            string sErr;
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
            store.Store(new StoredCollection(guidStale, DateTime.Now.AddHours(-1), IPAddress.Loopback, "<stale/>"));
            Assert.True(Client(sPassword).StoreCollection(guidKept, "<kept/>", out sErr), sErr);
            Assert.True(Client(sPassword).StoreCollection(guidCleared, "<cleared/>", out sErr), sErr);

            Assert.True(Client(sPassword).Prune(out sErr), sErr);
            Assert.True(Client(sPassword).ClearCollection(guidCleared, out sErr), sErr);

            Assert.Equal(new[] { guidKept }, store.AllGuids());
        }

        [Fact]
        public void ServerNotifiesEachCommand()
        {
            string sErr;
            Client(sPassword).StoreCollection(Guid.NewGuid(), "<a/>", out sErr);
            Client("wrong").Prune(out sErr);
            System.Threading.Thread.Sleep(300);
            lock (lstNotified)
            {
                Assert.Equal(2, lstNotified.Count);
                Assert.StartsWith("StoreCollection True", lstNotified[0]);
                Assert.Equal("Prune False invalid password read from PingView Server", lstNotified[1]);
            }
        }

        [Fact]
        public void EncryptedCompressedRoundTrips()
        {
            byte[] abGuid = Guid.NewGuid().ToByteArray();
            byte[] abEnc = ZenraTra.Encryption.RijndaelStream.EncryptOnce(abGuid, sPassword, true);
            Assert.NotEqual(abGuid, abEnc);
            Assert.Equal(abGuid, ZenraTra.Encryption.RijndaelStream.DecryptOnce(abEnc, sPassword, true));
            // a wrong password fails the padding check or yields other bytes
            byte[] abWrong = null;
            try { abWrong = ZenraTra.Encryption.RijndaelStream.DecryptOnce(abEnc, "other", true); }
            catch (CryptographicException) { }
            Assert.NotEqual(abGuid, abWrong);

            string sXml = "<PingCollection>\u00e9\u4e2d</PingCollection>";
            byte[] abGzip = ZTempStream.CompressFromString(sXml);
            Assert.Equal(sXml, ZTempStream.DecompressToString(abGzip, Encoding.Unicode));

            Assert.True(TcpBase.ValidPasswordHash(sPassword, TcpBase.PasswordHash(sPassword)));
            Assert.False(TcpBase.ValidPasswordHash("other", TcpBase.PasswordHash(sPassword)));
        }
    }
}
