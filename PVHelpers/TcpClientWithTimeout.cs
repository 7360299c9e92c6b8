using System;
using System.Net.Sockets;

namespace PVHelpers
{
    /// <summary>
    /// Connects a TcpClient, giving up after a timeout in milliseconds.
    /// </summary>
    public class TcpClientWithTimeout
    {
        private readonly string sHost;
        private readonly int iPort;
        private readonly int cmsTimeout;

        public TcpClientWithTimeout(string sHost, int iPort, int cmsTimeout)
        {
            this.sHost = sHost;
            this.iPort = iPort;
            this.cmsTimeout = cmsTimeout;
        }

        /// <summary>
        /// Returns the connected client, or throws SocketException when the connection is
        /// refused or does not complete in time.
        /// </summary>
        public TcpClient Connect()
        {
            TcpClient tcpClient = new TcpClient();
            try
            {
                IAsyncResult ar = tcpClient.BeginConnect(sHost, iPort, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(cmsTimeout, false))
                    throw new SocketException((int)SocketError.TimedOut);
                tcpClient.EndConnect(ar);
                return tcpClient;
            }
            catch
            {
                tcpClient.Close();
                throw;
            }
        }
    }
}
