using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZenraTra.Net
{
    /// <summary>
    /// Listens on UDP 162, the SNMP trap port, for the traps routers send with their log lines,
    /// and raises TrapNotifyEvent with one TrapLine a trap, on ControlNotify's thread when it is
    /// set. The line is the text of the trap's OCTET STRING variable bindings.
    /// </summary>
    public class TrapListener
    {
        #region Nested Types

        public class TrapLine
        {
            public IPAddress Host { get; set; }
            public string Line { get; set; }
            public DateTime TimeStamp { get; set; }

            public TrapLine(IPAddress ipHost, string sLine)
            {
                Host = ipHost;
                Line = sLine;
                TimeStamp = DateTime.Now;
            }

            public override string ToString()
            {
                return string.Format("{0}: {1}", Host, Line);
            }

            public string ToLongString()
            {
                return string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}", TimeStamp, Host, Line);
            }
        }

        public delegate void TrapNotify(object sender, TrapLine tl);

        #endregion

        #region Private Members

        private const int iTrapPort = 162;
        private const byte bTagOctetString = 0x04;

        private Socket sock;
        private Thread thrListen;
        private volatile bool bStopping;
        private int iError;
        private string sError;

        #endregion

        #region Public Members

        public event TrapNotify TrapNotifyEvent;
        public Control ControlNotify { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Binds the trap port and starts the receiving thread. A failed bind is not thrown; it is
        /// reported by Success.
        /// </summary>
        public void Listen()
        {
            Stop();
            bStopping = false;
            iError = 0;
            sError = null;
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Mono shares the port by default; a listener must own it, as it does on Windows.
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                sock.Bind(new IPEndPoint(IPAddress.Any, iTrapPort));
            }
            catch (SocketException exc)
            {
                SetError(exc);
                if (sock != null)
                    sock.Close();
                sock = null;
                return;
            }
            thrListen = new Thread(new ParameterizedThreadStart(ListenLoop));
            thrListen.IsBackground = true;
            thrListen.Name = "TrapListener";
            thrListen.Start(sock);
        }

        public void Stop()
        {
            bStopping = true;
            if (sock != null)
            {
                sock.Close();
                sock = null;
            }
            if (thrListen != null)
            {
                thrListen.Join(2000);
                thrListen = null;
            }
        }

        public bool Success(out int iError, out string sError)
        {
            iError = this.iError;
            sError = this.sError;
            return sError == null;
        }

        #endregion

        #region Private Methods

        private void SetError(SocketException exc)
        {
            iError = (int)exc.SocketErrorCode;
            sError = exc.Message;
        }

        private void ListenLoop(object oSocket)
        {
            Socket sockListen = (Socket)oSocket;
            byte[] ab = new byte[65536];
            while (!bStopping)
            {
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                int cb;
                try
                {
                    cb = sockListen.ReceiveFrom(ab, ref ep);
                }
                catch (SocketException exc)
                {
                    if (!bStopping)
                        SetError(exc);
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                string sLine = TrapText(ab, cb);
                // Datagrams that are no SNMP trap are dropped.
                if (sLine != null && !bStopping)
                    RaiseTrapNotifyEvent(new TrapLine(((IPEndPoint)ep).Address, sLine));
            }
        }

        private void RaiseTrapNotifyEvent(TrapLine tl)
        {
            TrapNotify handler = TrapNotifyEvent;
            if (handler == null)
                return;
            if (ControlNotify == null)
            {
                handler(this, tl);
                return;
            }
            try
            {
                // BeginInvoke, so Stop, called on the form's thread, never waits on a blocked post.
                ControlNotify.BeginInvoke(handler, this, tl);
            }
            catch (InvalidOperationException)
            {
                // The form is gone or has no handle yet; the trap has no one to show it.
            }
        }

        /// <summary>
        /// Reads one BER element at ib: its tag, and where its contents start and end. False when
        /// the element runs past ibEnd.
        /// </summary>
        private static bool ReadElement(byte[] ab, ref int ib, int ibEnd, out byte bTag, out int ibValue, out int ibValueEnd)
        {
            bTag = 0;
            ibValue = ibValueEnd = 0;
            if (ib + 2 > ibEnd)
                return false;
            bTag = ab[ib++];
            int cb = ab[ib++];
            if ((cb & 0x80) != 0)
            {
                int cbLength = cb & 0x7f;
                if (cbLength < 1 || cbLength > 3 || ib + cbLength > ibEnd)
                    return false;
                for (cb = 0; cbLength > 0; cbLength--)
                    cb = (cb << 8) | ab[ib++];
            }
            if (ib + cb > ibEnd)
                return false;
            ibValue = ib;
            ibValueEnd = ib = ib + cb;
            return true;
        }

        /// <summary>
        /// The text of an SNMP v1 or v2c trap or inform: its OCTET STRING variable bindings
        /// joined by spaces. Null when the datagram is no such message.
        /// </summary>
        private static string TrapText(byte[] ab, int cb)
        {
            byte bTag;
            int ib = 0, ibValue, ibEnd;
            // Message: SEQUENCE { version INTEGER, community OCTET STRING, PDU }
            if (!ReadElement(ab, ref ib, cb, out bTag, out ibValue, out ibEnd) || bTag != 0x30)
                return null;
            ib = ibValue;
            int ibPdu = 0, ibPduEnd = 0;
            for (int i = 0; i < 3; i++)
            {
                if (!ReadElement(ab, ref ib, ibEnd, out bTag, out ibPdu, out ibPduEnd))
                    return null;
            }
            // 0xA4 v1 Trap-PDU, 0xA6 InformRequest, 0xA7 SNMPv2-Trap; the variable bindings
            // are the PDU's last element.
            if (bTag != 0xA4 && bTag != 0xA6 && bTag != 0xA7)
                return null;
            int ibList = 0, ibListEnd = 0;
            for (ib = ibPdu; ib < ibPduEnd;)
            {
                if (!ReadElement(ab, ref ib, ibPduEnd, out bTag, out ibList, out ibListEnd))
                    return null;
            }
            if (bTag != 0x30)
                return null;
            List<string> ls = new List<string>();
            int ibBind, ibBindEnd, ibItem, ibItemEnd;
            for (ib = ibList; ib < ibListEnd;)
            {
                // VarBind: SEQUENCE { name OBJECT IDENTIFIER, value }
                if (!ReadElement(ab, ref ib, ibListEnd, out bTag, out ibBind, out ibBindEnd))
                    return null;
                int ibb = ibBind;
                if (!ReadElement(ab, ref ibb, ibBindEnd, out bTag, out ibItem, out ibItemEnd)
                    || !ReadElement(ab, ref ibb, ibBindEnd, out bTag, out ibItem, out ibItemEnd))
                    return null;
                if (bTag == bTagOctetString)
                    ls.Add(Encoding.ASCII.GetString(ab, ibItem, ibItemEnd - ibItem).TrimEnd('\0', '\r', '\n'));
            }
            return string.Join(" ", ls.ToArray());
        }

        #endregion
    }
}
