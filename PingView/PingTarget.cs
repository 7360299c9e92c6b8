#region --- external reference ---

using System;
using System.Net;

#endregion

namespace PingView {

    public class PingTarget : PingTargetHolder {
        #region --- state change notification scheme ---

        private StateChangeNotify scnHandlers;
        public enum EChange { PingComplete, Reset, PropertiesChanged, Deleted }

        public enum EType { ICMPPing, TCP, PingViewServer, Group }

        public delegate void StateChangeNotify(PingTarget pt, EChange echg);

        /// <summary>
        /// only one handler/receiver is expected for this event
        /// this handler is the 'ListServer.StateChangedHandler'
        /// all other objenrs need to add handlers to the 'ListServer' rather than the target directly
        /// </summary>
        public event StateChangeNotify StateChangeNotifyEvent {
            // Lock-free add: a new combined delegate is built from the current one and swapped in
            // only if no other thread changed the field meanwhile; otherwise the loop retries with
            // the newer value.
            add {
                StateChangeNotify dg = scnHandlers;
                StateChangeNotify dgCmp;
                do {
                    dgCmp = dg;
                    StateChangeNotify dgNew = (StateChangeNotify)
                        Delegate.Combine(dgCmp, value);
                    dg = System.Threading.Interlocked.CompareExchange
                        <StateChangeNotify>(ref scnHandlers, dgNew, dgCmp);
                } while (dg != dgCmp);
            }
            // Same compare-and-swap retry as add, so a concurrent add or remove is never lost.
            remove {
                StateChangeNotify dg = scnHandlers;
                StateChangeNotify dgCmp;
                do {
                    dgCmp = dg;
                    StateChangeNotify dgNew = (StateChangeNotify)
                        Delegate.Remove(dgCmp, value);
                    dg = System.Threading.Interlocked.CompareExchange
                        <StateChangeNotify>(ref scnHandlers, dgNew, dgCmp);
                } while (dg != dgCmp);
            }
        }
        #endregion

        #region static utility functions

        /// <summary>
        /// Returns false with u set to null for any input the Uri constructor rejects, including
        /// null and relative paths such as "host.example" without a scheme.
        /// </summary>
        public static bool ParseUri(string sUrl, out Uri u) {
            u = null;
            bool bSuccess = false;
            try {
                u = new Uri(sUrl);
                bSuccess = true;
            } catch {
                // default values will be returned
            }
            return bSuccess;
        }

        public static string ExtractDomain(string sUrl) {
            Uri uri;
            if (!ParseUri(sUrl, out uri)) {
                return null;
            }
            return uri.Host;
        }

        public static string WebURL(string sAddress, int iPort) {
            if (sAddress == null || sAddress.Length == 0) {
                return null;
            }
            UriBuilder ub = new UriBuilder(Uri.UriSchemeHttp, sAddress);
            if (iPort >= 0) {
                ub.Port = iPort;
            }
            return ub.ToString();
        }

        public static IPAddress IPAddressVoid {
            get { return ipVoid; }
        }
        private static IPAddress ipVoid = IPAddress.Parse("0.0.0.0");

        public static DateTime DateTimeVoid {
            get { return ZenraTra.General.GeneralDefaults.DateVoid; }
        }

        public static bool IsAddressableType(EType eType) {
            return eType != EType.Group;
        }

        public static bool IsBrowsableType(EType eType) {
            return eType == EType.ICMPPing || eType == EType.TCP;
        }

        public static bool IsRemoteTargetType(EType eType) {
            return eType == EType.PingViewServer;
        }

        public static bool IsProxyableType(EType eType) {
            return eType == EType.ICMPPing || eType == EType.TCP;
        }
        #endregion

        #region internal state

        private string sIP;
        private string sName;
        private string sLocation;
        private string sRepair;
        private string sManagementURL;
        private bool bIgnore;
        private string sMACAddress;
        private bool bVital;
        private EType eType;
        private bool bServerPassStatus;
        private PingTarget ptParent;
        private PingCollection pngColl;
        private string sStatus;
        private bool bComplete;
        private int cPingsOK;
        private int cPingsTotal;
        private int cMsTotal;
        private object oTag;
        private float fKDistance;
        private float fPingsTotal;
        private float fPingsOKTotal;
        private float fMsTotal;
        private PingCollection pcCollRemote;
        private bool bRemote;
        private string sProxyExtension;

