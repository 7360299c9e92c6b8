using System;
using System.Net;
using PingView;

namespace PVRepositoryClient
{
    public class WebRepositoryClient : CollectionStore
    {
        public WebRepositoryClient(string sConnection, string sBinding) { throw new NotImplementedException(); }
        public override StoredCollection Fetch(Guid guid) { throw new NotImplementedException(); }
        public override void Store(StoredCollection psh) { throw new NotImplementedException(); }
        public override void Store(Guid guid, IPAddress ipAddr, byte[] abGzip) { throw new NotImplementedException(); }
        public override void Clear(Guid guid) { throw new NotImplementedException(); }
        public override void Prune() { throw new NotImplementedException(); }
    }
}

namespace PVRepository
{
}
