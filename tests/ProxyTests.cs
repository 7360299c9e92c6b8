/*
 * Pings loopback targets through a local HTTP proxy program, started once for the class on a free
 * port, and checks the parser for the proxy's XML replies. Each proxied target is linked to its
 * proxy by a GUID key in the collection's ProxyDictionary. PerformPing is expected to return
 * Success with the loopback address when the proxy reaches the target. It returns
 * DestinationHostUnreachable with an error text when the target port is closed, the password is
 * wrong or no proxy listens. Pruning removes only targets whose proxy GUID has left the
 * dictionary.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using PingView;
using PVHTTPProxyLib;
using Xunit;

namespace PingView.Tests
{
    /// <summary>
    /// Pings through the PingView HTTP proxy stand-in (stubs/PVHTTPProxy), run on loopback.
    /// </summary>
    public class ProxyTests
    {
        /// <summary>
        /// Password the proxy is started with; a target whose proxy entry carries another one is
        /// expected to be refused.
        /// </summary>
        private const string sProxyPassword = "proxy secret";
        /// <summary>
        /// Static initialiser: the proxy starts the first time the class is used and keeps running
        /// on its background thread for the rest of the test process, shared by every test here.
        /// </summary>
        private static readonly int iProxyPort = StartProxy();

        /// <summary>
        /// Returns a loopback port that was free a moment ago, used both to start the proxy and as
        /// a port where nothing listens.
        /// </summary>
        private static int FreePort()
        {
            TcpListener lsnr = new TcpListener(IPAddress.Loopback, 0);
            lsnr.Start();
            int iPort = ((IPEndPoint)lsnr.LocalEndpoint).Port;
            lsnr.Stop();
            return iPort;
        }

        private static int StartProxy()
        {
            int iPort = FreePort();
            // The proxy's Main gets the port and password as its two arguments; the background
            // flag keeps it from holding the test process open.
            Thread thrd = new Thread(() => PVHTTPProxy.Program.Main(new[] { iPort.ToString(), sProxyPassword }));
            thrd.IsBackground = true;
            thrd.Start();
            // Polls up to 100 times at 100 ms until a TCP connection succeeds, so no test runs
            // before the proxy listens; only SocketException is caught, so other errors surface at
            // once.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", iPort))
                        return iPort;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("proxy stand-in did not start");
        }

        /// <summary>
        /// A fresh GUID per call gives each target its own proxy entry even when they share a proxy
        /// port, so removing one entry orphans only its own target.
        /// </summary>
        private static PingTarget AddProxiedTarget(PingCollection pngColl, PingTarget.EType eType, int iPort,
            int iProxyServerPort, string sPassword)
        {
            Guid guid = Guid.NewGuid();
            pngColl.ProxyDictionary.Add(guid, new ProxyServer("127.0.0.1", iProxyServerPort, sPassword));
            PingTarget pt = pngColl.MakeTarget("127.0.0.1", eType + " through proxy", 1);
            pt.Type = eType;
            // Only TCP targets take a port; ICMP callers pass 0 and it is not used.
            if (eType == PingTarget.EType.TCP)
                pt.Port = iPort;
            pt.ProxyGuid = guid;
            pngColl.Add(pt);
            return pt;
        }

        [Fact]
        public void ProxiedIcmpPingComesThroughTheProxy()
        {
            PingCollection pngColl = PingCollection.Create();
            PingTarget pt = AddProxiedTarget(pngColl, PingTarget.EType.ICMPPing, 0, iProxyPort, sProxyPassword);

            PingResult pngRslt = pngColl.PerformPing(pt);

            // The proxy's error text is the assertion message, so a failed ping shows the reason
            // in the test output.
            Assert.True(pngRslt.Status == IPStatus.Success, pngRslt.Error);
            Assert.Equal(IPAddress.Loopback, pngRslt.Address);
            Assert.True(pngRslt.MSRoundTrip >= 0);
        }

        [Fact]
        public void ProxiedTcpPingAnswersAndFailsWithTheProxysMessage()
        {
            PingCollection pngColl = PingCollection.Create();
            // The open target's port is the proxy's own listening port, which is certain to
            // accept; the closed one gets a port that was just released.
            PingTarget ptOpen = AddProxiedTarget(pngColl, PingTarget.EType.TCP, iProxyPort, iProxyPort, sProxyPassword);
            PingTarget ptClosed = AddProxiedTarget(pngColl, PingTarget.EType.TCP, FreePort(), iProxyPort, sProxyPassword);

            PingResult pngOpen = pngColl.PerformPing(ptOpen);
            Assert.True(pngOpen.Status == IPStatus.Success, pngOpen.Error);
            Assert.Equal(IPAddress.Loopback, pngOpen.Address);

            PingResult pngClosed = pngColl.PerformPing(ptClosed);
            // A closed target port comes back as DestinationHostUnreachable with a non-empty error
            // rather than as an exception.
            Assert.Equal(IPStatus.DestinationHostUnreachable, pngClosed.Status);
            Assert.False(string.IsNullOrEmpty(pngClosed.Error));
        }

        [Fact]
        public void WrongPasswordOrStoppedProxyFailsWithAMessage()
        {
            PingCollection pngColl = PingCollection.Create();
            // Same proxy with a wrong password, expected to fail with the HTTP 403 status in its
            // error; the other target points at a free port where no proxy listens.
            PingTarget ptWrongPw = AddProxiedTarget(pngColl, PingTarget.EType.ICMPPing, 0, iProxyPort, "wrong");
            PingTarget ptStopped = AddProxiedTarget(pngColl, PingTarget.EType.ICMPPing, 0, FreePort(), sProxyPassword);

            PingResult pngWrongPw = pngColl.PerformPing(ptWrongPw);
            Assert.Equal(IPStatus.DestinationHostUnreachable, pngWrongPw.Status);
            Assert.Contains("403", pngWrongPw.Error);

            PingResult pngStopped = pngColl.PerformPing(ptStopped);
            Assert.Equal(IPStatus.DestinationHostUnreachable, pngStopped.Status);
            Assert.False(string.IsNullOrEmpty(pngStopped.Error));
        }

        [Fact]
        public void DeletedProxyPrunesOnlyItsTargets()
        {
            PingCollection pngColl = PingCollection.Create();
            // No password is given because these targets are never pinged; only their links to
            // proxy entries matter.
            PingTarget ptKept = AddProxiedTarget(pngColl, PingTarget.EType.ICMPPing, 0, iProxyPort, null);
            PingTarget ptGone = AddProxiedTarget(pngColl, PingTarget.EType.ICMPPing, 0, iProxyPort, null);

            pngColl.ProxyDictionary.Remove(ptGone.ProxyGuid);

            // Removing one GUID orphans exactly one target, so pruning returns 1 and the other
            // target stays as the only branch.
            Assert.Equal(1, pngColl.PruneOrphanedProxiedTargets());
            Assert.Same(ptKept, Assert.Single(pngColl.Branches));
        }

        [Fact]
        public void ParserReadsPingTcpPingAndPVServerReplies()
        {
            // Type and host come from the outer element, round trip, status and address from
            // Response, and an absent ErrorMessage attribute parses as null.
            PVHttpParser pPing = new PVHttpParser(
                "<PVHTTPServer Type=\"Ping\" Host=\"localhost\"><Response RoundTrip=\"3\" Status=\"0\" IPAddress=\"127.0.0.1\" /></PVHTTPServer>");
            Assert.Equal(ERequestType.Ping, pPing.RequestType);
            Assert.Equal("localhost", pPing.Hostname);
            Assert.Equal(3, pPing.MsRoundTrip);
            Assert.Equal(0, pPing.Status);
            Assert.Equal("127.0.0.1", pPing.IPAddress);
            Assert.Null(pPing.ErrorMessage);

            PVHttpParser pTcp = new PVHttpParser(
                "<PVHTTPServer Type=\"TCPPing\" Host=\"127.0.0.1\" Port=\"25\"><Response RoundTrip=\"-1\" Status=\"1\" IPAddress=\"127.0.0.1\" ErrorMessage=\"Connection refused\" /></PVHTTPServer>");
            Assert.Equal(ERequestType.TCPPing, pTcp.RequestType);
            Assert.Equal(25, pTcp.Port);
            Assert.Equal(1, pTcp.Status);
            Assert.Equal("Connection refused", pTcp.ErrorMessage);

            // A TCP ping reply must name its port.
            Assert.Throws<Exception>(() => new PVHttpParser(
                "<PVHTTPServer Type=\"TCPPing\" Host=\"127.0.0.1\"><Response Status=\"0\" /></PVHTTPServer>"));

            // A PV server reply carries the collection, with the times of this and the last major transition.
            ProxyCollection pc = new PVHttpParser(
                "<PVHTTPServer Type=\"PVServer\" Host=\"127.0.0.2\" Port=\"8000\"><Response Status=\"0\"><PingCollection>"
                + "<RunningStatus>Up</RunningStatus><DateTimeThisMajorTransition>2024-05-02T10:00:00</DateTimeThisMajorTransition>"
                + "<DateTimeLastMajorTransition>2024-05-01T09:00:00</DateTimeLastMajorTransition></PingCollection></Response></PVHTTPServer>").ParsePVServer();
            // Status comes from RunningStatus; DateTime equality ignores Kind, so the parsed
            // transition times compare equal to the plain values built here whatever kind the
            // parser gives them.
            Assert.Equal(ProxyCollection.EStatus.Up, pc.Status);
            Assert.Equal(new DateTime(2024, 5, 2, 10, 0, 0), pc.ThisMajorTransition);
            Assert.Equal(new DateTime(2024, 5, 1, 9, 0, 0), pc.LastMajorTransition);
        }
    }
}
