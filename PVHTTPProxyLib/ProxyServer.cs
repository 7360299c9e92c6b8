/*
 * Holds the address, timeout and optional password of a proxy server and derives its base URL from
 * them.
 */
using System;
using System.Xml.Serialization;

namespace PVHTTPProxyLib
{
    public class ProxyServer   // just has some info
    {
        public string Hostname { get; set; }
        public int Port { get; set; }
        public int TimeOutMS { get; set; }
        public string ProxyPassword { get; set; }

        public ProxyServer(string sHostname, int iPort, string sPassword) 
        { 
            this.Hostname = sHostname;
            this.Port = iPort;
            this.TimeOutMS = ProxiedResponse.DefaultResponseTimeOut;
            this.ProxyPassword = sPassword;
        }
        public ProxyServer(string sHostname, int iPort) : this(sHostname, iPort, null) { }

        /// <summary>
        /// Parameterless form usable by XmlSerializer; it leaves TimeOutMS at 0 and ProxyPassword
        /// null, unlike the other constructors.
        /// </summary>
        public ProxyServer() 
        {
            Hostname = ProxiedRequest.NameOfLocalHost;
            Port = PingView.PVHelperDefaults.DefaultProxyServerPort;
        }

        [XmlIgnore]
        public Uri Link
        {
            get
            {
                if (!IsValid)
                    return null;

                UriBuilder bld = new UriBuilder(Uri.UriSchemeHttp, Hostname);
                bld.Port = Port;
                return bld.Uri;
            }
        }

        /// <summary>
        /// XmlIgnore keeps these computed values out of serialized output; a server counts as valid
        /// with a non-empty hostname and a port of at least 1.
        /// </summary>
        [XmlIgnore]
        public bool IsValid { get { return (Port >= 1 && !string.IsNullOrEmpty(Hostname)); } }


        /// <summary>
        /// An invalid server falls back to the type name, a valid one shows its link.
        /// </summary>
        public override string ToString()
        {
            if (!IsValid)
                return base.ToString();

            return Link.ToString();
        }
    }
}
