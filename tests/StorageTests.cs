using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PingView;
using PVRepositoryClient;
using Xunit;

namespace PingView.Tests
{
    /// <summary>
    /// The collection stores against real back ends: the MariaDB that .ci/run starts (see
    /// PingView/PingCollections.sql) and the web repository stand-in of stubs/.
    /// </summary>
    public class StorageTests
    {
        // The README's database user; PINGVIEW_SQL points the tests at another server.
        static readonly string sSql = Environment.GetEnvironmentVariable("PINGVIEW_SQL")
            ?? "Server=localhost;Database=dbo;User ID=pingview;Password=pingview";

        static StoredCollection MakeCollection(string sText, DateTime dtStamp)
        {
            return new StoredCollection(Guid.NewGuid(), dtStamp, IPAddress.Loopback, Encoding.UTF8.GetBytes(sText));
        }

        static string Text(StoredCollection strc)
        {
            return Encoding.UTF8.GetString(strc.ZippedCollection);
        }

        /// <summary>
        /// Store (both overloads), fetch, store again, all guids, prune and clear, as the
        /// collection server calls them.
        /// </summary>
        static void RoundTrip(CollectionStore store)
        {
            StoredCollection strcNew = MakeCollection("one", DateTime.Now);
            StoredCollection strcOld = MakeCollection("old", DateTime.Now.AddHours(-2));
            store.Store(strcNew.Guid, strcNew.Address, strcNew.ZippedCollection);
            store.Store(strcOld);

            StoredCollection strcGot = store.Fetch(strcNew.Guid);
            Assert.Equal("one", Text(strcGot));
            Assert.Equal(IPAddress.Loopback, strcGot.Address);
            Assert.Null(store.Fetch(Guid.NewGuid()));

            strcNew.ZippedCollection = Encoding.UTF8.GetBytes("two");
            strcNew.Address = IPAddress.Parse("127.0.0.2");
            store.Store(strcNew);
            strcGot = store.Fetch(strcNew.Guid);
            Assert.Equal("two", Text(strcGot));
            Assert.Equal("127.0.0.2", strcGot.AddressString);
            Assert.Contains(strcNew.Guid, store.AllGuids());

            store.Prune();
            Assert.DoesNotContain(strcOld.Guid, store.AllGuids());
            Assert.NotNull(store.Fetch(strcNew.Guid));

            store.Clear(strcNew.Guid);
            Assert.Null(store.Fetch(strcNew.Guid));
            Assert.DoesNotContain(strcNew.Guid, store.AllGuids());
        }

        [Fact]
        public void SqlRepositoryRoundTrip()
        {
            RoundTrip(new SQLRepository(sSql));

            // A store that can't reach the server fails, so the caller doesn't count the collection as kept.
            Assert.ThrowsAny<Exception>(() => new SQLRepository(sSql + ";Port=1").Store(MakeCollection("lost", DateTime.Now)));
        }

        [Fact]
        public void WebRepositoryRoundTrip()
        {
            string sAddress = "http://127.0.0.1:18731/PVRepository";
            Process procService = StartService(sAddress, "basicHttpBinding");
            SynchronizationContext sctxTest = SynchronizationContext.Current;
            try
            {
                // The collection server calls its store on the UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                RoundTrip(new WebRepositoryClient(sAddress, "basicHttpBinding"));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(sctxTest);
                procService.Kill();
            }
        }

        /// <summary>
        /// Creation fails when the service can't be reached or the binding is unknown, so
        /// GetRepository falls back to the in-memory store with its message.
        /// </summary>
        [Fact]
        public void WebRepositoryCreationFailures()
        {
            Assert.ThrowsAny<Exception>(() => new WebRepositoryClient("http://127.0.0.1:18739/PVRepository", null));
            Assert.ThrowsAny<Exception>(() => new WebRepositoryClient(null, "basicHttpBinding"));
            Assert.Throws<ApplicationException>(() => new WebRepositoryClient("http://127.0.0.1:18739/PVRepository", "carrierPigeon"));
        }

        /// <summary>
        /// Starts the stand-in service (stubs/PVRepositoryService) and waits until it answers.
        /// </summary>
        static Process StartService(string sAddress, string sBinding)
        {
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PVRepositoryService.exe");
            Process proc = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}", sExe, sAddress, sBinding)) { UseShellExecute = false, RedirectStandardError = true });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebRepositoryClient(sAddress, sBinding);
                    return proc;
                }
                catch
                {
                    Thread.Sleep(200);
                }
            }
            if (!proc.HasExited)
                proc.Kill();
            throw new Exception("PVRepositoryService did not start: " + proc.StandardError.ReadToEnd());
        }
    }
}
