using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using ZenraTra.MT;
using System.Collections.Generic;

namespace PingView
{
    /// <summary>
    /// Methods and properties having to do with ping results.
    /// </summary>
    public class PingResult
    {
        /// <summary>
        /// error message, if present
        /// </summary>
        protected string sError;                // error message, if any
        /// <summary>
        /// success/failure
        /// </summary>
        protected IPStatus eipStatus = IPStatus.DestinationHostUnreachable;         // success / failure
        /// <summary>
        /// destination ping address
        /// </summary>
        protected IPAddress ipAddrHost = PingTarget.IPAddressVoid;       // destination
        /// <summary>
        /// ms roundtrip
        /// </summary>
        protected int cmsRoundTrip = -1;              // roundtrip time
        /// <summary>
        /// True if Pinger.Ping() should consider retry on failure
        /// </summary>
        protected bool bAllowRetry = true;
        /// <summary>
        /// Time of last ping attempt
        /// </summary>
        protected DateTime dtPing = PingTarget.DateTimeVoid;     // date of last ping attempt
        /// <summary>
        /// Collection of status strings
        /// </summary>
        protected static Dictionary<IPStatus, string> dictMess = new Dictionary<IPStatus,string>();

        /// <summary>
        /// Add message to Dictionary if not already present
        /// </summary>
        /// <param name="ips">message code</param>
        /// <param name="s">message</param>
        static void AddMessageIf(IPStatus ips, string s)
        {
            // The first message for a status wins; later adds for the same status are ignored.
            if (!dictMess.ContainsKey(ips))
            {
                dictMess.Add(ips, s);
            }
        }

        /// <summary>
        /// Initialize message dictionary
        /// </summary>
        static PingResult()
        {
            AddMessageIf(IPStatus.BadDestination, "Bad destination");
	        AddMessageIf(IPStatus.BadHeader, "Bad header");
	        AddMessageIf(IPStatus.BadOption, "Bad option");
	        AddMessageIf(IPStatus.BadRoute, "Bad route");
	        AddMessageIf(IPStatus.DestinationHostUnreachable, "Destination host unreachable");
	        AddMessageIf(IPStatus.DestinationNetworkUnreachable, "Destination network unreachable");
	        AddMessageIf(IPStatus.DestinationPortUnreachable, "Destination port unreachable");
	        AddMessageIf(IPStatus.DestinationProtocolUnreachable, "Destination prohibited");
	        // This line has no effect: DestinationProtocolUnreachable already received a message
	        // on the line above.
	        AddMessageIf(IPStatus.DestinationProtocolUnreachable, "Destination protocol unreachable");
	        AddMessageIf(IPStatus.DestinationScopeMismatch, "Destination scope mismatch");
	        AddMessageIf(IPStatus.DestinationUnreachable, "Destination unreachable");
	        AddMessageIf(IPStatus.HardwareError, "Hardware error");
	        AddMessageIf(IPStatus.IcmpError, "ICMP Error");
	        AddMessageIf(IPStatus.NoResources, "No Resources");
	        AddMessageIf(IPStatus.PacketTooBig, "Packet too big");
	        AddMessageIf(IPStatus.ParameterProblem, "Parameter problem");
	        AddMessageIf(IPStatus.SourceQuench, "Source quench");
	        AddMessageIf(IPStatus.Success, "Success");
	        AddMessageIf(IPStatus.TimedOut, "Timed out");
	        AddMessageIf(IPStatus.TimeExceeded, "Time exceeded");
	        AddMessageIf(IPStatus.TtlExpired, "TTL expired");
	        AddMessageIf(IPStatus.TtlReassemblyTimeExceeded, "TTL reassembly time exceeded");
	        AddMessageIf(IPStatus.Unknown, "Unknown ping error status code");
	        AddMessageIf(IPStatus.UnrecognizedNextHeader, "Unrecognized next header");
        }
        /// <summary>
        /// Static method fetches status string by status code
        /// </summary>
        /// <param name="ips">ping status code</param>
        /// <returns>status message</returns>
        public static string StatusMessage(IPStatus ips)
        {
            string s;
            
            if (!dictMess.TryGetValue(ips, out s))
            {
             // Any status without a message falls back to the Unknown text, which the static
             // constructor always adds.
             s = dictMess[IPStatus.Unknown];
            }
            return s;
        }
        /// <summary>
        /// get/set error string (if any).  Returns null by if no last-known error
        /// </summary>
        public string Error
        {
            get
            {
                return sError;
            }
            set
            {
                sError = value;
            }
        }
        /// <summary>
        /// get/set round-trip as msec 
        /// </summary>
        public int MSRoundTrip
        {
            get
            {
                return cmsRoundTrip;
            }
            set
            {
                cmsRoundTrip = value;
            }
        }
        /// <summary>
        /// get/set IPAddress of last successful ping attempt
        /// </summary>
        public IPAddress Address
        {
            get
            {
                return ipAddrHost;
            }
            set
            {
                ipAddrHost = value;
            }
        }
        /// <summary>
        /// get/set ping status
        /// </summary>
        public IPStatus Status
        {
            get
            {
                return eipStatus;
            }
            set
            {
                eipStatus = value;
            }
        }
        /// <summary>
        /// return string for ping status
        /// </summary>
        /// <returns>message</returns>
        public string StatusMessage()
        {
            return StatusMessage(eipStatus);
        }
        /// <summary>
        /// get/set DateTime of latest ping attempt
        /// </summary>
        public DateTime DateLastAttempt { get { return dtPing; } set { dtPing = value; } }
        /// <summary>
        /// true if last attempt resulted in success
        /// </summary>
        public bool Success
        {
            get
            {
                return eipStatus == IPStatus.Success;
            }
        }
        /// <summary>
        /// Sets error message from status
        /// </summary>
        public void SetStatusMessage()
        {
            // Stores the status text as the error, so ToString returns it from then on even after
            // Status changes.
            Error = StatusMessage();
        }
        /// <summary>
        /// get/set allow retry flag - defaults to true
        /// </summary>
        public bool AllowRetry { get { return bAllowRetry; } set { bAllowRetry = value; } }