        private int iPort = -1;
        private int cPings = 4;
        private bool bSuccess = true;
        private bool bSuccessPrior = true;
        // This is set only upon a successful ping, or DNS lookup, or the command to do or clear such
        // IPAddressVoid would indicated a value not obtain (either the last ping failed or the last poking of DNS or the command to resets such.
        private DateTime dtLastOK = DateTimeVoid;
        private IPAddress ipAddrDNS = ipVoid;
        private static readonly int cNotesMax = 200;
        private ZenraTra.General.MovingAverage mavg = new ZenraTra.General.MovingAverage(20); // remember the 20 most recent delays
        private int iLastCycleAttempted = -1;
        private System.Collections.Generic.List<PingNote> lstNotes = new System.Collections.Generic.List<PingNote>();
        private string sRemotePassword = PVHelperDefaults.DefaultRemoteAccessPassword;
        private bool bExpanded = true;
        /// guid of the remote server target associated with remote (assigned to a target on the this machine
        private System.Guid guidRemote = System.Guid.Empty;
        /// guid of the proxy server target associated with remote (assigned to a target on the this machine
        private System.Guid guidProxy = System.Guid.Empty;

        #endregion

        /// <summary>
        /// The XML serializer uses this constructor; fields keep their declared defaults, such as 4
        /// pings and port -1.
        /// </summary>
        internal PingTarget() {  // xml deserialization prefers an inaccessible constructor
        }

        /// <summary>
        /// A null name falls back to the address so the tree always has a label.
        /// </summary>
        internal PingTarget(string sIP, string sName, int cPings) {
            this.sIP = sIP;
            this.sName = sName;
            if (this.sName == null) {
                this.sName = sIP;
            }
            this.cPings = cPings;
        }

        /// <summary>
        /// IP address dotted, or a DNS domain name
        /// </summary>
        public string Address {
            get { return sIP; }
            set {
                ExceptionIfRunning();
                // The old address is parsed from the stored string rather than resolved, so
                // changing a name-based address does no DNS lookup here.
                IPAddress ipOld = IPAddress;  // DNS lookup avoidance optimization
                IPAddress ipNew = ConvertAddress(value);
                bool bDirty = false;

                // clean up for display
                if (IsVoidAddress(ipNew)) {
                    bDirty = true;
                    sIP = value;
                } else if (!ipOld.Equals(ipNew)) {
                    bDirty = true;
                    sIP = ipNew.ToString();
                }
                // invalidate resolved DNS address if the target has been added to a collection
                if (bDirty && (pngColl != null)) {
                    IPAddressDNS = ipNew;
                    SetDirty();
                }
            }
        }

        public EType Type {
            get { return eType; }
            set {
                // must check this because 'Type' may also be set during deserialization before collection parents and pings are setup
                if (eType != value) {
                    ExceptionIfRunning();

                    eType = value;
                    // override values are set for ICMP ping
                    if (eType == EType.ICMPPing) {
                        // Switching to ICMP clears the port, and the Port getter always reports -1
                        // for ICMP whatever is stored.
                        iPort = -1;   // there is no selectable port for an ICMP Ping
                    }
                    SetDirty();
                }
            }
        }

        public bool IsRealTarget {    // all but groups are real targets
            get { return Type != EType.Group; }
        }

        public bool IsAddressableTarget {
            get { return IsAddressableType(Type); }
        }

        public bool IsBrowseableTarget {
            get { return IsBrowsableType(Type); }
        }

        public int Port {
            get {
                if (eType == EType.ICMPPing) {  // port number is undefined for ICMP ping
                    return -1;
                }
                return iPort;
            }
            set {
                // Kept to compare after assignment, so SetDirty runs only when the stored port
                // really changed.
                int iPortOld = iPort; // default return value - for determining if the current values were over-written

                // short circuit if unchanged
                if (iPort == value) {
                    return;
                }
                ExceptionIfRunning();

                EType eTypeNow = this.eType;
                // ICMP and group targets accept any port only while detached from a collection,
                // which lets deserialization restore the field in any order; once attached this
                // throws. Other types accept only 0 to 65535.
                if (eTypeNow == EType.ICMPPing || eTypeNow == EType.Group) {
                    if (Collection == null) {
                        iPort = value;   // reset while loading
                    } else {
                        throw new ApplicationException("ICMP Ping does not support port numbering");
                    }
                } else {
                    // sanity check port number
                    if (value < 0 || value > IPEndPoint.MaxPort) {
                        throw new ApplicationException("invalid port number assigned to target");
                    }
                    iPort = value;
                }
                if (iPort != iPortOld) {
                    SetDirty();
                }
            }
        }

        public string Name {
            get { return sName; }
            set {
                ExceptionIfRunning();
                if (sName == value) {
                    return;
                }
                sName = value;
                SetDirty();
            }
        }

        public bool Expanded {
            get { return bExpanded; }
            set {
                if (bExpanded == value) {
                    return;
                }
                bExpanded = value;
                SetDirty();
            }
        }

        public override string ToString() {      //for display in the tree
            if (sName != null) {
                return sName;
            }
            return sIP;
        }

        /// <summary>
        /// An explicit management URL takes priority over the one built from the address; groups
        /// never have a URL.
        /// </summary>
        public string WebURL() {    // Uri cannot be serialized, thus the string derived from it is stored
            if (!IsRealTarget) {
                return null;
            }
            if (ManagementURL != null) {
                return ManagementURL;
            }
            return WebURL(Address, Port);
        }

