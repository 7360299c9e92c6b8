/*
 * Named list type holding ProxyTarget entries, with all behavior inherited from List.
 */
using System.Collections.Generic;

namespace PVHTTPProxyLib
{
    public class ProxyTargetList : List<ProxyTarget>
    {
        public ProxyTargetList() : base()
        {
        }
    }
}
