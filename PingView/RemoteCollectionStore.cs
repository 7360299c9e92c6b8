/*
 * Implements the collection store by forwarding each operation to a remote server through a new
 * CollectionClient per call. Each failure the client reports becomes an ApplicationException
 * carrying the client's message. The constructor validates the settings once, and MakeClient
 * resolves the port each time it builds a client.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PingView
{
    public class RemoteCollectionStore : CollectionStore
    {
        private string sAddress;
        private string sPassword;
        private int iPort = -1;

        public RemoteCollectionStore(string sAddress, string sPassword, int iRemotePort)
        {
            // Port rules: -1 means the default port; other values must lie from 1 to
            // IPEndPoint.MaxPort, so 0, -2 and 65536 throw while 1 and 65535 pass.
            if (string.IsNullOrEmpty(sAddress) || string.IsNullOrEmpty(sPassword))
                throw new ApplicationException("CollectionRepository: invalid constructor call (1)");
            // -1 selects the default remote port
            if ((iRemotePort < 1 && iRemotePort != -1) || iRemotePort > IPEndPoint.MaxPort)
                throw new ApplicationException("CollectionRepository: invalid constructor call (2)");

            this.sAddress = sAddress;
            this.sPassword = sPassword;
            iPort = iRemotePort;
        }

        public RemoteCollectionStore(string sAddress, string sPassword)
            : this(sAddress, sPassword, -1)
        {
        }

        /// <summary>
        /// A null result means the fetch failed; its error text becomes the exception message.
        /// </summary>
        public override StoredCollection Fetch(Guid guid)
        {
            string sErr;
            CollectionClient cc = MakeClient();
            StoredCollection strc = cc.RequestStoredCollection(guid, out sErr);
            if (strc == null)
                throw new ApplicationException(string.Format("CollectionRepository: CollectionClient fetch error: {0}", sErr));
            return (strc);
        }

        public override void Store(StoredCollection psh)
        {
            CollectionClient cc = MakeClient();
            string sErr;
            if (!cc.StoreCollection(psh, out sErr))
                throw new ApplicationException(string.Format("CollectionRepository: CollectionClient store error: {0}", sErr));
        }

        /// <summary>
        /// Wraps the compressed bytes in a StoredCollection stamped with the current time, then
        /// stores it like any other collection.
        /// </summary>
        public override void Store(Guid guid, IPAddress ipAddr, byte[] abGzip)
        {
            Store(new StoredCollection(guid, ipAddr, abGzip));
        }

        public override void Clear(Guid guid)
        {
            CollectionClient cc = MakeClient();
            string sErr;
            if (!cc.ClearCollection(guid, out sErr))
                throw new ApplicationException(string.Format("CollectionRepository: CollectionClient clear error: {0}", sErr));
        }

        public override void Prune()
        {
            CollectionClient cc = MakeClient();
            string sErr;
            if (!cc.Prune(out sErr))
                throw new ApplicationException(string.Format("CollectionRepository: CollectionClient prune error: {0}", sErr));
        }

        public override List<Guid> AllGuids()
        {
            CollectionClient cc = MakeClient();
            string sErr;
            List<Guid> lstGuids = cc.AllGuids(out sErr);
            // Checks the error text rather than the list, since the client returns null only
            // together with an error.
            if (sErr != null)
                throw new ApplicationException(string.Format("CollectionRepository: CollectionClient all-guids error: {0}", sErr));
            return (lstGuids);
        }

        private CollectionClient MakeClient()
        {
            // A negative stored port, which after validation can only be -1, selects
            // PVHelperDefaults.RemotePortDefault, 23809.
            int iRemotePort = iPort;
            if (iRemotePort < 0)
                iRemotePort = PVHelperDefaults.RemotePortDefault;
            return (new CollectionClient(sAddress, sPassword, iRemotePort));
        }
    }
}
