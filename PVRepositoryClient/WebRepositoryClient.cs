using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using PingView;
using PVRepository;

namespace PVRepositoryClient
{
    /// <summary>
    /// Keeps collections in the web repository service. The connection is the service address,
    /// the binding names how to reach it: basicHttpBinding (the default) or netTcpBinding.
    /// Service failures are thrown, so the collection server reports them to its client.
    /// </summary>
    public class WebRepositoryClient : CollectionStore
    {
        #region Private Members

        private ChannelFactory<IPVRepository> chfRepository;

        #endregion

        #region Constructor

        public WebRepositoryClient(string sConnection, string sBinding)
        {
            if (string.IsNullOrEmpty(sConnection))
                throw new ApplicationException("WebRepositoryClient: no web repository address is configured");
            chfRepository = new ChannelFactory<IPVRepository>(MakeBinding(sBinding), new EndpointAddress(sConnection));
            // One call at creation, so an unreachable service is reported before the server starts.
            AllGuids();
        }

        #endregion

        #region CollectionStore implementation

        public override StoredCollection Fetch(Guid guid)
        {
            return Call(rpy => rpy.Fetch(guid));
        }

        public override void Store(StoredCollection psh)
        {
            Call(rpy => { rpy.Store(psh); return true; });
        }

        public override void Store(Guid guid, IPAddress ipAddr, byte[] abGzip)
        {
            Store(new StoredCollection(guid, ipAddr, abGzip));
        }

        public override void Clear(Guid guid)
        {
            Call(rpy => { rpy.Clear(guid); return true; });
        }

        /// <summary>
        /// The cutoff is worked out here from this store's StaleSpan, as the SQL repository does.
        /// </summary>
        public override void Prune()
        {
            DateTime dtStale = DateTime.Now - StaleSpan;
            Call(rpy => { rpy.Prune(dtStale); return true; });
        }

        public override List<Guid> AllGuids()
        {
            return Call(rpy => rpy.AllGuids());
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Binding by its configuration name; collections can be large, so the size limits are lifted.
        /// </summary>
        public static System.ServiceModel.Channels.Binding MakeBinding(string sBinding)
        {
            switch ((sBinding ?? "").ToLowerInvariant())
            {
                case "":
                case "basichttpbinding":
                    BasicHttpBinding bhb = new BasicHttpBinding();
                    bhb.MaxReceivedMessageSize = int.MaxValue;
                    bhb.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    return bhb;

                case "nettcpbinding":
                    NetTcpBinding ntb = new NetTcpBinding(SecurityMode.None);
                    ntb.MaxReceivedMessageSize = int.MaxValue;
                    ntb.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    return ntb;

                default:
                    throw new ApplicationException(string.Format("WebRepositoryClient: unknown binding '{0}'", sBinding));
            }
        }

        /// <summary>
        /// Each call gets its own channel, so a failed call does not leave a faulted channel behind.
        /// The call runs without the caller's synchronization context: on the UI thread, Mono's
        /// channel would post its completion back to the very thread that waits for it.
        /// </summary>
        private T Call<T>(Func<IPVRepository, T> fnCall)
        {
            SynchronizationContext sctxCaller = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            IPVRepository rpy = chfRepository.CreateChannel();
            ICommunicationObject cobj = (ICommunicationObject)rpy;
            try
            {
                T tRslt = fnCall(rpy);
                cobj.Close();
                return tRslt;
            }
            catch
            {
                cobj.Abort();
                throw;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(sctxCaller);
            }
        }

        #endregion
    }
}

namespace PVRepository
{
    /// <summary>
    /// The web repository service contract. Collections travel as XML (StoredCollection's
    /// Guid, AddressString, DateStamp and ZippedCollection).
    /// </summary>
    [ServiceContract]
    public interface IPVRepository
    {
        /// <summary>The collection, or null when the guid is not stored.</summary>
        [OperationContract, XmlSerializerFormat]
        StoredCollection Fetch(Guid guid);

        /// <summary>Stores the collection, replacing one with the same guid.</summary>
        [OperationContract, XmlSerializerFormat]
        void Store(StoredCollection psh);

        [OperationContract, XmlSerializerFormat]
        void Clear(Guid guid);

        /// <summary>Removes the collections stamped before dtStale.</summary>
        [OperationContract, XmlSerializerFormat]
        void Prune(DateTime dtStale);

        [OperationContract, XmlSerializerFormat]
        List<Guid> AllGuids();
    }
}
