/*
 * Holds the proxy server and the request and turns them into the HTTP URL that asks that proxy to
 * run the request. ProxiedResponse derives from it and fetches the URL built here.
 */
using System;
using System.Linq;
using System.Text;


namespace PVHTTPProxyLib
{
    public class ProxiedResponseBase
    {
        public ProxyServer Server { get; protected set; }
        public ProxiedRequest Request { get; protected set; }
        public ProxiedResponseBase(ProxyServer srv, ProxiedRequest pxrq)
        {
            this.Server = srv;
            this.Request = pxrq;
        }
        private string urlencode(object o) { return urlencode(o.ToString()); }
        private string urlencode(string s) { return System.Web.HttpUtility.UrlEncode(s); }

        /// <summary>
        /// Returns null when either part is missing and throws for an Unknown type or a null
        /// hostname. Example: proxy host proxy1 on port 8080 with a TCP ping of web01 port 443
        /// gives an http URL to proxy1 port 8080 with query
        /// type=tcpping&amp;host=web01&amp;port=443.
        /// </summary>
        public string MakeUrl()
        {
            if (Server == null || Request == null)
                return null;

            // make the URL from the server, and request information
            TypeItem tit = Request.RequestTypeItem;
            if (tit.Type == ERequestType.Unknown)
                throw new Exception("unknown request type selected");

            string sProxHost = Server.Hostname;
            if (sProxHost == null)
                throw new Exception("invalid/empty proxy hostname");

            System.UriBuilder bld = new UriBuilder(Uri.UriSchemeHttp, sProxHost.Trim());
            bld.Port = Server.Port;

            string sHost = Request.Hostname;
            if (sHost == null)
                throw new Exception("invalid/empty hostname");

            StringBuilder sbQuery = new StringBuilder();
            sbQuery.AppendFormat("type={0}&host={1}",
                urlencode(tit.QueryTerm()),
                urlencode(sHost.Trim()));

            // Every type except Ping sends a port, so a request whose port was never set sends 0.
            if (tit.Type != ERequestType.Ping)   // no port needed for ping
                sbQuery.AppendFormat("&port={0}", urlencode(Request.Port));

            // The proxy password is sent only when it is non-empty; the target password and guid
            // below apply to PVServer requests only.
            if (!string.IsNullOrEmpty(Server.ProxyPassword))
                sbQuery.AppendFormat("&pxypw={0}", urlencode(Server.ProxyPassword));

            // add password info for those types that need it
            if (tit.Type == ERequestType.PVServer)
            {
                sbQuery.AppendFormat("&pw={0}", urlencode(Request.TargetPassword));

                if (Request.RemoteGuid != ProxiedRequest.GuidVoid)
                    sbQuery.AppendFormat("&guid={0}", urlencode(Request.RemoteGuid.ToString()));
            }

            if (sbQuery.Length > 0)
                bld.Query = sbQuery.ToString();

            return bld.ToString();
        }
    }
}
