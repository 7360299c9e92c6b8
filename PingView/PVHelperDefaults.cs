/*
 * Supplies fixed defaults for the remote port, the proxy port, the access password and the local
 * host, and recognizes local-host strings.
 */
using System;
using System.Net;

namespace PingView
{
    public static class PVHelperDefaults
    {
        public static string DefaultRemoteAccessPassword { get { return ("PingViewServer Password"); } }
        public static int RemotePortDefault { get { return (23809); } }
        public static int DefaultProxyServerPort { get { return(8080); } }
        // do not change without upversioning everything
        public static string LocalHostName { get { return("localhost"); } }
        // change at own risk
        public static IPAddress LocalHostAddress { get { return (IPAddress.Parse("127.0.0.1")); } }

        public static bool IsLocalHostAddress(string sAddress)
        {
            if (string.Compare(sAddress, LocalHostName, true)==0)
                return(true);
            IPAddress ipa;
            if (!IPAddress.TryParse(sAddress, out ipa))
                return(false);
            return (ipa.Equals(LocalHostAddress));
        }
    }
}
