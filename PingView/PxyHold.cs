using System;
using PVHTTPProxyLib;

namespace PingView
{
    /// <summary>
    /// A proxy combo item of the target editor: the proxy's key in the collection's proxy
    /// dictionary and the server itself. The parameterless one is the "no proxy" entry.
    /// </summary>
    public class PxyHold
    {
        public Guid Id { get; set; }
        public ProxyServer Server { get; set; }
        public PxyHold() { Id = Guid.Empty; }
        public PxyHold(Guid id, ProxyServer server) { Id = id; Server = server; }

        public override string ToString()
        {
            return (Server == null) ? "(none)" : Server.ToString();
        }
    }
}
