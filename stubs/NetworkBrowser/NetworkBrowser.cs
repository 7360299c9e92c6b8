// Stand-in for the Windows NetBIOS computer list (the network browser service). No such service
// runs here, so the list of computers it would announce is empty: no names are made up. Discovery
// still finds every host that answers a ping in its range.
using System;
using System.Collections.Generic;

namespace ZenraTra.Net
{
    public class NetworkBrowser
    {
        public List<string> GetNetworkComputers()
        {
            return new List<string>();
        }
    }
}
