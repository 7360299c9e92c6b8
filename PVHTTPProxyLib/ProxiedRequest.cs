/*
 * Describes one request a proxy should carry out: its type, target host and port, and the extra
 * password, guid or extension token some types need. Instances come only from the static factory
 * methods, each of which sets just the fields its type uses on top of the constructor defaults.
 * ProxiedResponseBase.MakeUrl later turns these fields into query parameters.
 */
using System;

namespace PVHTTPProxyLib
{
    public class ProxiedRequest
    {
        // builds a request url, does the web request

        // static accessors
        private static readonly Guid guidVoid;
        /// <summary>
        /// Sentinel meaning no remote guid; MakeUrl leaves out the guid parameter when RemoteGuid
        /// equals it.
        /// </summary>
        public static Guid GuidVoid { get { return guidVoid; } }
        public static int DefaultPingViewServerPort 
        { 
            get 
            {
                return PingView.PVHelperDefaults.RemotePortDefault;
            } 
        }
        public static string NameOfLocalHost { get { return "localhost"; } }


        public ERequestType RequestType { get; protected set; }
        public string Hostname { get; protected set; }
        public int Port { get; protected set; }
        public string TargetPassword { get; protected set; }
        public string ExtensionToken { get; protected set; }
        public Guid RemoteGuid { get; protected set; }

        /// <summary>
        /// Defaults are the Unknown type, which MakeUrl rejects, localhost as host, port 0, no
        /// password or token, and the no-guid sentinel.
        /// </summary>
        protected ProxiedRequest() // don't create directly
        {
            RequestType = ERequestType.Unknown;
            Hostname = NameOfLocalHost;
            Port = 0;
            ExtensionToken = TargetPassword = null;
            RemoteGuid = guidVoid;
        }

        /// <summary>
        /// A non-null ExtensionToken wins over RequestType and yields an Extension item carrying
        /// the token, which then becomes the URL's type value.
        /// </summary>
        public TypeItem RequestTypeItem
        {
            get
            {
                if (ExtensionToken == null)
                    return new TypeItem(RequestType);

                return new TypeItem(ExtensionToken);
            }
        }

        // provides a common means to build the pieces for all types of requests

        public static ProxiedRequest GetPVServer(string sHostname, int iPort, 
            string sTargetPassword, Guid guidRemote)
        {
            // Only this factory trims the host, so sHostname must not be null here; the other
            // factories store it as given, and MakeUrl trims it later.
            ProxiedRequest pxrq = new ProxiedRequest();

            pxrq.RequestType = ERequestType.PVServer;
            pxrq.Hostname = sHostname.Trim();
            pxrq.Port = iPort;
            pxrq.TargetPassword = sTargetPassword;
            pxrq.RemoteGuid = guidRemote;
            return pxrq;
        }

        public static ProxiedRequest GetPing(string sHostname)
        {
            ProxiedRequest pxrq = new ProxiedRequest();
            pxrq.RequestType = ERequestType.Ping;
            pxrq.Hostname = sHostname;
            return pxrq;
        }

        public static ProxiedRequest GetTcpPing(string sHostname, int iPort)
        {
            ProxiedRequest pxrq = new ProxiedRequest();
            pxrq.RequestType = ERequestType.TCPPing;
            pxrq.Hostname = sHostname;
            pxrq.Port = iPort;
            return pxrq;
        }

        public static ProxiedRequest GetExtension(string sHostname, int iPort, string sToken)
        {
            ProxiedRequest pxrq = new ProxiedRequest();
            pxrq.ExtensionToken = sToken;
            pxrq.RequestType = ERequestType.Extension;
            pxrq.Hostname = sHostname;
            pxrq.Port = iPort;
            return pxrq;
        }

        /// <summary>
        /// Runs once before the type is first used, so guidVoid is set before any constructor
        /// copies it into RemoteGuid.
        /// </summary>
        static ProxiedRequest()
        {
            guidVoid = new Guid(new byte[16]);    // all zeros
        }
    }
}
