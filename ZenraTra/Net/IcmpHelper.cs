using System;
using System.Runtime.InteropServices; // r marshalling DllImport
using System.Net; // r marshalling: IPAddress
using System.Collections; // r: Hashtable
using System.Diagnostics; // r: Debug

namespace ZenraTra.Net
{
    public class IcmpHelper : IDisposable
    {
        public enum EIPStatus
        {
            Success = 0, // i IP_Success
            /// <summary>
            /// Every error code is an offset from this base; changing it shifts all codes away from
            /// the values IcmpSendEcho reports in the reply status.
            /// </summary>
            Base = 11000, // i IP_STATUS_BASE
            BufferTooSmall = (Base + 1), // i IP_BUF_TOO_SMALL
            DestinationNetUnreachable = (Base + 2), // i IP_DEST_NET_UNREACHABLE
            DestinationHostUnreachable = (Base + 3), // i IP_DEST_HOST_UNREACHABLE
            DesintationProtocolUnreachable = (Base + 4), // i IP_DEST_PROT_UNREACHABLE
            DestinationPortUnreachable = (Base + 5), // i IP_DEST_PORT_UNREACHABLE
            NoOptions = (Base + 6), // i IP_NO_RESOURCES
            BadOption = (Base + 7), // i IP_BAD_OPTION
            HardwareError = (Base + 8), // i IP_HW_ERROR
            PacketTooBig = (Base + 9), // i IP_PACKET_TOO_BIG
            /// <summary>
            /// No reply or "Request Timed Out"
            /// </summary>
            RequestTimedOut = (Base + 10), // i IP_REQ_TIMED_OUT
            BadRequest = (Base + 11), // i IP_BAD_REQ
            BadRoute = (Base + 12), // i IP_BAD_ROUTE
            TimeToLiveExpiredTransit = (Base + 13), // i IP_TTL_EXPIRED_TRANSIT
            TimeToLiveExpiredReassembly = (Base + 14), // i IP_TTL_EXPIRED_REASSEM
            ParameterProblem = (Base + 15), // i IP_PARAM_PROBLEM
            SourceQuenched = (Base + 16), // i IP_SOURCE_QUENCH
            OptionTooBig = (Base + 17), // i IP_OPTION_TOO_BIG
            BadDestination = (Base + 18), // i IP_BAD_DESTINATION
            // strange Microsoft design: the error after "BadDestination" ist IP_ADDR_DELETED!!!
            /// <summary>
            /// IP address was deleted, but let's ignore it
            /// </summary>
            AddressDeleted = (Base + 19), // i IP_ADDR_DELETED
            SpecMtuChange = (Base + 20), // i IP_SPEC_MTU_CHANGE
            MtuChange = (Base + 21), // i IP_MTU_CHANGE
            Unloaded = (Base + 22), // i IP_UNLOAD
            AddressAdded = (Base + 23), // i IP_ADDR_ADDED
            MediaConnected = (Base + 24), // i IP_MEDIA_CONNECT
            MediaDisconnected = (Base + 25), // i IP_MEDIA_DISCONNECT
            BindAdapter = (Base + 26), // i IP_BIND_ADAPTER
            UnbindAdapter = (Base + 27), // i IP_UNBIND_ADAPTER
            DeviceDoesNotExist = (Base + 28), // i IP_DEVICE_DOES_NOT_EXIST
            DuplicateAddress = (Base + 29), // i IP_DUPLICATE_ADDRESS
            InterfaceMetricChanged = (Base + 30), // i IP_INTERFACE_METRIC_CHANGE
            ReconfigSecFltr = (Base + 31), // i IP_RECONFIG_SECFLTR
            NegotiatingIPSec = (Base + 32), // i IP_NEGOTIATING_IPSEC
            InterfaceWDLCapabilityChange = (Base + 33), // i IP_INTERFACE_WOL_CAPABILITY_CHANGE
            DuplicateIPAddress = (Base + 34), // i IP_DUPLICATE_IPADD
            GeneralFailure = (Base + 50), // i IP_GENERAL_FAILURE
            /// <summary>
            /// Pending and TerminatedByRequest lie outside the numbered run, so table lookups for
            /// them rely on these exact values.
            /// </summary>
            Pending = (Base + 255),
            TerminatedByRequest = (Base + 256), // i User canceled request
        };
        /// <summary>
        /// Structure for IcmpSendEcho reply buffer
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi,Pack=1)]
        private struct ICMP_ECHO_REPLY
        {
            /// <summary>
            /// The replier's IP address
            /// </summary>
            public int Address;
            /// <summary>
            /// IP status code for the operation (from IPStatus)
            /// </summary>
            public int Status;
            /// <summary>
            /// Round Trip Time in milliseconds
            /// </summary>
            public int RoundTripTime;
            /// <summary>
            /// Reply data size
            /// </summary>
            public short DataSize;
            public short Reserved;
            public IntPtr DataPtr;
            public ICMP_OPTIONS Options;
            /// <summary>
            /// The reply buffer size passed to IcmpSendEcho is Marshal.SizeOf of this struct, so
            /// this fixed 250-character block is what gives the reply data room; shrinking it can
            /// turn replies into BufferTooSmall.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
            public string Data;
        };
        /// <summary>
        /// Structure for IcmpSendEcho request options
        /// </summary>
        [StructLayout(LayoutKind.Sequential,Pack=1)]
        private struct ICMP_OPTIONS
        {
            public byte Ttl;
            /// <summary>
            /// Type of service (usually 0)
            /// </summary>
            public byte Tos;
            /// <summary>
            /// Option flags
            /// </summary>
            public byte Flags;
            public byte OptionsSize;
            public IntPtr OptionsData;
        };
        [DllImport("icmp.dll", SetLastError = true)]
        static extern IntPtr IcmpCreateFile();
        [DllImport("icmp.dll", SetLastError = true)]
        static extern bool IcmpCloseHandle(IntPtr handle);
        [DllImport("icmp.dll", SetLastError = true)]
        static extern int IcmpSendEcho(
            IntPtr icmpHandle, int destinationAddress, string requestData, int requestSize, ref ICMP_OPTIONS requestOptions,
            ref ICMP_ECHO_REPLY replyBuffer, int replySize, int timeout
        );

        protected static Hashtable hshStatus;
        private IntPtr ICMPHandle = IntPtr.Zero;

        private static void AddError(EIPStatus eip, string sMsg)
        {
            // Indexer assignment overwrites an existing key, so a repeated status keeps the last
            // text instead of throwing.
            hshStatus[eip] = sMsg;
        }
        private static void CreateErrorTable()
        {
            int i = (int)EIPStatus.DuplicateIPAddress;
            int iDebug = (int)EIPStatus.DuplicateIPAddress;
            Debug.Assert(iDebug == i);
            // Clearing first makes a rebuild replace entries instead of adding to stale ones.
            hshStatus.Clear();
            AddError(EIPStatus.Success, "Success");
            AddError(EIPStatus.BufferTooSmall, "Buffer too small");
            AddError(EIPStatus.BadDestination, "Bad destination");
            AddError(EIPStatus.BadOption, "Bad option");
            AddError(EIPStatus.BadRequest, "Bad request");
            AddError(EIPStatus.BadRoute, "Bad route");
            AddError(EIPStatus.DesintationProtocolUnreachable, "Destination protocol unreachable");
            AddError(EIPStatus.DestinationHostUnreachable, "Destination host unreachable");
            AddError(EIPStatus.DestinationNetUnreachable, "Destination network unreachable");
            AddError(EIPStatus.DestinationPortUnreachable, "Destination port unreachable");
            AddError(EIPStatus.DeviceDoesNotExist, "Device does not exist");
            AddError(EIPStatus.DuplicateAddress, "Duplicate address");
            AddError(EIPStatus.DuplicateIPAddress, "Duplicate IP Address");
            AddError(EIPStatus.GeneralFailure, "General failure");
            AddError(EIPStatus.HardwareError, "Hardware error");
            AddError(EIPStatus.InterfaceMetricChanged, "Interface metric changed");
            AddError(EIPStatus.InterfaceWDLCapabilityChange, "Interface WDL Capability Change");
            AddError(EIPStatus.MediaConnected, "Media connected");
            AddError(EIPStatus.MediaDisconnected, "Media disconnected");
            AddError(EIPStatus.MtuChange, "MTU change");
            AddError(EIPStatus.NegotiatingIPSec, "Negotiating IPSec");
            AddError(EIPStatus.NoOptions, "No options");
            AddError(EIPStatus.OptionTooBig, "Option too big");
            AddError(EIPStatus.PacketTooBig, "Packet too big");
            AddError(EIPStatus.ParameterProblem, "Parameter problem");
            AddError(EIPStatus.Pending, "Pending");
            AddError(EIPStatus.ReconfigSecFltr, "Reconfiguring security filter");
            AddError(EIPStatus.RequestTimedOut, "Request timed out");
            AddError(EIPStatus.SourceQuenched, "Source quenched");
            AddError(EIPStatus.SpecMtuChange, "Spec MTU changed");
            AddError(EIPStatus.TimeToLiveExpiredReassembly, "Time-to-live expired (reassembly)");
            AddError(EIPStatus.TimeToLiveExpiredTransit, "Time-to-live expired");
            AddError(EIPStatus.UnbindAdapter, "Adapter unbound");
            AddError(EIPStatus.Unloaded, "Unloaded");
            AddError(EIPStatus.TerminatedByRequest, "Terminated by request");
        }
        /// <summary>
        /// Get the text description for IP status code
        /// </summary>
        /// <param name="eip">The IP status code</param>
        /// <returns></returns>
        public static string ErrorMessage(EIPStatus eip)
        {
            // Statuses with no entry, such as Base, AddressDeleted or AddressAdded, fall back to
            // the GeneralFailure text, so this never returns null while the table is filled.
            if (hshStatus.ContainsKey(eip))
                return (string)hshStatus[eip];
            return (string)hshStatus[EIPStatus.GeneralFailure];
        }
        /// <summary>
        /// This Name Lookup-Function resolves the host address and returns it
        /// </summary>

        public static bool Resolve(string sHost, out IPAddress ipAddr, out string sError)
        {
            bool bResolved = false;

            // On failure the out value is the all-zero address rather than null, so callers must
            // check the return value.
            ipAddr = new IPAddress(0);
            sError = null;
            try
            {
                IPHostEntry iphe = Dns.GetHostEntry(sHost);
                // The first IPv4 address of the list is used, as the ping is IPv4 only. A list
                // without one throws here and is reported through sError like any lookup failure.
                ipAddr = Array.FindAll(iphe.AddressList, ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)[0];
                bResolved = true;
            }
            catch (Exception ex)
            {
                sError = ex.Message;
            }

            return bResolved;
        }

        /// <summary>
        /// Initializes static members of the IcmpHelper class
        /// </summary>
        static IcmpHelper()
        {
            // The table must exist before CreateErrorTable runs, since AddError writes into it.
            hshStatus = new Hashtable();
            CreateErrorTable();
        }
        /// <summary>
        /// Constructor to create the ICMP handle
        /// </summary>
        public IcmpHelper()
        {
            // Each instance owns one handle, released in Dispose; every Ping on this instance goes
            // through it.
            ICMPHandle = IcmpCreateFile();
        }
        
        /// <summary>
        /// Ping a host and retrieve the round trip time in milliseconds
        /// </summary>
        /// <param name="sHost">IP address or hostname</param>
        /// <param name="cmsTimeOut">Time-out in msec (e.g. 1000 = 1 sec)</param>
        /// <param name="ipAddr">The responding IP address</param>
        /// <param name="cmsRoundTrip">The round trip time in milliseconds (RTT)</param>
        /// <returns>EIPStatus</returns>
        public EIPStatus Ping(string sHost, int cmsTimeOut, out IPAddress ipAddr, out int cmsRoundTrip)
        {
            // -1 marks "no measurement" for the early return when the host cannot be found.
            cmsRoundTrip = -1;
            // if is IPAddress    
            if (!(IPAddress.TryParse(sHost, out ipAddr) || Resolve(sHost, out ipAddr, out string sError)))
                return EIPStatus.DestinationHostUnreachable; // IP couldn't be parsed from string and it didn't resolve from a DNS to IP
            return Ping(ipAddr, cmsTimeOut, out cmsRoundTrip);
        }
        public EIPStatus Ping(IPAddress IP, int cmsTimeOut, out int cmsRoundTrip)
        {
            // GetAddressBytes returns network byte order and BitConverter reads it in machine
            // order, so on little-endian Windows the int carries the bytes unchanged, as
            // IcmpSendEcho expects. Only an IPv4 address gives the four bytes this needs.
            cmsRoundTrip = -1;
            if (IP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return EIPStatus.BadDestination;
            int iIP = BitConverter.ToInt32(IP.GetAddressBytes(), 0);
            // Payload length is taken from the string, here 1, and passed as requestSize.
            string sDataBuff = "x";                 // 1 byte dummy

            ICMP_OPTIONS oReqOptions = new ICMP_OPTIONS();
            ICMP_ECHO_REPLY oRep = new ICMP_ECHO_REPLY();

            // 255 is the largest value the byte field holds, so the request may cross as many hops
            // as possible.
            oReqOptions.Ttl = byte.MaxValue;      //Default

            // A zero return count means no reply was written; the reason is then in the last error.
            int cRx = IcmpSendEcho(ICMPHandle, iIP, sDataBuff, sDataBuff.Length, ref oReqOptions, ref oRep, Marshal.SizeOf(oRep), cmsTimeOut);
            // Copied even when the status is not Success, so callers should check the returned
            // status before trusting this value.
            cmsRoundTrip = oRep.RoundTripTime;
            if (0 == cRx)
            {
                int iError = Marshal.GetLastWin32Error();
                return (iError > (int)EIPStatus.Base) ? (EIPStatus)iError : EIPStatus.GeneralFailure;
            }
            return (EIPStatus)(oRep.Status);
        }


        public void Dispose()
        {
            // Resetting to zero after closing makes a second Dispose call do nothing.
            if (ICMPHandle != IntPtr.Zero)
                IcmpCloseHandle(ICMPHandle);
            ICMPHandle = IntPtr.Zero;
        }
    }
}
