using System;
using PVHTTPProxyLib;

namespace PingView
{
    public class PxyHold
    {
        public Guid Id { get; set; }
        public ProxyServer Server { get; set; }
        public PxyHold() { }
        public PxyHold(Guid id, ProxyServer server) { Id = id; Server = server; }
    }
}
