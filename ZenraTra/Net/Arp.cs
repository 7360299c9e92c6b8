using System;
using System.IO;

namespace ZenraTra.Net
{
    /// <summary>
    /// MAC address of a host on the local network. The kernel's neighbour table (/proc/net/arp)
    /// is read; it holds an entry once the host has been reached, for example by a ping.
    /// </summary>
    public class Arp
    {
        #region Constants

        private const string sfnNeighbours = "/proc/net/arp";
        /// <summary>
        /// ERROR_BAD_NET_NAME: no ARP reply, so no MAC address is known for the host.
        /// </summary>
        private const uint uiErrorNoReply = 67;
        private const string sMACVoid = "00:00:00:00:00:00";

        #endregion

        #region Nested Types

        public class ArpException : Exception
        {
            private uint uiWin32ErrorCode;

            public ArpException(string sMessage, uint uiWin32ErrorCode) : base(sMessage)
            {
                this.uiWin32ErrorCode = uiWin32ErrorCode;
            }

            public uint Win32ErrorCode { get { return uiWin32ErrorCode; } }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the MAC address of sAddress as lowercase hex pairs joined by '-'.
        /// Throws ArpException when the table has no complete entry for it.
        /// </summary>
        public static string Send(string sAddress)
        {
            string[] asLines;
            try
            {
                asLines = File.ReadAllLines(sfnNeighbours);
            }
            catch (Exception exc)
            {
                throw new ArpException(exc.Message, uiErrorNoReply);
            }

            // The first line holds the column titles: IP address, HW type, Flags, HW address.
            for (int i = 1; i < asLines.Length; i++)
            {
                string[] asFields = asLines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (asFields.Length < 4 || asFields[0] != sAddress || asFields[3] == sMACVoid)
                    continue;
                return asFields[3].Replace(':', '-').ToLower();
            }
            throw new ArpException(string.Format("No MAC address known for {0}", sAddress), uiErrorNoReply);
        }

        #endregion
    }
}
