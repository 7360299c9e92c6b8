using System;
using System.Net;
using System.Text;
using PingView;
using Xunit;

namespace PingView.Tests
{
    /// <summary>
    /// The collection stores against real back ends: the MariaDB that .ci/run starts (see
    /// 002_PingView/src/PingCollections.sql) and the web repository stand-in of stubs/.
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
        }
    }
}
