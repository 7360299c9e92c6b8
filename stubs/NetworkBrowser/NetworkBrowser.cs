using System;
using System.Collections.Generic;

namespace ZenraTra.Net
{
    public class NetworkBrowser
    {
        public List<string> GetNetworkComputers() { throw new NotImplementedException(); }
    }
}
