// Stand-in for the PingView HTTP proxy server, which cannot be had here. It answers the requests
// that PVHTTPProxyLib.ProxiedResponseBase.MakeUrl builds (?type=ping|tcpping&host=&port=&pxypw=)
// with the XML that PVHTTPProxyLib.PVHttpParser reads: it really pings or connects to the host
// and reports the measured round trip, status (0 = success) and address. A wrong proxy password
// is refused with 403. It listens on loopback only.
// Usage: mono PVHTTPProxy.exe [port [password]]   (port defaults to 8080)
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace PVHTTPProxy
{
    public class Program
    {
        private const int cmsTimeout = 5000;

        public static int Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string sPassword = args.Length > 1 ? args[1] : null;

            HttpListener lsnr = new HttpListener();
            lsnr.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", iPort));
            lsnr.Prefixes.Add(string.Format("http://localhost:{0}/", iPort));
            lsnr.Start();
            Console.WriteLine("PVHTTPProxy listening on 127.0.0.1:{0}", iPort);

            while (true)
            {
                HttpListenerContext ctx = lsnr.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(o => Answer(ctx, sPassword));
            }
        }

        private static void Answer(HttpListenerContext ctx, string sPassword)
        {
            var qry = ctx.Request.QueryString;
            string sType = qry["type"] ?? "";
            string sHost = qry["host"] ?? "";
            int iPort;
            int.TryParse(qry["port"], out iPort);

            int iHttp = 200;
            XElement xelRsp = new XElement("Response");
            XElement xelRoot = new XElement("PVHTTPServer",
                new XAttribute("Type", sType), new XAttribute("Host", sHost),
                new XAttribute("DateTime", DateTime.Now.ToString("s")));

            if (!string.IsNullOrEmpty(sPassword) && qry["pxypw"] != sPassword)
            {
                iHttp = 403;
                SetResult(xelRsp, -1, 1, null, "invalid proxy password");
            }
            else if (sType == "ping")
            {
                xelRoot.Attribute("Type").Value = "Ping";
                DoPing(xelRsp, sHost);
            }
            else if (sType == "tcpping")
            {
                xelRoot.Attribute("Type").Value = "TCPPing";
                xelRoot.Add(new XAttribute("Port", iPort));
                DoTcpPing(xelRsp, sHost, iPort);
            }
            else
            {
                iHttp = 400;
                SetResult(xelRsp, -1, 1, null, "unsupported request type: " + sType);
            }

            Console.WriteLine("{0} {1} {2}:{3} -> {4} {5}", DateTime.Now.ToString("T"), sType, sHost, iPort,
                iHttp, xelRsp.Attribute("Status").Value);

            xelRoot.Add(xelRsp);
            byte[] abBody = Encoding.UTF8.GetBytes(new XDocument(xelRoot).ToString());
            ctx.Response.StatusCode = iHttp;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = abBody.Length;
            ctx.Response.OutputStream.Write(abBody, 0, abBody.Length);
            ctx.Response.Close();
        }

        private static void SetResult(XElement xelRsp, long msRoundTrip, int iStatus, IPAddress ipa, string sError)
        {
            xelRsp.SetAttributeValue("RoundTrip", msRoundTrip);
            xelRsp.SetAttributeValue("Status", iStatus);
            if (ipa != null)
                xelRsp.SetAttributeValue("IPAddress", ipa.ToString());
            if (sError != null)
                xelRsp.SetAttributeValue("ErrorMessage", sError);
        }

        private static IPAddress Resolve(string sHost)
        {
            IPAddress ipa;
            if (IPAddress.TryParse(sHost, out ipa))
                return ipa;
            return Dns.GetHostAddresses(sHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        private static void DoPing(XElement xelRsp, string sHost)
        {
            IPAddress ipa = null;
            try
            {
                ipa = Resolve(sHost);
                using (Ping pngr = new Ping())
                {
                    PingReply rply = pngr.Send(ipa, cmsTimeout);
                    SetResult(xelRsp, rply.Status == IPStatus.Success ? rply.RoundtripTime : -1,
                        (int)rply.Status, ipa, rply.Status == IPStatus.Success ? null : rply.Status.ToString());
                }
            }
            catch (Exception exc)
            {
                SetResult(xelRsp, -1, 1, ipa, (exc.InnerException ?? exc).Message);
            }
        }

        private static void DoTcpPing(XElement xelRsp, string sHost, int iPort)
        {
            IPAddress ipa = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                ipa = Resolve(sHost);
                using (TcpClient tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(ipa, iPort).Wait(cmsTimeout))
                        throw new TimeoutException("connection timed out");
                    SetResult(xelRsp, sw.ElapsedMilliseconds, 0, ipa, null);
                }
            }
            catch (Exception exc)
            {
                SetResult(xelRsp, -1, 1, ipa, (exc.InnerException ?? exc).Message);
            }
        }
    }
}
