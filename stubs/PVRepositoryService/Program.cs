// Stand-in for the web repository service that WebRepositoryClient (PVRepositoryClient) talks to:
// the PVRepository.IPVRepository contract hosted by WCF, keeping the collections in memory for as
// long as it runs. Usage: mono PVRepositoryService.exe address [binding]
// e.g. http://127.0.0.1:8733/PVRepository (basicHttpBinding) or net.tcp://127.0.0.1:8734/PVRepository netTcpBinding
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using PingView;
using PVRepository;
using PVRepositoryClient;

namespace PVRepositoryService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Repository : IPVRepository
    {
        // The program's own in-memory store; nothing ages out until a client asks to prune.
        private CollectionDictionary store = new CollectionDictionary(TimeSpan.MaxValue);

        public StoredCollection Fetch(Guid guid)
        {
            return store.Fetch(guid);
        }

        public void Store(StoredCollection psh)
        {
            store.Store(psh);
            Console.WriteLine("Stored {0} from {1}", psh.Guid, psh.AddressString);
        }

        public void Clear(Guid guid)
        {
            store.Clear(guid);
        }

        /// <summary>
        /// Setting the span prunes what is older than it; the span then goes back to never.
        /// </summary>
        public void Prune(DateTime dtStale)
        {
            lock (store.GuidDictionary)
            {
                store.StaleSpan = DateTime.Now - dtStale;
                store.StaleSpan = TimeSpan.MaxValue;
            }
        }

        public List<Guid> AllGuids()
        {
            return store.AllGuids();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: PVRepositoryService address [basicHttpBinding|netTcpBinding]");
                return 2;
            }
            ServiceHost host = new ServiceHost(new Repository());
            host.AddServiceEndpoint(typeof(IPVRepository), WebRepositoryClient.MakeBinding(args.Length > 1 ? args[1] : null), args[0]);
            host.Open();
            Console.WriteLine("PVRepositoryService listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