        public string Location {
            get { return sLocation; }
            set {
                if (sLocation == value) {
                    return;
                }
                sLocation = value;
                SetDirty();
            }
        }
        public string Repair {
            get { return sRepair; }
            set {
                sRepair = value;
                SetDirty();
            }
        }
        public bool Vital {
            get { return bVital; }
            set {
                ExceptionIfRunning();
                bVital = value;
                SetDirty();
            }
        }

        /// <summary>
        /// A node counts as vital if it or any descendant is marked vital.
        /// </summary>
        public bool IsVital() {
            // we double check that the parent is vital although that is not representable or enforceable by the user
            if (Vital) {
                return true;
            }
            return vitalDescendentsWorker(Branches);
        }

        private static bool vitalDescendentsWorker(System.Collections.ArrayList alChildren) {
            foreach (PingTarget pt in alChildren) {
                if (pt.Vital || vitalDescendentsWorker(pt.Branches)) {
                    return true;
                }
            }
            return false;
        }

        public bool Ignore {
            get { return bIgnore; }
            set {
                ExceptionIfRunning();
                if (bIgnore == value) {
                    return;
                }
                bIgnore = value;
                // Ignoring a target drops its remote device list; the RemoteCollection getter also
                // hides it while ignored.
                if (bIgnore) {    // ignored servers don't get proxied, so drop the remote collection
                    pcCollRemote = null;
                }
                SetDirty();
            }
        }

        public bool ServerPassStatus {
            get { return bServerPassStatus; }
            set {
                ExceptionIfRunning();
                if (bServerPassStatus == value) {
                    return;
                }
                bServerPassStatus = value;
                SetDirty();
            }
        }

        public string MACAddress {
            get { return sMACAddress; }
            set {
                // 'hard code' empty strings to null values (so XML serializer will produce correct XML)
                if (value != null && value.Length == 0) {
                    value = null;
                }
                sMACAddress = value;
                SetDirty();
            }
        }
        public string ManagementURL {
            get { return sManagementURL; }
            set { sManagementURL = value; SetDirty(); }
        }

        /// <summary>
        /// pings per cycle
        /// </summary>
        public int Pings {
            get { return cPings; }
            set {
                ExceptionIfRunning();
                if (cPings == value) {
                    return;
                }
                cPings = value;
                SetDirty();
            }
        }
        /// <summary>
        /// Physical distance from PingMasterServer
        /// </summary>
        public float Distance {
            get { return fKDistance; }
            set { fKDistance = value; SetDirty(); }
        }

