/*
 * Runs a TCP accept loop on a background thread for a server listening on all local addresses.
 * Start launches the thread and waits for it to report that the listener started or failed. The
 * thread then polls for pending connections while the stop event stays signalled, and passes each
 * accepted client to the subclass's InitiateClient on that same thread. Stop resets the event and
 * waits until the thread has stopped the listener.
 */
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace PingView
{
    public abstract class TcpServerBase : TcpBase
    {
        private TcpListener tcpListener;

        private Thread listenThread;
        private bool bListenThreadRunning;
        private bool bListenThreadFailed;
        public static readonly int imsPendingPollDefault = 2000;

        private int iPort=-1;

        /// <summary>
        /// Signalled means keep listening; it starts signalled, Start sets it and Stop resets it.
        /// </summary>
        private ManualResetEvent mrevStop = new ManualResetEvent(true);
        private int imsPendingPoll = imsPendingPollDefault;

        public TcpServerBase(int iPort)
            : this(iPort, imsPendingPollDefault)
        {
        }

        public TcpServerBase(int iPort, int imsPendingPoll)
        {
            this.iPort = iPort;
            this.imsPendingPoll = imsPendingPoll;
            tcpListener = new TcpListener(IPAddress.Any, iPort);
        }

        public int PendingPollMS
        {
            get
            {
                int iPollMS;
                // The lock guards values that the listen thread reads while other threads write
                // them.
                lock (this)
                {
                    iPollMS = imsPendingPoll;
                }
                return (iPollMS);
            }
            set
            {
                lock (this)
                {
                    imsPendingPoll = value;
                }
            }
        }

        private bool ListenThreadRunning
        {
            get
            {
                bool bRunning;
                lock (this)
                {
                    bRunning = bListenThreadRunning;
                }
                return (bRunning);
            }

            set
            {
                lock (this)
                {
                    bListenThreadRunning = value;
                }
            }
        }

        /// <summary>
        /// Restarts a running server, then polls every 100 ms for up to 10000 ms; if the listener
        /// never reports running, the loop marks failure after 100 sleeps and returns false.
        /// </summary>
        public virtual bool Start()
        {
            if (Started())
                Stop();

            bListenThreadFailed = false;
            mrevStop.Set();
            listenThread = new Thread(ListenForClients);
            listenThread.Start();
            int imsTimeout = 10000;
            int iElapsed = 0;
            while (!ListenThreadRunning && !bListenThreadFailed)
            {
                Thread.Sleep(100);
                iElapsed += 100;
                if (iElapsed >= imsTimeout)
                    bListenThreadFailed = true;
            }
            return (!bListenThreadFailed);
        }

        public virtual bool Started()
        {
            return (ListenThreadRunning);
        }

        public virtual void Stop()
        {
            if (!Started())
                return;
            // set event telling server to pause/stop accepting connections
            mrevStop.Reset();
            // Waits for the listen thread to notice the reset, which can take up to one poll
            // interval or as long as an InitiateClient call in progress.
            while (ListenThreadRunning)
                Thread.Sleep(100);

            listenThread = null;
        }

        private void ListenForClients()
        {
            // start the TCP listener
            try
            {
                tcpListener.Start();
                // Set only after the listener starts, so the wait loop in Start sees success only
                // once the port is bound.
                ListenThreadRunning = true;
            }
            catch
            { // exceptions suck during startup
            }
            if (!ListenThreadRunning)
            {
                bListenThreadFailed = true;
                return;
            }

            // WaitOne(0) checks the event without blocking; the loop ends once Stop resets it.
            while (mrevStop.WaitOne(0, false))
            {
                // check for pending events, dispatching as necessary
                if (!tcpListener.Pending())
                    Thread.Sleep(PendingPollMS);
                // if no pending events, just wait and then check again
                else
                    try
                    {
                        // InitiateClient runs on the listen thread, so a slow handler delays
                        // further accepts and delays Stop.
                        InitiateClient(tcpListener.AcceptTcpClient());
                    }
                    catch
                    { // a client that fails to be accepted or started is dropped; listening goes on
                    }
                // else, accept requests and act on them 
            }
            tcpListener.Stop();
            ListenThreadRunning = false;
        }

        protected abstract void InitiateClient(TcpClient client);

    }
}