        /// <summary>
        /// String representation of object - error string or status string
        /// </summary>
        /// <returns>message</returns>
        public override string ToString()
        {
            string s = sError;
            // An explicit error message takes precedence; only a null error falls back to the
            // status text.
            if (s == null)
                s = StatusMessage();
            return s;
        }
    }
    /// <summary>
    /// Work item for the Pinger Multitasker
    /// </summary>
    public class PingItem : MTDelegatedPendingItem
    {
        public PingTarget pngTarg;
        public PingItem()
        {
        }
    }
    /// <summary>
    /// Done item for Pinger Multitasker
    /// </summary>
    public class PingDone : MTDelegatedDoneItem
    {
        public PingTarget pngTarg;
        public PingResult pngrslt;
        public PingDone()
        {
        }
    }
    /// <summary>
    /// Work item for playing a sound file
    /// </summary>
    public class SoundItem : MTDelegatedPendingItem
    {
        public string sSoundFileName;
        public SoundItem()
        {
        }
    }
    /// <summary>
    /// Done item for playing a sound file
    /// </summary>
    public class SoundDone : MTDelegatedDoneItem
    {
        public SoundDone()
        {
        }
    }
    /// <summary>
    /// Record of a single ping event - success flag, time and round-trip
    /// </summary>
    public class PingNote
    {
        public DateTime dtEvent;
        /// <summary>
        /// Round trip is -1 until a value is given to the constructor.
        /// </summary>
        public int cmsRoundTrip = -1;
        public bool bSuccess = true;
        public PingNote(bool bSuccess, DateTime dt, int cms)
        {
            this.bSuccess = bSuccess;
            dtEvent = dt;
            cmsRoundTrip = cms;
        }
    }
}