        /// <summary>
        /// Total count of pings processed since history was lastly reset
        /// </summary>
        public float HistoricalPings {
            get { return fPingsTotal; }
            set { fPingsTotal = value; }
        }
        /// <summary>
        /// Total count of successful pings since instantation or resetting history
        /// </summary>
        public float HistoricalPingsOK {
            get { return fPingsOKTotal; }
            set { fPingsOKTotal = value; }
        }
        /// <summary>
        /// Total of round trip ping times since history wason last reset
        /// </summary>
        public float HistoricalMsTotal {
            get { return fMsTotal; }
            set { fMsTotal = value; }
        }
        /// <summary>
        /// average ping delay/round-trip time.  Divide by zero exceptions are stopped.
        /// </summary>
        public float HistoricalPingAverage {
            // Returns -1 until at least one successful ping is counted; otherwise the mean, for
            // example 450 ms over 3 pings gives 150.
            get {
                if (HistoricalPingsOK < 1)
                    return -1;
                else
                    return this.HistoricalMsTotal / HistoricalPingsOK;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PingTarget Parent {
            get { return ptParent; }
            set {
                ExceptionIfRunning();
                if (ptParent == value) {
                    return;
                }
                ptParent = value;
                SetDirty();
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsIgnored { // returns true if in the chain-of-control this target or any parent is targetted
            get {
                // Walks from this node up to the root, so ignoring any ancestor ignores the whole
                // branch below it.
                for (PingTarget pt = this; pt != null; pt = pt.Parent) {
                    if (pt.Ignore) {
                        return true;
                    }
                }
                return false;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PingCollection Collection {
            get { return pngColl; }
        }

        /// <summary>
        /// Only the first IPv4 entry is used; IPv6 results are skipped. Any lookup failure, or a
        /// host with no IPv4 entry, returns the void address rather than throwing.
        /// </summary>
        public static IPAddress GetIPv4Address(string sDomain) {    // GetHostEntry() can return other stuff 
            IPAddress ipaFound = IPAddressVoid;
            try {
                IPHostEntry ipHost = Dns.GetHostEntry(sDomain);
                for (int i = 0; i < ipHost.AddressList.Length; i++) {
                    IPAddress ipaTest = ipHost.AddressList[i];
                    if (IsIPv4Address(ipaTest)) {
                        ipaFound = ipaTest;
                        break;
                    }
                }
            } catch {
                // just return the defaults
            }
            return ipaFound;
        }

        public static bool IsIPv4Address(IPAddress ipa) {
            return ipa.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Order of lookup: the cached DNS result, then the address as a literal IPv4 value, then a
        /// DNS query for the host part of a URI, or for the whole address when it is a bare host
        /// name with no scheme.
        /// </summary>
        public IPAddress GetIPAddress() {
            if (!IsVoidAddress(ipAddrDNS)) {
                return ipAddrDNS;
            }

            IPAddress ip = ConvertAddress(Address);
            if (!IsVoidAddress(ip)) {
                return ip;
            }

            string sDomain = ExtractDomain(Address);
            if (sDomain == null) {
                sDomain = PingCollection.NullIfEmpty(Address);
            }
            if (sDomain == null) {
                return (IPAddressVoid);
            }
            return GetIPv4Address(sDomain);
        }

        public int LastCycleAttempted {
            get {
                int iCycle;
                lock (this) {
                    iCycle = iLastCycleAttempted;
                }
                return iCycle;
            }
            set {
                lock (this) {
                    iLastCycleAttempted = value;
                }
            }
        }

        /// <summary>
        /// The time purge runs only when the target is in a collection whose history limit is
        /// positive; with a zero limit only the count cap below applies.
        /// </summary>
        internal void AddNote(bool bSuccess, DateTime dt, int cmsDelay) {
            if (Collection != null) {
                // purge old notes first
                if (Collection.HistoryMaximumTimeSpan.Ticks > 0) {
                    DateTime dtNow = DateTime.Now;
                    while (lstNotes.Count > 0) {
                        PingNote noteStale = lstNotes[0];
                        TimeSpan ts = dtNow - noteStale.dtEvent;
                        // Notes are kept in time order, so the first note inside the limit ends
                        // the purge.
                        if (ts < Collection.HistoryMaximumTimeSpan) {
                            break;   // bail: old notes have all been purged
                        }
                        lstNotes.RemoveAt(0);
                    }
                }
            }
            // shrink list back down to half its size 
            // logic here is to only shrink after every 25 notes have accumulated beyond cNotesMax (this should happen rarely)
            if (lstNotes.Count >= cNotesMax) {
                System.Collections.Generic.List<PingNote> lstKept = new System.Collections.Generic.List<PingNote>();
                int i = 0;
                foreach (PingNote note in lstNotes) {
                    if ((i++ % 2) == 1) {
                        lstKept.Add(note);  // copy only odd elements
                    }
                }
                lstNotes = lstKept;
            }
            // add the new note
            lstNotes.Add(new PingNote(bSuccess, dt, cmsDelay));
            RaiseStateChangeEvent(EChange.PingComplete);
        }

        internal void AddNoteOld(bool bSuccess, DateTime dt, int cmsDelay) {
            lstNotes.Add(new PingNote(bSuccess, dt, cmsDelay));
            // keep note collection trimmed
            while (lstNotes.Count > cNotesMax) {
                // remove oldest note
                lstNotes.RemoveAt(0);
            }
            RaiseStateChangeEvent(EChange.PingComplete);
        }

        public override void SetDirty() {
            if (Collection != null) {
                Collection.Dirty = true;
            }
            RaiseStateChangeEvent(EChange.PropertiesChanged);
        }

        /// <summary>
        /// Requires a collection; reads its current cycle number under the target lock.
        /// </summary>
        internal void SetCycle() {
            lock (this) {
                iLastCycleAttempted = Collection.Cycle;
            }
        }

        /// <summary>
        /// Leaving a collection marks the old collection dirty so its removal is saved; assigning
        /// the same collection does nothing.
        /// </summary>
        internal void SetCollection(PingCollection pngColl) {
            ExceptionIfRunning();

            if (this.pngColl == pngColl) {
                return;
            }
            if (this.pngColl != null) {
                // assume that if this is called to an non-empty target that it's being detached and is being set dirty
                this.pngColl.Dirty = true;
            }
            this.pngColl = pngColl;
        }

        public bool Success {
            get { return bSuccess; }
            set { bSuccess = value; }
        }

        public bool SuccessPrior {
            get { return bSuccessPrior; }
            set { bSuccessPrior = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool Altered {
            get { return Success != SuccessPrior; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool Complete {
            get { return bComplete; }
            set { bComplete = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int DelayAverageMilliseconds {    // average round trip delay to ping, since the last reset
            get {
                int cMsAvg;
                lock (this) {
                    // Returns -1 before any success instead of dividing by zero, for example 300
                    // ms over 3 successes gives 100.
                    cMsAvg = (Successes < 1) ? -1 : (cMsTotal / Successes);
                }
                return cMsAvg;
            }
        }


        [System.Xml.Serialization.XmlIgnore]
        public int Failures {
            get {
                int cPingsFailed;
                lock (this) {
                    cPingsFailed = cPingsTotal - cPingsOK;
                }
                return cPingsFailed;
            }
        }

        public int Successes {
            get {
                int cOk;
                lock (this) {
                    cOk = cPingsOK;
                }
                return cOk;
            }

            set {
                lock (this) {
                    cPingsOK = value;
                }
            }
        }

        public int Attempts {
            get {
                int cAttempts;
                lock (this) {
                    cAttempts = cPingsTotal;
                }
                return cAttempts;
            }

            set {
                lock (this) {
                    cPingsTotal = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public PingCollection RemoteCollection {
            get {
                // Ignored targets and non-server targets always report no remote collection,
                // whatever is stored.
                if (Ignore || !IsRemoteTarget) {
                    return null;   // return null for ignored
                }
                return pcCollRemote;
            }
            set {
                // Interface pingrow.cs:GetNode() may cause this to be sent a null value while editing the target tree.
                if (value != null) {
                    if (!IsRemoteTarget) {
                        throw new ApplicationException("Attempt to add remote collection to non-remote-server node/target");
                    }
                    if (Ignore) {
                        throw new ApplicationException("Attempt to add remote collection to ignored target");
                    }
                }
                ApplyRemoteCollection(value);
            }
        }

        public bool HasRemoteCollection {
            get { return RemoteCollection != null; }
        }

        /// <summary>
        /// Is target is a ping view server to which authenticated connections may be sent?
        /// </summary>
        public bool IsRemoteTarget {
            get { return IsRemoteTargetType(Type); }
        }

        public bool IsProxied {  // has proxy member - it doesn't necessarily mean the server is responsive
            get {
                // it is not possible to test that the proxy member is a member of the collection's proxy dictionary since this target
                // may not yet have a collection assigned, such as will occur during static load/deserialization

                return ProxyGuid != Guid.Empty;
            }
        }

        public bool IsProxyExtension {  // has proxy member - it doesn't necessarily mean the server is responsive
            get {
                return IsProxied && ProxyExtension != null;
            }
        }

        public bool IsProxyable {  // illegal for group/folder entities to have proxies assigned
            get { return IsProxyableType(eType); }
        }

        /// <summary>
        /// Remote servers and proxied targets are not local; everything else is.
        /// </summary>
        public bool IsLocal {
            get {
                if (IsRemoteTarget) {  // PingView servers must always be be local to the caller
                    return false;
                }
                if (this.IsProxied) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Looks up the proxy in the collection's dictionary, so the target must be in a collection
        /// and its guid must be a dictionary key.
        /// </summary>
        public PVHTTPProxyLib.ProxyServer Proxy {
            get {
                if (!IsProxied) {
                    return null;
                }
                return Collection.ProxyDictionary[ProxyGuid];
            }
        }

        /// <summary>
        /// remote collection serialization operator used for hard caches
        /// </summary>
        public string XmlRemoteCollection {
            // Only readable and writable while a PingCollection serialization runs on the current
            // thread; any other use throws.
            get {
                if (!PingCollection.IsSerializationActiveOnThisThread) {
                    throw new ApplicationException("PingCollection.XmlRemoteCollection only available during serialization");
                }
                if (pcCollRemote == null) {
                    return null;
                } else {
                    return pcCollRemote.SaveToString();
                }
            }
            set {
                if (!PingCollection.IsSerializationActiveOnThisThread) {
                    throw new ApplicationException("PingCollection.XmlRemoteCollection only available during serialization");
                }
                if (value == null) {
                    pcCollRemote = null;
                } else {
                    PingCollection pcRemote = PingCollection.LoadFromString(value);
                    ApplyRemoteCollection(pcRemote);
                }
            }
        }

        /// <summary>
        /// Every target loaded from a remote server is flagged as remote, and the flag stays with
        /// it after the collection is replaced.
        /// </summary>
        private void ApplyRemoteCollection(PingCollection pcCollRemoteNew) {
            pcCollRemote = pcCollRemoteNew;
            // mark all elements of proxied data using this flag - thus protecting intranet, etc., master traffic from the outside
            // but allow intranet ping servers to look at secondary servers
            // the purpose here is to persist the indicator 'remote'
            if (pcCollRemote == null) {
                return;
            }  // null indicates deletion of the remote collection
            foreach (PingTarget pt in pcCollRemote) {
                pt.bRemote = true;
            }
        }

        public bool IsRemote {   // used by on client to label a target as remote
            get { return bRemote; }
        }

        public string RemotePassword {
            get { return sRemotePassword; }
            set { sRemotePassword = value; }
        }

        public Guid RemoteGuid {
            get { return guidRemote; }
            set { guidRemote = value; }
        }

        public Guid ProxyGuid {
            get { return guidProxy; }
            // Clearing the proxy with Guid.Empty also clears the extension, since an extension has
            // no meaning without a proxy.
            set {
                guidProxy = value;
                SetDirty();
                if (!IsProxied) {
                    ProxyExtension = null;
                }
            }
        }

        /// <summary>
        /// textual appendix to URL proxied in requests
        /// normalizes null empty/white space changes to null
        /// </summary>
        public string ProxyExtension {
            get { return sProxyExtension; }
            set {
                string sValue = value;
                // Null, empty and whitespace-only text become null; other values are trimmed.
                if (string.IsNullOrWhiteSpace(sValue)) {
                    sValue = null;
                } else {
                    sValue = sValue.Trim();
                }
                sProxyExtension = sValue;
                SetDirty();
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public object Tag {
            get { return oTag; }
            set { oTag = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        public ZenraTra.General.MovingAverage MovingAverageDelay {
            get { return mavg; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.List<PingNote> Notes {
            get { return lstNotes; }
        }

        #region private members
        internal void ExceptionIfRunning() {
            if (pngColl != null) {
                pngColl.ExceptionIfRunning();
            }
        }

        /// <summary>
        /// Runs under the target lock so that counters, the moving average and the notes are
        /// updated together with the Success flag.
        /// </summary>
        internal void SetComplete(PingDone pngDone) {
            DateTime dtNow;

            lock (this) {
                bComplete = true;
                SuccessPrior = Success;
                dtNow = DateTime.Now;
                // The assignment inside the condition stores the new Success value and tests it in
                // one step; SuccessPrior was copied just above, so Altered compares this result
                // with the one before it.
                if (Success = (pngDone.pngrslt.Status == System.Net.NetworkInformation.IPStatus.Success)) {
                    cMsTotal += pngDone.pngrslt.MSRoundTrip;
                    mavg.Add((float)pngDone.pngrslt.MSRoundTrip);
                    dtLastOK = pngDone.pngrslt.DateLastAttempt;
                    // A result without an attempt time falls back to now, so the last-success time
                    // is never left void after a success.
                    if (dtLastOK == DateTimeVoid) {
                        dtLastOK = dtNow;
                    }
                    AddNote(true, dtLastOK, pngDone.pngrslt.MSRoundTrip);
                    cPingsOK++;
                    fPingsOKTotal += 1;
                    fMsTotal += pngDone.pngrslt.MSRoundTrip;
                    // A successful reply refreshes the cached DNS address; a reply with no address
                    // or a void address clears it, so GetIPAddress will resolve again.
                    IPAddressDNS = (pngDone.pngrslt.Address == null || IsVoidAddress(pngDone.pngrslt.Address)) ? IPAddressVoid : pngDone.pngrslt.Address;
                } else {
                    // A failure has no round-trip time, so the note records the current
                    // moving-average delay instead.
                    AddNote(false, dtNow, (int)pngDone.pngTarg.MovingAverageDelay.Average());
                }
            }
            // Set outside the lock.
            sStatus = pngDone.pngrslt.ToString();
        }

        internal void TallyPing() {
            lock (this) {
                cPingsTotal++;
                fPingsTotal += 1;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public IPAddress IPAddressDNS {
            get { return ipAddrDNS; }
            set {
                // Changing the address marks the collection dirty only once the target belongs to
                // one, so loading does not set the dirty flag.
                if (!ipAddrDNS.Equals(value)) {
                    ipAddrDNS = value;
                    if (pngColl != null) {
                        SetDirty();
                    }
                }
            }
        }

        // used by serialization methods
        public string AddressDNS {
            // Serialized as text because IPAddress has no XML form; an unparsable value loads as
            // the void address.
            get { return IPAddressDNS.ToString(); }
            set { IPAddressDNS = ConvertAddress(value); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public IPAddress IPAddress {
            get { return ConvertAddress(Address); }
        }

        public DateTime TimeLastSuccessfulPing {  //This value only changes upon a successful ping
            get { return dtLastOK; }
            set { this.dtLastOK = value; }
        }
        // sensable display
        public string DisplayTimeLastSuccessfulPing() {
            // Uses the success count rather than the date, so a date restored without any counted
            // success still shows "(never)".
            if (Successes == 0) {
                return "(never)";
            }
            return dtLastOK.ToString();
        }

        public TimeSpan ElapsedSinceLastSuccessfulPing() {
            TimeSpan ts;
            lock (this) {
                DateTime dtNow = DateTime.Now;
                // With no attempts the elapsed time is zero rather than the span since the void
                // date.
                ts = dtNow - ((Attempts > 0) ? this.dtLastOK : dtNow);
            }
            return ts;
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Status {  // ping results in text
            get { return sStatus; }
            set { sStatus = value; }
        }

        public void Delete() {
            Delete(false);
        }
        /// <summary>
        /// The Deleted event goes out first while the target is still in the tree and collection,
        /// so handlers can still inspect its position.
        /// </summary>
        internal void Delete(bool bPromoteChildren) {
            ExceptionIfRunning();

            RaiseStateChangeEvent(EChange.Deleted);
            Detach();
            DeleteChildren(bPromoteChildren);
            SetCollection(null); // help garbage collection
        }
        internal void DeleteChildren(bool bPromoteChildren) {
            ExceptionIfRunning();

            // The destination for promoted children is this node's parent list, or the
            // collection's top level for a root node; pngColl must be set for a root node here.
            System.Collections.ArrayList alParent = (Parent == null) ? pngColl.Branches : Parent.Branches;

            // Each pass removes the first child, either by moving it up (adding detaches it) or by
            // deleting it, so the loop ends when the list is empty.
            while (Branches.Count > 0) {
                PingTarget ptChild = (PingTarget)Branches[0];
                if (bPromoteChildren) {
                    alParent.Add(ptChild);  // add does a Detach()
                } else {
                    ptChild.Delete();  // recursive deletion of descendants
                }
            }
            // Promoted children still point at this node as parent, so parents and collections are
            // reassigned across the whole collection.
            if (bPromoteChildren) {
                SetParents(Collection);  // tidy up reparenting
            }
        }

        /// <summary>
        /// A target outside any collection is left untouched; Parent itself is not cleared here.
        /// </summary>
        internal void Detach() {
            ExceptionIfRunning();

            if (pngColl != null) {
                System.Collections.ArrayList alBranches = (Parent == null) ? pngColl.Branches : Parent.Branches;
                if (alBranches.Contains(this)) {
                    alBranches.Remove(this);
                }
                SetDirty();
            }
        }

        public bool IsAncestor(PingTarget pt) {
            bool bIsAncestor = false;
            for (PingTarget ptCur = Parent; ptCur != null; ptCur = ptCur.Parent) {
                if (ptCur == pt) {
                    bIsAncestor = true;
                    break;  // we're done - escape from infinite loop
                }
            }
            return bIsAncestor;
        }

        /// <summary>
        /// Adding an ancestor would create a cycle in the tree, so it is rejected before anything
        /// is detached.
        /// </summary>
        public void Add(PingTarget pt) {
            if (IsAncestor(pt)) {
                // client is attempting to add an ancestor to a child
                throw new ApplicationException(string.Format("PingTarget: Attempt to add ancestor '{0}' to child '{1}'", pt, this));
            }
            // The target must be removed from its old list before Parent changes, because Detach
            // finds that list through Parent.
            pt.Detach();   // remove from old position in tree structure
            pt.Parent = this; // remember our parent
            // Only this node gets the collection; its own descendants keep theirs until SetParents
            // runs.
            pt.SetCollection(pngColl);  // propagate down tree
            Branches.Add(pt);
        }

        public PingTarget BranchParent() {
            PingTarget ptRoot = this;
            while (ptRoot.Parent != null) {
                ptRoot = ptRoot.Parent;
            }
            return ptRoot;
        }

        /// <summary>
        /// Counts parents up to the root; a top-level target has depth 0.
        /// </summary>
        public int Depth() {  // how many ancestors does this node have?
            PingTarget pt = Parent;
            int cLevels = 0;
            while (pt != null) {
                pt = pt.Parent;
                cLevels++;
            }
            return cLevels;
        }

        public string Tabs() {
            return Tabs(Depth());
        }

        /// <summary>
        /// Returns one tab per level, for example depth 2 gives two tabs.
        /// </summary>
        public static string Tabs(int iDepth) {
            string sTabs = "";
            while (iDepth-- > 0) {
                sTabs += "\t";
            }
            return sTabs;
        }

        #endregion
        #region public status

        [System.Xml.Serialization.XmlIgnore]
        public bool IsComplete {  // does this node and all of it's children where not ignored indicate complete?
            get {
                bool bComp = this.Complete;
                // Children are only checked when this node is complete, up and not ignored; a node
                // that failed or is ignored reports its own Complete flag alone.
                if (bComp && Success && !Ignore) {  // break if this node can't be complete
                    bComp = AreBranchesComplete(Branches);
                }
                return bComp;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsSuccessful {  // this target was up, and (if target's branches exist, they must be successful as well)
            get {
                // Groups have no ping of their own, so they always count as successful here; their
                // subtree is judged by SubtreeSuccessful.
                if (!IsRealTarget) {
                    return true;
                }
                return IsComplete && Success;
            }
        }

        #endregion
        #region public static methods

        public static IPAddress ConvertAddress(string sAddr) {
            if (string.IsNullOrEmpty(sAddr)) {
                return IPAddressVoid;   // IPAddressVoid indicates no address present/specified
            }
            IPAddress ipaTest;
            if (!IPAddress.TryParse(sAddr, out ipaTest)) {
                return IPAddressVoid;
            }
            if (!IsIPv4Address(ipaTest)) {
                return IPAddressVoid;
            }

            return ipaTest;
        }
        public static bool IsVoidAddress(IPAddress ipAddr) {
            return IPAddressVoid.Equals(ipAddr);
        }
        public static bool TryConvertAddress(string sAddr, out IPAddress ipAddr) {
            ipAddr = ConvertAddress(sAddr);
            return !IsVoidAddress(ipAddr);
        }

        public static bool AreBranchesComplete(System.Collections.ArrayList alBranches) {
            bool bComp = true;
            // Ignored children are skipped entirely, so a subtree with only ignored children
            // counts as complete.
            foreach (PingTarget pt in alBranches) {
                if (pt.Ignore) {
                    continue;  // ignored children don't count towards completion
                }
                if (!pt.IsComplete) {
                    bComp = false;
                    break;
                }
            }
            return bComp;
        }
        internal static bool SubtreeSuccessful(System.Collections.ArrayList alBranches) {
            bool bSuccess = true;
            foreach (PingTarget pt in alBranches) {
                if (pt.Ignore) {
                    continue; // this branch and all of it's children don't count towards success determination
                }
                // A vital child that is not successful fails the whole subtree. A non-vital child
                // may be down, but any vital, failing descendant below it still fails it through
                // the recursive call.
                if (pt.Vital && !pt.IsSuccessful) {  // target must always be up if marked vital
                    bSuccess = false;
                    break;
                }

                // assertion: branch is not vital and hence may be down, but if any of the branch's targetss are vital and down the branch indicates failure
                //            in other words if a subtendent branch target is vital (and down) then the parent is also 'down'/unsuccessful.
                if (!SubtreeSuccessful(pt.Branches)) {
                    bSuccess = false;
                    break;
                }
            }
            return bSuccess;
        }

        #endregion
        /// <summary>
        /// Top-level targets get a null parent and the collection, then each subtree is walked so
        /// every descendant points at its parent and the same collection.
        /// </summary>
        public static void SetParents(PingCollection pngColl) {
            pngColl.ExceptionIfRunning();

            foreach (PingTarget pt in pngColl.Branches) {
                pt.SetCollection(pngColl);
                pt.Parent = null;
                SetParents(pt);
            }
        }

        public static void SetParents(PingTarget pngTarg) {  // propagate down the target tree
            pngTarg.ExceptionIfRunning();

            foreach (PingTarget pt in pngTarg.Branches) {
                pt.Parent = pngTarg;
                pt.SetCollection(pngTarg.Collection);
                SetParents(pt);
            }
        }

        /// <summary>
        /// Clears per-session counters and notes but not the historical float totals, which
        /// ResetHistory clears separately.
        /// </summary>
        public void ResetStatistics() {    // client should call the routine below this one to get the UI updated
            lock (this) {
                Success = true;
                SuccessPrior = true;
                cMsTotal = 0;
                cPingsOK = 0;
                cPingsTotal = 0;
                dtLastOK = DateTimeVoid;
                iLastCycleAttempted = -1;
                mavg.Reset();
                lstNotes.Clear();
            }
        }

        public void ResetHistory() { // client should call the routine below this one to get the UI updated
            lock (this) {
                fPingsTotal = 0;
                fPingsOKTotal = 0;
                fMsTotal = 0;
            }
        }
        public bool SubtreeSuccessful() {
            return SubtreeSuccessful(Branches);
        }

        /// <summary>
        /// The Reset event is raised before the state is cleared, inside the lock, and children are
        /// reset afterwards, outside this node's lock.
        /// </summary>
        public void Reset(bool bStatistics, bool bHistory) {
            lock (this) {
                RaiseStateChangeEvent(EChange.Reset);
                bComplete = false;
                sStatus = null;
                if (bStatistics) {
                    ResetStatistics();
                }
                if (bHistory) {
                    ResetHistory();
                }
            }
            // propogate reverentially to descendants
            ResetBranches(Branches, bStatistics, bHistory);
        }
        public static void ResetBranches(System.Collections.ArrayList alBranches, bool bStatistics, bool bHistory) {
            foreach (PingTarget pt in alBranches) {
                pt.Reset(bStatistics, bHistory);
            }
        }
        public static void ResetRemotes(System.Collections.ArrayList alBranches) {
            foreach (PingTarget pt in alBranches) {
                pt.ResetRemotes();
            }
        }
        /// <summary>
        /// Drops remote collections for this node and all descendants; the setter accepts null on
        /// any node type.
        /// </summary>
        protected void ResetRemotes() {
            if (HasRemoteCollection) {
                RemoteCollection = null;
            }
            ResetRemotes(this.Branches);
        }

        public void RaiseStateChangeEvent(EChange echg) {
            // With no subscribers there is nothing to notify, so property changes made during
            // deserialization raise no events.
            StateChangeNotify scn = scnHandlers;
            if (scn == null) {
                return;
            }

            // The invocation list is taken as a snapshot, so handlers added or removed while
            // handlers run do not change this round of calls.
            Delegate[] alEventMethods = scn.GetInvocationList();
            foreach (StateChangeNotify scnEventMethod in alEventMethods) {
                    scnEventMethod(this, echg);
            }
        }

    }  // class PingTarget
}  // namespace PingView
