/*
 * Runs repeated monitoring cycles over a tree of ping targets and tracks whether the monitored
 * network is up, down, failing or restored. Process blocks its caller while ProcessBranches queues
 * the top-level targets on the pinger MTWorker. PingerProcess pings each target, and PingerDone
 * queues a target's children only after that target succeeds, then calls CycleDone once the tree
 * is complete. CycleDone folds the cycle result into RunningStatus using a dwell count and
 * releases a semaphore, which lets the loop play a sound and sleep before the next cycle, until
 * Stop or Arouse release their own semaphores. The collection also saves and loads itself as XML,
 * pulls nested collections from local storage or remote servers, and rescans an address range to
 * add, update or prune targets.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

using ZenraTra.MT;
using ZenraTra.Forms;
using ZenraTra.General;
using ZenraTra.Net;

using PVHTTPProxyLib;
using PVHelpers;

namespace PingView
{
#region class PingCollection

/// <summary>
/// Branches, inherited from PingTargetHolder, holds the top-level targets, and each target has its
/// own Branches, so the collection is a tree that most methods here walk recursively or through
/// CollectionEnumerator.
/// </summary>
public class PingCollection : PingTargetHolder
{
#region Protected constants/defaults

    /// <summary>
    /// Defaults copied into the per-instance fields below: the worker count, the ICMP receive
    /// timeout in milliseconds and the TCP connect timeout in milliseconds.
    /// </summary>
    static protected int cThreadDefault          = 5;
    static protected int cMsRecvTimeoutDefault   = 2000;
    static protected int cMsTCPTimeoutDefault    = 10000;

#endregion

#region Public constants/defaults

    public static readonly int iRemotePortDefault = PVHelperDefaults.RemotePortDefault;
    /// <summary>
    /// Default age limits, in seconds, after which a stored or fetched collection counts as stale;
    /// the matching properties accept only 20 to 10000.
    /// </summary>
    static private readonly int iRemoteStorageStaleAfterSecondsDefault          = 600;
    static private readonly int iRemoteOutgoingStorageStaleAfterSecondsDefault  = 600;

#endregion

#region Public delegate/event declarations

    public delegate void CycleNotify(PingCollection sender, ENotify entfy);
    public delegate void PingNotify(object sender, PingEventInfo pngInfo);
    public delegate void OutgoingNotify(object sender);
    public delegate void StateChangeNotify(object sender, EState estOld, EState estNew);

#endregion

#region Protected fields

    /// <summary>
    /// Nesting depth of save and load calls on the current thread. ThreadStatic gives each thread
    /// its own counter, so a serialization on one thread is invisible to the others.
    /// enterSerialization and leaveSerialization bracket every serializer use in this class.
    /// </summary>
    [ ThreadStatic ]
    protected static int cSerializationDepth = 0;

    protected int cThread    = cThreadDefault;
    protected int cMsRecvTimeout = cMsRecvTimeoutDefault;
    protected int cMsTCPTimeout  = cMsTCPTimeoutDefault;

    /// <summary>
    /// bCycleResult holds whether the latest finished cycle succeeded, and CycleDone copies it into
    /// bCycleResultLast for ResultLastCycle. eStatusRunning is the dwell-filtered status that
    /// Status reports.
    /// </summary>
    protected bool bCycleResult     = true;
    protected bool bCycleResultLast = true;
    protected EStatus eStatusRunning = EStatus.Up;

    protected EState eState;
    protected bool bPause;
    /// <summary>
    /// cCycleDwell is how many consecutive cycles must disagree with the current up/down view
    /// before RunningStatus changes. cCycleDwellCount counts those cycles and is reset by Process
    /// and by each accepted change.
    /// </summary>
    protected int cCycleSeconds = 30;
    protected int cCycleDwell = 1;
    protected int cCycleDwellCount;
    protected bool bDwellFailuresOnly;
    protected bool bVerbose;
    protected bool bErrorsOnly;
    protected bool bResetHistoryOnStart;
    protected long cTicksHistoryMaximum;
    protected  string sOperationalMessage = "Network is operational";
    protected  string sDownMessage = "NETWORK IS DOWN";
    protected  string sPauseMessage = "Press any key to continue";
    protected  string sNetworkFailed = "Network service interrupted";
    protected  string sNetworkRestored = "Network service restored";
    protected  string sSoundOperational;
    protected  string sSoundDown;
    protected  string sSoundFailed;
    protected  string sSoundRestored;

    /// <summary>
    /// The semaphores start at zero and have a large ceiling. CycleDone releases s4Done at the end
    /// of a cycle, Stop releases s4Stop and Arouse releases s4Arouse. ProcessBranches waits on
    /// them, and FlushSemaphores drains them before each run.
    /// </summary>
    static private int cS4MaxCount = 1000000;
    protected Semaphore s4Done   = new Semaphore(0, cS4MaxCount);
    protected Semaphore s4Stop   = new Semaphore(0, cS4MaxCount);
    protected Semaphore s4Arouse = new Semaphore(0, cS4MaxCount);

    /// <summary>
    /// Both stay -1 until ProcessBranches numbers the first cycle 1; CycleDone copies the current
    /// cycle number into cCycleLastCompleted.
    /// </summary>
    protected int cCycle = -1;
    protected int cCycleLastCompleted = -1;

    /// <summary>
    /// Stop halts this flow control and PerformPingICMP checks Interrupted on it, so ICMP pings
    /// reached after a stop report Unknown without sending.
    /// </summary>
    protected FlowControl pngFlow = new FlowControl();

    protected bool bSoundsEnabled = true;
    protected string sFailureScript;
    /// <summary>
    /// Time the failure script was last launched. RunFailureScript compares it with
    /// cMinScriptIntervalSecs, an hour by default, to limit how often the script runs.
    /// </summary>
    protected DateTime dtLastScript = PingTarget.DateTimeVoid;
    protected int cMinScriptIntervalSecs = 3600;

    protected IPAddress ipScanStart = PingTarget.IPAddressVoid;
    protected IPAddress ipScanStop  = PingTarget.IPAddressVoid;

    /// <summary>
    /// InitiateThreading creates these at the start of Process and StopThreading stops them. Both
    /// are null before the first run, so PlaySound and DispatchBranches can only be used once
    /// Process has created them.
    /// </summary>
    protected MTWorker<PingItem,PingDone> mtdgPinger;
    protected MTWorker<SoundItem,SoundDone> mtdgSounder;

    /// <summary>
    /// When set, events are queued to this control with BeginInvoke instead of being called on the
    /// raising thread; it is also handed to the pinger worker.
    /// </summary>
    protected Control ctrlNotify;

    protected bool bDirty;

    /// <summary>
    /// Incoming settings, which remote storage shares, and outgoing settings. IsRemoteEnabled and
    /// its siblings require a non-empty password and a port within 1..IPEndPoint.MaxPort.
    /// </summary>
    protected string sRemotePassword = PVHelperDefaults.DefaultRemoteAccessPassword;
    protected string sRemoteOutgoingPassword = PVHelperDefaults.DefaultRemoteAccessPassword;
    protected int iRemotePort = iRemotePortDefault;
    protected int iRemoteOutgoingPort = iRemotePortDefault;

    protected bool bEnableRemote;
    protected bool bEnableRemoteOutgoing;
    protected bool bEnableRemoteStorage;

    protected int iRemoteStorageStaleAfterSeconds = iRemoteStorageStaleAfterSecondsDefault;
    protected int iRemoteOutgoingStorageStaleAfterSeconds  = iRemoteOutgoingStorageStaleAfterSecondsDefault;

    protected string sAddressRemoteOutgoing;

    /// <summary>
    /// Major transitions track only Up versus Down, through MajorStatus. The "This" pair holds the
    /// current major state and when it began, the "Last" pair the one before it, and CycleDone
    /// shifts This into Last on each change.
    /// </summary>
    protected EStatus eStatusLastMajorTransition = EStatus.Up;
    protected EStatus eStatusThisMajorTransition = EStatus.Up;
    protected DateTime dtLastMajorTransition = PingTarget.DateTimeVoid;
    protected DateTime dtThisMajorTransition = PingTarget.DateTimeVoid;
    protected DateTime dtLastCycle           = PingTarget.DateTimeVoid;

    /// <summary>
    /// Taken from this assembly at construction and refreshed by Save, so a saved file records the
    /// build that wrote it.
    /// </summary>
    protected string sVersion  = GetAssemblyVersion();
    /// <summary>
    /// Each new instance gets a fresh identity, which loading replaces with the saved one through
    /// CollectionGuid. ValidateRemoteCollection compares these identities to reject nested
    /// collections that loop back or repeat.
    /// </summary>
    protected System.Guid guid = System.Guid.NewGuid();

    protected CollectionStore collStore;
    protected DictionaryProxies dictProxies = new DictionaryProxies();

#endregion

#region Protected events

    /// <summary>
    /// Backing delegates for the public events below, whose add and remove accessors forward here;
    /// the Raise methods copy them to a local before invoking.
    /// </summary>
    protected event PingNotify evPingNotify;
    protected event CycleNotify evCycleNotify;
    protected event StateChangeNotify evStateChangeNotify;
    protected event OutgoingNotify evOutgoingNotify;

#endregion

#region Public properties

    /// <summary>
    /// True while Save, SaveToString, Load or LoadFromString is running on the calling thread,
    /// including nested calls.
    /// </summary>
    static public bool IsSerializationActiveOnThisThread { get { return (cSerializationDepth > 0); } }

    static internal void enterSerialization() { ++cSerializationDepth; }
    /// <summary>
    /// Decrements but never goes below zero, so an unmatched leave cannot make the counter negative
    /// and hide a later enter.
    /// </summary>
    static internal void leaveSerialization() { if ( --cSerializationDepth < 0 ) cSerializationDepth = 0; }

    static public int DefaultRemotePort { get { return iRemotePortDefault; } }

    /// <summary>
    /// Example: Failed gives Down and Restored gives Up, while Up, Down and None come back
    /// unchanged.
    /// </summary>
    static public EStatus MajorStatus(EStatus est)
    {
        // Returns the underlying major status for a status.

        EStatus estMajor = est;

        switch ( est )
        {
            case EStatus.Restored:
                estMajor = EStatus.Up;
                break;

            case EStatus.Failed:
                estMajor = EStatus.Down;
                break;
        }

        return estMajor;
    }

    public string AssemblyVersion
    {
        get { return sVersion; }
        set { sVersion = value; }
    }

    public Guid CollectionGuid
    {
        get { return guid; }
        // Setters throughout mark the collection dirty. They also fire while the XML serializer
        // reads a file, which is why Load and LoadFromString clear Dirty afterward.
        set { guid = value; Dirty = true; }
    }

    public DateTime DateTimeThisMajorTransition
    {
        // for serialization

        get { return dtThisMajorTransition; }
        set { dtThisMajorTransition = value; }
    }

    public DateTime DateTimeLastMajorTransition
    {
        // for serialization

        get { return dtLastMajorTransition; }
        set { dtLastMajorTransition = value; }
    }

    public DateTime DateTimeLastCycle
    {
        // for serialization

        get { return dtLastCycle; }
        set { dtLastCycle = value; }
    }

    public string RemotePassword
    {
        get { return sRemotePassword; }
        set { sRemotePassword = value; Dirty = true; }
    }

    public int RemotePort
    {
        get { return iRemotePort; }
        set { iRemotePort = value; Dirty = true; }
    }

    public string RemoteOutgoingPassword
    {
        get { return sRemoteOutgoingPassword; }
        set { sRemoteOutgoingPassword = value; Dirty = true; }
    }

    public int RemoteOutgoingPort
    {
        get { return iRemoteOutgoingPort; }
        set { iRemoteOutgoingPort = value; Dirty = true; }
    }

    /// <summary>
    /// Incoming access counts as enabled only when the flag is on, a password is set and the port
    /// lies in 1..IPEndPoint.MaxPort; port 0, for example, disables it even with the flag set.
    /// </summary>
    public bool IsRemoteEnabled()
    {
        return (
            EnableRemote &&
            !string.IsNullOrEmpty(RemotePassword) &&
            (RemotePort >= 1) &&
            (RemotePort <= IPEndPoint.MaxPort)
        );
    }

    public bool EnableRemote
    {
        get { return bEnableRemote; }
        set { bEnableRemote = value; Dirty = true; }
    }

    public bool EnableRemoteStorage
    {
        get { return bEnableRemoteStorage; }
        set { bEnableRemoteStorage = value; Dirty = true; }
    }

    /// <summary>
    /// True when either incoming feature is switched on, without the password and port checks that
    /// IsRemoteEnabled and IsRemoteStorageEnabled apply.
    /// </summary>
    public bool IsServerEnabled
    {
        get { return (EnableRemote || EnableRemoteStorage); }
    }

    /// <summary>
    /// Storage checks the incoming password and port, so clearing RemotePassword disables both
    /// storage and remote access.
    /// </summary>
    public bool IsRemoteStorageEnabled()
    {
        return (
            bEnableRemoteStorage &&
            !string.IsNullOrEmpty(RemotePassword) &&
            (RemotePort >= 1) &&
            (RemotePort <= IPEndPoint.MaxPort)
        );
    }

    /// <summary>
    /// Outgoing also needs a non-empty destination address in addition to its own password and
    /// port.
    /// </summary>
    public bool IsRemoteOutgoingEnabled()
    {
        return (
            bEnableRemoteOutgoing &&
            (RemoteOutgoingPort >= 1) &&
            (RemoteOutgoingPort <= IPEndPoint.MaxPort) &&
            !string.IsNullOrEmpty(RemoteOutgoingPassword) &&
            !string.IsNullOrEmpty(RemoteAddressOutgoing)
        );
    }

    public bool EnableRemoteOutgoing
    {
        get { return bEnableRemoteOutgoing; }
        set { bEnableRemoteOutgoing = value; Dirty = true; }
    }

    public string RemoteAddressOutgoing
    {
        get { return sAddressRemoteOutgoing; }
        set { sAddressRemoteOutgoing = value; Dirty = true; }
    }

    /// <summary>
    /// Values outside 20..10000 throw. An out-of-range value in a saved file therefore makes Load
    /// fail, and the setter's message ends up in its error text.
    /// </summary>
    public int RemoteStorageStaleAfterSeconds
    {
        get { return iRemoteStorageStaleAfterSeconds; }
        set
        {
            if ( (value < 20) || (value > 10000) )
                throw new ApplicationException("invalid remote storage stale seconds in PingCollection");

            iRemoteStorageStaleAfterSeconds = value;
            Dirty = true;
        }
    }

    public int RemoteOutgoingStorageStaleAfterSeconds
    {
        get { return iRemoteOutgoingStorageStaleAfterSeconds; }
        set
        {
            if ( (value < 20) || (value > 10000) )
                throw new ApplicationException("invalid remote outgoing storage stale seconds in PingCollection");

            iRemoteOutgoingStorageStaleAfterSeconds = value;
            Dirty = true;
        }
    }

    public DictionaryProxies ProxyDictionary
    {
        get { return dictProxies; }
        
        set
        {
            dictProxies = value;
            Dirty = true;
        }
    }

    /// <summary>
    /// Not saved to XML. It uses the same lock as SetState because PerformQueryLocalServer reads it
    /// while targets are being pinged.
    /// </summary>
    [ XmlIgnore ]
    public CollectionStore LocalStore
    {
        get
        {
            lock (this)
                return collStore;
        }

        set
        {
            lock (this)
                collStore = value;
        }
    }

    public EStatus StatusLastMajorTransition
    {
        // for serialization

        get { return eStatusLastMajorTransition; }
        set { eStatusLastMajorTransition = value; }
    }

    /// <summary>
    /// Accepts 1 to 1000. It is read only when InitiateThreading builds the pinger, so a change
    /// takes effect on the next Process, and it does not set Dirty.
    /// </summary>
    public int WorkerThreads
    {
        get { return cThread; }
        
        set
        {    
            if ( (value < 1) || (value > 1000) )
                throw new ApplicationException("invalid thread count in PingCollection");

            cThread = value;
        }
    }

#endregion

#region Public events

    public event PingNotify PingNotifyEvent { add { evPingNotify += value; } remove	{ evPingNotify -= value; } }
    public event CycleNotify CycleNotifyEvent { add { evCycleNotify += value; } remove { evCycleNotify -= value; } }
    public event StateChangeNotify StateChangeNotifyEvent { add { evStateChangeNotify += value; } remove { evStateChangeNotify -= value; } }
    public event OutgoingNotify OutgoingNotifyEvent { add { evOutgoingNotify += value; } remove { evOutgoingNotify -= value; } }

#endregion

#region Utilities (public static methods)

    /// <summary>
    /// The target is bound to this collection before it is returned, but it joins Branches only
    /// when Add is called.
    /// </summary>
    public PingTarget MakeTarget()
    {
        PingTarget pngTarg = new PingTarget();
        pngTarg.SetCollection(this);
        return pngTarg;
    }

    /// <summary>
    /// Used for machine names found by NetBIOS: the name and the address are both the machine name,
    /// with four pings and TCP type on port 139.
    /// </summary>
    public PingTarget MakeNetBiosTarget(string sMachineName)
    {
        PingTarget pngTarg = MakeTarget(sMachineName, sMachineName, 4);

        pngTarg.Type = PingTarget.EType.TCP;
        pngTarg.Port = 139;
        pngTarg.Location = string.Format("Machine name '{0}' found via NetBIOS", sMachineName);

        return pngTarg;
    }

    public PingTarget MakeTarget(string sIP, string sName, int cPings)
    {
        PingTarget pngTarg = new PingTarget(sIP, sName, cPings);
        pngTarg.SetCollection(this);
        return pngTarg;
    }

    /// <summary>
    /// Passes the flags to every target in the tree. Process calls it once with (false,
    /// ResetHistoryOnStart) and ProcessBranches calls it with (false, false) at each cycle start;
    /// Load clears statistics but keeps history.
    /// </summary>
    public void Reset(bool bStatistics, bool bHistory)
    {
        PingTarget.ResetBranches(Branches, bStatistics, bHistory);
    }

    public void ResetRemotes()
    {
        PingTarget.ResetRemotes(Branches);
    }

    /// <summary>
    /// Null and "" give null. With bTrim the remaining text is trimmed only after that test, so "
    /// " becomes "" rather than null.
    /// </summary>
    static public string NullIfEmpty(string s, bool bTrim)
    {
        if ( string.IsNullOrEmpty(s) )
            return null;

        return (bTrim ? s.Trim() : s);
    }

    static public string NullIfEmpty(string s) { return NullIfEmpty(s, false); }

    /// <summary>
    /// Both use the untrimmed overload, so a whitespace-only string counts as not empty.
    /// </summary>
    static public bool IsEmpty(string s) { return (NullIfEmpty(s) == null); }
    static public bool NotEmpty(string s) { return (NullIfEmpty(s) != null); }

#endregion

#region Public properties

    public EState State { get { return eState; } set { eState = value; } }

    /// <summary>
    /// Swaps the state under the object lock and raises the change event outside it, only when the
    /// value actually changed. The old state is returned so Stop can tell a repeated call from the
    /// first one.
    /// </summary>
    protected EState SetState(EState estNew)
    {
        EState estOld;

        lock (this)
        {
            estOld = eState;
            eState = estNew;
        }

        if ( estOld != estNew )
            RaiseStateChangeEvent(estOld, eState);

        return estOld;
    }

    [ XmlIgnore ]
    public System.Net.IPAddress IPScanStart
    {
        get { return ipScanStart; }
        set { ipScanStart = value; }
    }

    [ XmlIgnore ]
    public System.Net.IPAddress IPScanStop
    {
        get { return ipScanStop; }
        set { ipScanStop = value; }
    }

    /// <summary>
    /// XML form of IPScanStart. IPAddress.Parse throws on malformed text, which makes a Load of
    /// such a file fail.
    /// </summary>
    public string ScanStartAddress
    {
        get { return ipScanStart.ToString(); }
        
        set
        {
            ipScanStart = IPAddress.Parse(value);
        }
    }

    public string ScanStopAddress
    {
        get { return ipScanStop.ToString(); }
        set
        {
            ipScanStop = IPAddress.Parse(value);
        }
    }

    /// <summary>
    /// Reports RunningStatus only while a run is in progress (Running, Sleeping or Stopping); Void
    /// and Idle give None, which StatusLine shows as indeterminate.
    /// </summary>
    [ XmlIgnore ]
    public EStatus Status
    { 
        get 
        {
            EStatus est = EStatus.None;

            switch ( eState )
            {
                case EState.Running:
                case EState.Sleeping:
                case EState.Stopping:
                    est = RunningStatus;
                    break;

                case EState.Void:
                case EState.Idle:
                default:
                    break;
            }

            return est;
        }
    }

    public EStatus RunningStatus
    {
        // for serialization

        get { return eStatusRunning; }
        set { eStatusRunning = value; }
    }

    [ XmlIgnore ]
    public bool Dirty 
    { 
        get { return bDirty; } 
        set { if ( bDirty != value ) bDirty = value; }
    }

    public override void SetDirty() { Dirty = true; }

    public bool Pause { get { return bPause; } set { if (value != bPause) { bPause = value; Dirty = true; } } }

    [ XmlIgnore ]
    public Control ControlNotify { get { return ctrlNotify; } set { ctrlNotify = value; } }

    public bool Verbose { get { return bVerbose; } set { if (value != bVerbose) { bVerbose = value; Dirty = true; } } }
    public bool ErrorsOnly { get { return bErrorsOnly; } set { if (bErrorsOnly != value) { bErrorsOnly = value; Dirty = true; } } }

    /// <summary>
    /// A CycleSeconds of 0 makes ProcessBranches run a single cycle and return; any other value is
    /// the sleep between cycles.
    /// </summary>
    public int CycleSeconds { get { return cCycleSeconds; } set { if (cCycleSeconds != value) { cCycleSeconds = value; Dirty = true; } } }
    public int CycleDwell { get { return cCycleDwell; } set { if (cCycleDwell != value) { cCycleDwell = value; Dirty = true; } } }
    public int CycleDwellCount { get { return cCycleDwellCount; } }

    /// <summary>
    /// Unlike most settings here, these three setters do not set Dirty.
    /// </summary>
    public bool DwellFailuresOnly { get { return bDwellFailuresOnly; } set { bDwellFailuresOnly = value; } }
    public bool ResetHistoryOnStart { get { return bResetHistoryOnStart; } set { bResetHistoryOnStart = value; } }
    public long HistoryMaximumTicks { get { return cTicksHistoryMaximum; } set { cTicksHistoryMaximum = value; } }

    /// <summary>
    /// The ticks are stored and saved through HistoryMaximumTicks; this TimeSpan view is left out
    /// of the XML.
    /// </summary>
    [ XmlIgnore ]
    public TimeSpan HistoryMaximumTimeSpan 
    { 
        get { return new TimeSpan(cTicksHistoryMaximum); }
        set { cTicksHistoryMaximum = value.Ticks; }
    }

    public bool ResultLastCycle { get { return bCycleResultLast; } }

    public string OperationalMessage { get { return sOperationalMessage; } set { sOperationalMessage = value; Dirty = true; } }
    public string DownMessage { get { return sDownMessage; } set { sDownMessage = value; Dirty = true; } }
    public string PauseMessage { get { return sPauseMessage; } set { sPauseMessage = value; Dirty = true; } }
    public string FailedMessage { get { return sNetworkFailed; } set { sNetworkFailed = value; Dirty = true; } }
    public string RestoredMessage { get { return sNetworkRestored; } set { sNetworkRestored = value; Dirty = true; } }

    public bool SoundsEnabled { get { return bSoundsEnabled; } set { if (bSoundsEnabled == value) { return; } bSoundsEnabled = value; Dirty = true; } }

    public string SoundFailed { get { return sSoundFailed; } set { sSoundFailed = value; Dirty = true; } }
    public string SoundRestored { get { return sSoundRestored; } set { sSoundRestored = value; Dirty = true; } }
    public string SoundDown { get { return sSoundDown; } set { sSoundDown = value; Dirty = true; } }
    public string SoundOperational { get { return sSoundOperational; } set { sSoundOperational = value; Dirty = true; } }

    public string FailureScript { get { return sFailureScript; } set { sFailureScript = value; } }

    public int ReceiveTimeout { get { return cMsRecvTimeout; } set { cMsRecvTimeout = value; Dirty = true; } }
    public int TCPTimeout { get { return cMsTCPTimeout; } set { cMsTCPTimeout = value; Dirty = true; } }

    [ XmlIgnore ]
    public DateTime DateTimeLastScriptRun { get { return dtLastScript;	} set { dtLastScript = value; } }

    public int MinScriptIntervalInSeconds { get { return cMinScriptIntervalSecs; } set { cMinScriptIntervalSecs = value; } }

    public bool IsComplete { get { return PingTarget.AreBranchesComplete(Branches); } }

    public int Cycle { get { return cCycle; } set { cCycle = value; } }
    public int LastCycleCompleted { get { return cCycleLastCompleted; } set { cCycleLastCompleted = value; } }
    
    /// <summary>
    /// Only Running blocks changes, so edits and captures are allowed while Sleeping between cycles
    /// and while Stopping.
    /// </summary>
    [ XmlIgnore ]
    public bool SafeForChanges { get { return (eState != EState.Running); } }

    [ XmlIgnore ]
    public bool SafeForCapture { get { return SafeForChanges;	} }

    public void ExceptionIfRunning()
    {
        // exception if action not valid (we don't want to modify the collection while
        // looping on a client's thread, for example).

        if ( !SafeForChanges )
            throw new ApplicationException("attempt to modify PingCollection while active");
    }

    /// <summary>
    /// Covers the whole run, including the sleep and the stop, and gates Stop and Arouse, unlike
    /// SafeForChanges.
    /// </summary>
    [ XmlIgnore ]
    public bool Busy { get { return (eState == EState.Running) || (eState == EState.Sleeping) || (eState == EState.Stopping); } }

    /// <summary>
    /// Throws while Running. The target is detached from any previous parent and rebound to this
    /// collection before it is appended at the top level.
    /// </summary>
    public void Add(PingTarget pt)
    {
        ExceptionIfRunning();
        pt.Detach();
        pt.Parent = null;
        pt.SetCollection(this);
        Branches.Add(pt);
        Dirty = true;
    }

    /// <summary>
    /// Walks the whole tree through the enumerator. A proxied target counts as orphaned when its
    /// ProxyGuid is not a key of ProxyDictionary.
    /// </summary>
    public List<PingTarget> OrphanPingTargets()
    {
        // Locate any pingtargets we may have which are proxied but lack
        // the proxy server to be doing the proxying.

        List<PingTarget> lstPT = new List<PingTarget>();

        foreach ( PingTarget pngTarg in this )
        {
            if ( pngTarg.IsProxied && !ProxyDictionary.ContainsKey(pngTarg.ProxyGuid) )
                lstPT.Add(pngTarg);
        }

        return lstPT;
    }

    /// <summary>
    /// Orphans are gathered into a list first and deleted afterward, so the tree does not change
    /// during the walk; the return value is the number deleted.
    /// </summary>
    public int PruneOrphanedProxiedTargets()
    {
        // Locate any pingtargets we may have which are proxied but lack
        // the proxy server to be doing the proxying.

        List<PingTarget> lstPT = OrphanPingTargets();

        foreach ( PingTarget pt in lstPT )
            pt.Delete();

        return lstPT.Count;
    }

    /// <summary>
    /// Throws while Running. OpenOrCreate does not truncate, so SetLength cuts off any tail left by
    /// a longer earlier file, and Dirty is cleared only after serialization completes.
    /// </summary>
    public void Save(string sFileNew)
    {
        ExceptionIfRunning();

        FileStream stm = null;

        try
        {
            enterSerialization();

            AssemblyVersion = GetAssemblyVersion();

            XmlSerializer xmlSer = new XmlSerializer(typeof(PingCollection));

            stm = CreateCollection(sFileNew);
            if ( stm == null )
                throw new ApplicationException("unable to open output image collection file");

            TextWriter tw = new StreamWriter(stm);

            xmlSer.Serialize(tw, this);

            stm.SetLength(stm.Position);
        
            Dirty = false;
        }
        finally
        {
            if ( stm != null )
                stm.Close();

            leaveSerialization();
        }
    }

public string SaveToString()
{
    // Note that this can end up returning null since we allow exceptions
    // to terminate the serialization process and return null instead of
    // halting the program.

    string sXmlText = null;

    try
    {
        enterSerialization();

        // Only a Running collection is refused. The throw lands in the catch below, so the caller
        // just sees null.
        if ( !SafeForCapture )
            throw new ApplicationException("attempt to serialize collection while active");

        StringWriter sw = new StringWriter();
        XmlSerializer xmlSer = new XmlSerializer(typeof(PingCollection));

        xmlSer.Serialize(sw, this);

        sXmlText = sw.ToString();
    }
    catch
    {
        sXmlText = null;
    }
    finally
    {
        leaveSerialization();
    }

    return sXmlText;
}

/// <summary>
/// Serializes the collection and then reloads and reserializes it through SanitizeXml, so the
/// passwords in the live collection are left intact.
/// </summary>
public string SaveToSanitizedString()
{
    // Note that this can end up returning null since we allow exceptions
    // to terminate the serialization process and return null instead of
    // halting the program.

    string sXmlText = SaveToString();

    // Note we can return null if an exception occurred during a pass
    // of SaveToString.

    if ( sXmlText == null )
        return null;

    return SanitizeXml(sXmlText);
}

public static string SanitizeXml(string sXml)
{
    // Note that this can end up returning null since we allow exceptions
    // to terminate the serialization process and return null instead of
    // halting the program.

    string sXmlText = null;

    try
    {
        // The XML is loaded into a throwaway collection so clearing passwords affects only that
        // copy.
        PingCollection pngcollTemp = LoadFromString(sXml);
        SanitizeCollection(pngcollTemp);
        sXmlText = pngcollTemp.SaveToString();
    }
    catch 
    {
        sXmlText = null;
    }

    return sXmlText;
}

/// <summary>
/// Recursive: clears the collection's incoming and outgoing passwords, each proxy password and each
/// target password, then repeats for every nested remote collection a target holds.
/// </summary>
static private void SanitizeCollection(PingCollection pngcol)
{
    if ( pngcol == null )
        return;

    pngcol.RemotePassword = null;
    pngcol.RemoteOutgoingPassword = null;

    foreach ( ProxyServer proxy in pngcol.ProxyDictionary.Values )
        proxy.ProxyPassword = null;

    foreach ( PingTarget pt in pngcol )
    {
        pt.RemotePassword = null;

        if ( pt.HasRemoteCollection )
        {
            PingCollection pngcollRemote = pt.RemoteCollection;

            if ( pngcollRemote != null )
                SanitizeCollection(pngcollRemote);
        }
    }
}

/// <summary>
/// A plain constructor leaves the state at Void, the first enum member; Create sets Idle, the same
/// state a loaded collection reports.
/// </summary>
static public PingCollection Create()
{
    PingCollection pngColl = new PingCollection();
    pngColl.eState = EState.Idle;

    return pngColl;
}

/// <summary>
/// Bad files do not throw: on failure it returns null with the message in sErrorMsg, adding the
/// inner exception's message in brackets when there is one. On success the state is Idle, the
/// running status None, statistics are cleared, history is kept and Dirty is cleared.
/// </summary>
static public PingCollection Load(string sFile, bool bResetRemotes, out string sErrorMsg)
{
    PingCollection pngColl = null;
    FileStream stm = null;
    sErrorMsg = null;

    try
    {
        enterSerialization();

        XmlSerializer xmlSer = new XmlSerializer(typeof(PingCollection));

        stm = OpenCollection(sFile);

        TextReader tr = new StreamReader(stm);
        
        object objData = xmlSer.Deserialize(tr);
        stm.Close();

        pngColl = (PingCollection) objData;

        // SetParents runs before Reset and ResetRemotes walk the freshly read tree.
        PingTarget.SetParents(pngColl);

        pngColl.eState = EState.Idle;
        pngColl.eStatusRunning = EStatus.None;

        pngColl.Reset(true, false);

        if ( bResetRemotes )
            pngColl.ResetRemotes();

        pngColl.Dirty = false;
    }
    catch ( Exception exc )
    {
        if ( exc.InnerException == null )
            sErrorMsg = exc.Message;
        else
            sErrorMsg = string.Format("{0} ({1})", exc.Message, exc.InnerException.Message);
    }
    finally
    {
        leaveSerialization();

        if ( stm != null )
        {
            stm.Close();
            stm = null;
        }
    }

    return pngColl;
}

/// <summary>
/// Unlike Load, exceptions from malformed XML reach the caller, and the stored running status and
/// statistics are kept. SanitizeXml and the two server queries catch these exceptions themselves.
/// </summary>
public static PingCollection LoadFromString(string sXmlText)
{
    PingCollection pngColl = null;

    try
    {
        enterSerialization();

        XmlSerializer xmlSer = new XmlSerializer(typeof(PingCollection));

        TextReader tr = new StringReader(sXmlText);
        
        pngColl = (PingCollection) xmlSer.Deserialize(tr);

        PingTarget.SetParents(pngColl);

        pngColl.eState = EState.Idle;
        pngColl.Dirty = false;
    }
    finally
    {
        leaveSerialization();
    }

    return pngColl;
}

/// <summary>
/// Uses the obsolete Dns.Resolve with its warning suppressed; any failure returns false and leaves
/// sMachine null.
/// </summary>
public static bool GetHostByAddress(System.Net.IPAddress ipHost, out string sMachine)
{
    sMachine = null;
    bool bResolved = false;

    try
    {
#pragma warning disable 618

        IPHostEntry hostEntry = Dns.Resolve(ipHost.ToString());
        sMachine = hostEntry.HostName;
        bResolved = true;

#pragma warning restore 618
    }
    catch
    {
        bResolved = false;
    }

    return bResolved;
}

/// <summary>
/// Null or empty names and a void lookup result both return false and leave ipHost void.
/// </summary>
public static bool GetHostByName(string sMachine, out System.Net.IPAddress ipHost)
{
    ipHost = PingTarget.IPAddressVoid;

    if ( sMachine == null || sMachine.Length == 0 )
        return false;
		
    bool bResolved = false;

    try
    {
        System.Net.IPAddress ipTemp = PingTarget.GetIPv4Address(sMachine);

        if ( bResolved = !PingTarget.IsVoidAddress(ipTemp) )
            ipHost = ipTemp;
    }
    catch
    {
        bResolved = false;
    }

    return bResolved;
}

/// <summary>
/// uiError stays uint.MaxValue unless the Arp helper throws its own exception type with a Win32
/// code; other exceptions set only sMsg.
/// </summary>
public static bool GetMACAddressFromARP(System.Net.IPAddress ipaddr, out string sMAC, out uint uiError, out string sMsg)
{
    sMsg = null;
    sMAC = null;
    uiError = uint.MaxValue;
    bool bOK = false;

    try
    {
        sMAC = ZenraTra.Net.Arp.Send(ipaddr.ToString());
        bOK = true;
    }
    catch ( ZenraTra.Net.Arp.ArpException exc )
    {
        sMsg = exc.Message;
        uiError = exc.Win32ErrorCode;
    }
    catch ( Exception exc )
    {
        sMsg = exc.Message;
    }

    return bOK;
}

/// <summary>
/// Returns the first address DNS gives, or the void address when the list is empty; a resolution
/// error is thrown to the caller.
/// </summary>
public static System.Net.IPAddress GetTargetAddress(PingTarget pt)
{
    System.Net.IPAddress[] addressesTarget = Dns.GetHostAddresses(pt.Address); 

    if ( addressesTarget.Length > 0 )
        return addressesTarget[0];

    return PingTarget.IPAddressVoid;
}

/// <summary>
/// A server-type target pointing at this host is answered from LocalStore instead of over the
/// network.
/// </summary>
static private bool IsLocalServerRequest(PingTarget pt)
{
    return ( 
        pt.Type == PingTarget.EType.PingViewServer &&
        PVHelperDefaults.IsLocalHostAddress(pt.Address)
    );
}

#endregion

#region Instance methods

    /// <summary>
    /// A null, empty or missing file returns false. Otherwise the file is queued on the sound
    /// worker to play later, so this needs the worker that Process creates.
    /// </summary>
    public bool PlaySound(string sSoundFileName)
    {
        if ( sSoundFileName == null )
            return false;

        if ( sSoundFileName.Length == 0 )
            return false;

        if ( !File.Exists(sSoundFileName) )
            return false;

        SoundItem sndItem = new SoundItem();

        sndItem.sSoundFileName = sSoundFileName;

        mtdgSounder.PutPending(sndItem);

        return true;
    }

    public bool RunFailureScript(out string sError)
    {
        StringBuilder sbld = new StringBuilder();

        sError = null;

        if ( sFailureScript == null || sFailureScript.Length == 0 )
            return true;

        DateTime dtNow = DateTime.Now;
        // Example: with the default 3600 seconds, a call 20 minutes after the last launch does
        // nothing and returns true, while one after 61 minutes launches again.
        TimeSpan spanRun = dtNow - dtLastScript;
        TimeSpan spanMin = new TimeSpan(0, 0, 0, cMinScriptIntervalSecs);

        if ( spanRun > spanMin )
        {
            dtLastScript = dtNow;   // Start time

            CollectFailedAddresses(ref sbld);

            try
            {
                System.Diagnostics.Process.Start(sFailureScript, sbld.ToString());
            }
            catch ( Exception exc )
            {
                sError = exc.Message;
            }
        }

        return (sError == null);
    }

    /// <summary>
    /// Each status uses its configurable message and falls back to a fixed word when that message
    /// is null or empty.
    /// </summary>
    public string StatusLine()
    {
        string sStatus = null;

        switch ( Status )
        {
            case EStatus.Down:
                sStatus = DownMessage;
                if ( IsEmpty(sStatus) )
                    sStatus = "Down";
                break;

            case EStatus.Failed:
                sStatus = FailedMessage;
                if ( IsEmpty(sStatus) )
                    sStatus = "Failed";
                break;

            case EStatus.Restored:
                sStatus = RestoredMessage;
                if ( IsEmpty(sStatus) )
                    sStatus = "Restored";
                break;

            case EStatus.Up:
                sStatus = OperationalMessage;
                if ( IsEmpty(sStatus) )
                    sStatus = "Up";
                break;

            case EStatus.None:
            default:
                sStatus = "** Network status indeterminate **";
                break;
        }

        return sStatus;
    }

    /// <summary>
    /// Blocks the caller for the whole run. It returns only after ProcessBranches ends (a single
    /// cycle, nothing to dispatch, or Stop) and both workers have been stopped.
    /// </summary>
    public void Process()
    {
        ExceptionIfRunning();
        
        // Both major-transition slots start at None with the run's start time, so the first status
        // that CycleDone accepts is recorded as a transition.
        eStatusThisMajorTransition = eStatusLastMajorTransition = MajorStatus(EStatus.None);
        dtThisMajorTransition = dtLastMajorTransition = System.DateTime.Now;

        SetState(EState.Running);

        RaiseCycleNotifyEvent(true, ENotify.Begin);

        cCycleDwellCount = 0;

        // Leftover releases from an earlier run, such as a Stop that arrived after its loop ended,
        // would otherwise end the first wait at once.
        FlushSemaphores();

        pngFlow.Start();

        InitiateThreading();

        // Statistics are kept here; history is cleared only when ResetHistoryOnStart is set.
        Reset(false, ResetHistoryOnStart);

        ProcessBranches();

        StopThreading();

        pngFlow.Start();

        SetState(EState.Idle);

        RaiseCycleNotifyEvent(true, ENotify.End);
    }

    /// <summary>
    /// Throws when no run is active. A second call while already Stopping returns without releasing
    /// s4Stop again. Halting the flow control makes ICMP pings not yet sent report Unknown.
    /// </summary>
    public void Stop()
    {
        if ( !Busy )
            throw new ApplicationException("attempt to stop processing while idle");

        EState estOld = SetState(EState.Stopping);
        if ( estOld == EState.Stopping ) return;

        pngFlow.Stop();

        s4Stop.Release();

        return;
    }

    /// <summary>
    /// Releases s4Arouse so the sleep between cycles ends early; it throws when no run is active. A
    /// release during a cycle stays counted and cuts the following sleep short.
    /// </summary>
    public void Arouse()
    {
        if ( !Busy )
            throw new ApplicationException("attempt to restart processing while idle");

        s4Arouse.Release();
    }

    /// <summary>
    /// Both outputs stay -1 unless a stop is in progress and the pinger exists; in that case the
    /// pinger worker fills them in.
    /// </summary>
    public void ThreadStoppingStatus(out int cThreadsTotal, out int cThreadsAlreadyStopped)
    {
        cThreadsTotal = cThreadsAlreadyStopped = -1;
        if ( State != EState.Stopping ) return;
        if ( mtdgPinger == null ) return;

        mtdgPinger.ThreadsStoppingStatus(out cThreadsTotal, out cThreadsAlreadyStopped);
    }

    /// <summary>
    /// WaitOne with a zero timeout takes one count per call without blocking, so each loop empties
    /// its semaphore.
    /// </summary>
    private void FlushSemaphores()
    {
        while ( s4Stop.WaitOne(0, false) == true ) {}
        while ( s4Done.WaitOne(0, false) == true ) {}
        while ( s4Arouse.WaitOne(0, false) == true ) {}
    }

    /// <summary>
    /// Each pass resets per-cycle state, dispatches the top-level targets and waits for CycleDone's
    /// s4Done or for s4Stop. It then notifies outgoing listeners, plays the sound for the new
    /// status and sleeps up to CycleSeconds unless stopped. Index 1 in both wait arrays is s4Stop.
    /// </summary>
    private void ProcessBranches()
  {
    Semaphore[] waitsCycle = { s4Done, s4Stop };
    Semaphore[] waitsSleep = { s4Arouse, s4Stop };

    cCycle = 1;
    cCycleLastCompleted = -1;

    int iSignaled = (-1);
    string sSound;

    do
    {
      dtLastCycle = DateTime.Now;
      Reset(false, false);

      SetState(EState.Running);
      RaiseCycleNotifyEvent(true, ENotify.CycleBegin);

      int cDispatched = DispatchBranches(Branches);
      // With nothing dispatched (an empty tree, or every top-level target ignored) CycleDone would
      // never run, so the loop ends instead of waiting forever.
      if ( cDispatched == 0 ) break;

      iSignaled = WaitHandle.WaitAny(waitsCycle, Timeout.Infinite, false);	        // wait for cycle complete or thread stopping
      if ( iSignaled == 1 ) break;      	    	                // stopping

      if ( EnableRemoteOutgoing )
        RaiseOutgoingNotifyEvent();

      if ( bSoundsEnabled )
      {
        sSound = null;

        // RunningStatus here already holds what CycleDone set before releasing s4Done; None
        // selects no sound.
        switch ( RunningStatus )
        {
          case EStatus.Up:
            sSound = SoundOperational;
            break;

          case EStatus.Down:
            sSound = SoundDown;
            break;

          case EStatus.Restored:
            sSound = SoundRestored;
            break;

          case EStatus.Failed:
            sSound = SoundFailed;
            break;
        }

        if ( sSound != null )
          PlaySound(sSound);
      }

      if ( CycleSeconds == 0 ) break;
      // A timeout returns WaitHandle.WaitTimeout rather than 0 or 1, so the loop goes on to the
      // next cycle; index 0 means Arouse cut the sleep short. Example: CycleSeconds 30 gives a
      // 30000 ms wait.
      iSignaled = WaitHandle.WaitAny(waitsSleep, CycleSeconds * 1000, false);   // wait for interval expiration or stop
      if ( iSignaled == 1 ) break;

      // The while test also ends the loop when Stop changed the state but another signal woke the
      // wait; for example, if Arouse and Stop were both released, WaitAny reports index 0.
      ++cCycle;
    } while ( eState != EState.Stopping );

    if ( iSignaled == 1 )
      Trace.WriteLine("PingCollection.ProcessBranches: stop s4 seen");
  }

    private void StopThreading()
    {
        mtdgSounder.Stop();
        mtdgPinger.Stop();
    }

    /// <summary>
    /// The pinger gets a per-item callback, a completion callback, WorkerThreads and the notify
    /// control. The sounder gets only a per-item callback, a count of 1 and no control.
    /// </summary>
    private void InitiateThreading()
    {
        mtdgPinger = new MTWorker<PingItem, PingDone>(PingerProcess, PingerDone, WorkerThreads, ControlNotify);
        mtdgPinger.Name = "PingCollectionDelegator";
        mtdgPinger.Start();

        mtdgSounder = new MTWorker<SoundItem, SoundDone>(SounderProcess, 1, null);
        mtdgSounder.Name = "SounderDelegator";
        mtdgSounder.Start();
    }

    /// <summary>
    /// Retries a failing target up to Pings attempts in all, as long as the result allows a retry.
    /// Example: with Pings 4, if the first two attempts fail and the third succeeds, the loop stops
    /// after 3; Pings 0 or 1 gives one attempt. Each attempt raises Initiate and Response events
    /// and tallies the ping.
    /// </summary>
    protected PingDone PingerProcess(PingItem pngItem)
    {
        PingDone pngDone = new PingDone();

        PingTarget pngTarg = pngItem.pngTarg;
        pngDone.pngTarg = pngTarg;

        int cPings = pngTarg.Pings;		// Enable multiple pings of a target.

        do
        {
            RaisePingNotifyEvent(EPingEvent.Initiate, pngDone, true);

            pngDone.pngrslt = PerformPing(pngTarg);

            RaisePingNotifyEvent(EPingEvent.Response, pngDone, true);

            pngTarg.TallyPing();
        } while 
        (  
            cPings-- > 1 && 
            pngDone.pngrslt.AllowRetry && 
            !pngDone.pngrslt.Success
        );

        return pngDone;
    }

    /// <summary>
    /// Non-addressable targets never retry. Any exception becomes DestinationHostUnreachable with
    /// its message, so the caller always gets a result. DateLastAttempt keeps a stamp set by the
    /// server queries and otherwise becomes now.
    /// </summary>
    public PingResult PerformPing(PingTarget pt)
    {
        PingResult pngRslt = new PingResult();
        pngRslt.AllowRetry = pt.IsAddressableTarget;

        try
        {
            if ( pt.IsProxied )
            {
                PerformProxiedRequest(pngRslt, pt);
            }
            else switch ( pt.Type )
            {
                case PingTarget.EType.ICMPPing:
                    PerformPingICMP(pngRslt, pt);
                    break;

                case PingTarget.EType.TCP:
                    PerformPingTCP(pngRslt, pt);
                    break;

                case PingTarget.EType.PingViewServer:
                    if (IsLocalServerRequest(pt))
                        PerformQueryLocalServer(pngRslt, pt);
                    else
                        PerformQueryRemoteServer(pngRslt, pt);
                    break;

                case PingTarget.EType.Group:
                    PerformPingGroup(pngRslt, pt);
                    break;

                default:
                    throw new ApplicationException("unknown/unhandled target type during pinging");
            }
        }
        catch ( Exception exc )
        {
            pngRslt.Status = IPStatus.DestinationHostUnreachable;
            pngRslt.Error = exc.Message;
        }

        if ( pngRslt.DateLastAttempt == PingTarget.DateTimeVoid )
            pngRslt.DateLastAttempt = System.DateTime.Now;

        return pngRslt;
    }

    /// <summary>
    /// Only proxy extensions, ICMP targets and TCP targets can be proxied; any other type throws.
    /// The proxy's reply text is parsed for the round trip, the error and the address, and a parser
    /// status of 0 counts as success.
    /// </summary>
    private void PerformProxiedRequest(PingResult pngRslt, PingTarget pt)
    {
        ProxiedRequest pxyReq = null;

        if ( pt.IsProxyExtension )
        {
            pxyReq = ProxiedRequest.GetExtension(pt.Address, pt.Port, pt.ProxyExtension);
        }
        else switch ( pt.Type )
        {
            case PingTarget.EType.ICMPPing:
                pxyReq = ProxiedRequest.GetPing(pt.Address);
                break;

            case PingTarget.EType.TCP:
                pxyReq = ProxiedRequest.GetTcpPing(pt.Address, pt.Port);
                break;
        }    

        if ( pxyReq == null )
            throw new ApplicationException("Target type cannot be proxied.");

        ProxyServer psrvr = pt.Proxy;
        if ( psrvr == null )
            throw new ApplicationException("missing proxy server for proxied target");

        ProxiedResponse pxyRsp = new ProxiedResponse(psrvr, pxyReq);
        pxyRsp.ResponseTimeOut = psrvr.TimeOutMS;
        string sResponse = pxyRsp.GetResponse();

        PVHttpParser parser = new PVHttpParser(sResponse);
        pngRslt.MSRoundTrip = parser.MsRoundTrip;
        pngRslt.Error = parser.ErrorMessage;

        // The parser's address text goes through UriBuilder, and only its Host part is parsed as
        // an IP address.
        System.UriBuilder uri = new System.UriBuilder(parser.IPAddress);
        pngRslt.Address = System.Net.IPAddress.Parse(uri.Host);

        pngRslt.Status = 
        ( parser.Status == 0 ? 
            IPStatus.Success : IPStatus.DestinationHostUnreachable 
        );
    }

    /// <summary>
    /// Groups are never contacted; reporting success lets PingerDone dispatch their children.
    /// </summary>
    private void PerformPingGroup(PingResult pngRslt, PingTarget pt)
    {
        pngRslt.MSRoundTrip = 0;
        pngRslt.Address = PingTarget.IPAddressVoid;
        pngRslt.Status = IPStatus.Success;
    }

    /// <summary>
    /// Starts as unreachable with no remote collection and turns to success only when LocalStore
    /// holds a fresh copy for the target's RemoteGuid. A missing store, a missing entry or a stale
    /// entry leaves it unreachable with no error text.
    /// </summary>
    private void PerformQueryLocalServer(PingResult pngRslt, PingTarget pt)
    {
        pngRslt.MSRoundTrip = 0;
        pngRslt.Address = PingTarget.IPAddressVoid;
        pngRslt.Status = IPStatus.DestinationHostUnreachable;
        
        pt.RemoteCollection = null;

        if (LocalStore != null)
        {
            StoredCollection scoll = LocalStore.Fetch(pt.RemoteGuid);

            if (scoll != null)
            {
                if (scoll.Guid != pt.RemoteGuid)
                    throw new ApplicationException

                    ("Retreived collection GUID does not match requested (1).");

                // Example: with the default 600 seconds, an entry stamped 9 minutes ago is used
                // and one stamped 11 minutes ago is skipped.
                TimeSpan spanExpired = TimeSpan.FromSeconds(RemoteStorageStaleAfterSeconds);
                TimeSpan spanAge = DateTime.Now - scoll.DateStamp;

                if (spanAge < spanExpired)
                {
                    // The GUID is checked on the store entry and again on the deserialized XML, so
                    // a mismatched payload stored under the right key is still rejected.
                    PingCollection pngcollRemote = LoadFromString(scoll.Collection);

                    if (pngcollRemote.CollectionGuid != pt.RemoteGuid)
                        throw new ApplicationException

                    ("Retreived collection GUID does not match requested (2).");

                    if (!ValidateRemoteCollection(pngcollRemote.CollectionGuid))
                    {
                        string sErr = string.Format

                    ("Remote collection recursion or duplication error; target '{0}', guid {1}", pt.Name, pngcollRemote.CollectionGuid);

                        throw new ApplicationException(sErr);
                    }

                    // An ignored target still reports success but keeps no collection.
                    if (!pt.Ignore)
                        pt.RemoteCollection = pngcollRemote;

                    pngRslt.Address = scoll.Address;
                    pngRslt.Status = IPStatus.Success;
                    // The reported attempt time is the store's stamp, not now, so PerformPing
                    // leaves it in place.
                    pngRslt.DateLastAttempt = scoll.DateStamp;
                }
            }
        }
    }

    /// <summary>
    /// Errors build up in sError. With ServerPassStatus, a remote whose status is not Up or
    /// Restored yields Unknown rather than unreachable. The round trip is measured only when there
    /// is no error.
    /// </summary>
    private void PerformQueryRemoteServer(PingResult pngRslt, PingTarget pt)
    {
        DateTime start = DateTime.Now;
        string sError = null;
        string sXML = null;

        pt.RemoteCollection = null;

        CollectionClient clclient = new CollectionClient(pt.Address, pt.RemotePassword, pt.Port);
        clclient.ReceiveTimeout = clclient.ReceiveTimeout = TCPTimeout;

        pngRslt.Status = IPStatus.Success;

        try
        {
            // Request collection.

            DateTime dtRequestStamp;
            IPAddress ipServer;

            // On failure the client returns its error text in the XML out parameter, and that text
            // becomes the exception message.
            if ( !clclient.RequestCollection(pt.RemoteGuid, out dtRequestStamp, out ipServer, out sXML) )
                throw new ApplicationException(sXML);   // error message here

            TimeSpan spanExpired = TimeSpan.FromSeconds(RemoteOutgoingStorageStaleAfterSeconds);
            // Age is measured from the start of this query, so a stamp older than
            // RemoteOutgoingStorageStaleAfterSeconds is refused even though the server answered.
            TimeSpan spanAge = start - dtRequestStamp;

            if ( spanAge > spanExpired )
                throw new ApplicationException("Remote collection time stamp stale");

            pngRslt.Address = clclient.ServerAddress;

            PingCollection pngcollRemote = LoadFromString(sXML);

            if ( !ValidateRemoteCollection(pngcollRemote.CollectionGuid) )
            {
                string sErr =
                string.Format("Remote collection recursion or duplication error; target '{0}', guid {1}", pt.Name, pngcollRemote.CollectionGuid);
                
                throw new ApplicationException(sErr);
            }

            pt.RemoteCollection = ( pt.Ignore ) ? null : pngcollRemote;

            pngRslt.Address = ipServer;
            pngRslt.DateLastAttempt = dtRequestStamp;

            if ( !pt.Ignore )
                pt.RemoteCollection = pngcollRemote;

            if ( pt.ServerPassStatus )
                switch ( pngcollRemote.RunningStatus )
                {
                    case EStatus.Up:
                    case EStatus.Restored:
                        break;

                    default:
                        sError = 
                        string.Format("Remote PingView Server Status is {0}", pngcollRemote.RunningStatus.ToString());

                        pngRslt.Status = IPStatus.Unknown;
                        break;
                }
        }
        catch ( Exception exc )
        {
            // When the status check already set an error, the exception text is appended after it;
            // the exception's type name is always added in brackets.
            sError = (sError == null) ? 
                string.Format("{0} ({1})", exc.Message, exc.GetType().ToString()) :
                string.Format("{0}, {1} ({2})", sError, exc.Message, exc.GetType().ToString());
        }

        if ( sError == null )
        {
            TimeSpan span = DateTime.Now - start;
            pngRslt.MSRoundTrip = (int) span.TotalMilliseconds;
            pngRslt.Status = IPStatus.Success;
        }
        else
        {
            pngRslt.Error = sError;

            // An Unknown status from the status check is kept; a status still marked success
            // becomes unreachable.
            if ( pngRslt.Status == IPStatus.Success )
                pngRslt.Status = IPStatus.DestinationHostUnreachable;
        }
    }

    /// <summary>
    /// Success means the connection opened within TCPTimeout. The round trip is measured after the
    /// address lookup, so it includes that DNS time, and a lookup failure after connecting is
    /// reported as an error.
    /// </summary>
    private void PerformPingTCP(PingResult pngRslt, PingTarget pt)
    {
        // Start timer...

        DateTime start = System.DateTime.Now;
        string sError = null;

        TcpClient tcpClient = null;

        try
        {
            tcpClient = 
            new TcpClientWithTimeout(pt.Address, pt.Port, TCPTimeout).Connect();

            if (tcpClient.Connected)
            {
                pngRslt.Address = GetTargetAddress(pt);
            }
            else
            {
                sError = "Unable to connect";
            }
        }
        catch ( SocketException exc )
        {
            sError = string.Format("socket exception: {0}", exc.Message);
        }
        catch ( Exception exc )
        {
            sError = exc.Message;
        }
        finally
        {
            // The client is closed on every path, exceptions included.
            if ( tcpClient != null )
                tcpClient.Close();
        }

        TimeSpan span = System.DateTime.Now - start;

        if ( sError == null )
        {
            pngRslt.Status = IPStatus.Success;
            pngRslt.MSRoundTrip = (int) span.TotalMilliseconds;
        }
        else
        {
            pngRslt.Status = IPStatus.DestinationHostUnreachable;
            pngRslt.Error = sError;
        }
    }

    /// <summary>
    /// Skips sending when Stop has interrupted the flow control. Otherwise it sends a 13-byte ASCII
    /// payload with TTL 128 and don't-fragment and waits up to ReceiveTimeout milliseconds. On
    /// success the reply address is also stored as the target's DNS address, which CollectTargets
    /// and RescanNetwork read.
    /// </summary>
    private void PerformPingICMP(PingResult pngRslt, PingTarget pt)
    {
        bool bExceptionMessageAchieved = false;

        if ( pngFlow.Interrupted() )
        {
            // ping canceled by user abort...

            pngRslt.Status = IPStatus.Unknown;
        }
        else
        {
            try
            {
                using 
                    ( 
                        System.Net.NetworkInformation.Ping pngr = 
                        new System.Net.NetworkInformation.Ping()
                    )
                {
                    PingOptions pngOpts = new PingOptions(128, true);

                    const string sPingViewEcho = "PingView Echo";

                    byte [] sndData = 
                    System.Text.Encoding.ASCII.GetBytes(sPingViewEcho);

                    PingReply rply = 
                    pngr.Send(pt.Address, ReceiveTimeout, sndData, pngOpts);

                    pngRslt.Status = rply.Status;

                    if ( rply.Status == IPStatus.Success )
                    {
                        pngRslt.Address = rply.Address;

                        // DNS host name to IPAddress resolution provided from ping...

                        pt.IPAddressDNS = rply.Address;

                        pngRslt.MSRoundTrip = (int)rply.RoundtripTime;
                    }
                }
            }
            catch ( Exception exc )
            {
                // Only an exception with an inner exception supplies its own message; in every
                // other case SetStatusMessage fills in the text from the status.
                pngRslt.Status = IPStatus.DestinationHostUnreachable;

                // unreachable errors are allowed to include
                // the Win32 messages in SetStatusMessage called below...

                if ( exc.InnerException != null )
                {
                    pngRslt.Error = exc.InnerException.Message;
                    bExceptionMessageAchieved = true;
                }
            }
        }

        if ( !bExceptionMessageAchieved )
            pngRslt.SetStatusMessage();
    }

/// <summary>
/// Completion callback for each pinged target. Children are queued only after their parent
/// succeeds, so a failed parent's subtree is not pinged this cycle. The Done event is raised
/// without the control, and CycleDone runs when IsComplete reports the whole tree finished.
/// </summary>
protected void PingerDone(PingDone pngDone)
{
  PingTarget pngTarg = pngDone.pngTarg;

  pngTarg.SetComplete(pngDone);

  if ( pngTarg.Success )
    DispatchBranches(pngTarg.Branches);

  RaisePingNotifyEvent(EPingEvent.Done, pngDone, false);

  if ( IsComplete )
    CycleDone();
}

/// <summary>
/// Turns a finished cycle into the status users see. When the state is not Running, for example
/// after Stop, it only releases s4Done so ProcessBranches can return.
/// </summary>
protected void CycleDone()
{
    if ( State != EState.Running )
    {
        s4Done.Release();
        return;
    }

    // Success needs the whole tree complete and every part of it successful according to
    // SubtreeSuccessful.
    bCycleResult = IsSuccessful();

    // None counts as OK, so a fresh run assumes the network was up.
    bool bWasOK = 
    (RunningStatus == EStatus.Up || RunningStatus == EStatus.Restored || RunningStatus == EStatus.None);

    EStatus estNew = EStatus.None;

    // The key is result + 2 × wasOK: 0 is a failure after not-OK (Down), 1 a success after not-OK
    // (Restored), 2 a failure after OK (Failed) and 3 a success after OK (Up). Example: Up
    // followed by a failing cycle gives 0 + 2 = 2, Failed.
    switch ( Convert.ToInt32(bCycleResult) + 2 * Convert.ToInt32(bWasOK) )
    {
        case 0:
            estNew = EStatus.Down;
            break;

        case 1:
            estNew = EStatus.Restored;
            break;
        
        case 2:
            estNew = EStatus.Failed;
            break;

        case 3:
            estNew = EStatus.Up;
            break;
    }

    Trace.WriteLine(string.Format("CycleDone: status old/new = {0}/{1}, dwell = {2}, running status old/new = {3}/{4}",
        bWasOK.ToString(), bCycleResult.ToString(), cCycleDwellCount, RunningStatus, estNew));

    int cNewDwell = cCycleDwell;

    // With DwellFailuresOnly set, a recovering cycle needs no dwell, so recovery is reported at
    // once while failures still wait.
    if ( bCycleResult != bWasOK && bCycleResult && bDwellFailuresOnly )
        cNewDwell = 0;

  // A cycle that agrees with the current view resets the count; a disagreeing cycle increments it
  // and is accepted once the count reaches the dwell. Example: with dwell 3 and status Up, three
  // failing cycles in a row count 1 and 2 while Up stays, and the third sets Failed. A success in
  // between resets the count to 0.
  if (bCycleResult == bWasOK || ++cCycleDwellCount >= cNewDwell)
  {
    cCycleDwellCount = 0;

    // Failed and Restored are folded into Down and Up here. Moving from Failed to Down, or from Restored
    // to Up, is therefore not a major transition and leaves the recorded timestamps alone.
    if ( MajorStatus(eStatusThisMajorTransition) != MajorStatus(estNew) )
    {
      DateTime dt = System.DateTime.Now;

      System.Diagnostics.Trace.WriteLine(
            string.Format("PingCollection.CycleDone: Major transition from {0} at {1} to {2} at {3}",
                eStatusLastMajorTransition, dtLastMajorTransition,
                MajorStatus(estNew),        dt));

      dtLastMajorTransition = dtThisMajorTransition;
      eStatusLastMajorTransition = eStatusThisMajorTransition;

      dtThisMajorTransition = dt;
      eStatusThisMajorTransition = MajorStatus(estNew);
    }

    RunningStatus = estNew;
  }

  // Recorded whether or not the dwell accepted a change.
  bCycleResultLast = bCycleResult;
  cCycleLastCompleted = cCycle;

  if ( State == EState.Running )
  {
    // Sleeping lets SafeForChanges allow edits between cycles. Remote collections under failed
    // branches are dropped before the CycleEnd event is raised.
    SetState(EState.Sleeping);

    if ( ContainsRemoteTarget() )
      PruneFailedRemoteCollections();

    RaiseCycleNotifyEvent(false, ENotify.CycleEnd);
  }

  // Released on every path, so the cycle wait in ProcessBranches ends once for each call.
  s4Done.Release();
}

    private enum ECollect { All, IP, MAC, HostName };

    /// <summary>
    /// Fills hsh from the whole subtree, visiting each parent before its children. IP keys use the
    /// DNS address when known and otherwise the parsed Address; MAC keys are trimmed; HostName keys
    /// are addresses that do not parse as IP; All maps every target to false. A duplicate key keeps
    /// the last target visited.
    /// </summary>
    private void CollectTargets(Hashtable hsh, ECollect ecoll, ArrayList alTargets)
    {
        foreach ( PingTarget pt in alTargets )
        {
            switch ( ecoll )
            {
                case ECollect.All:
                    hsh[pt] = false;
                    break;

                case ECollect.IP:
                    IPAddress ip = pt.IPAddressDNS;
                    if ( PingTarget.IsVoidAddress(ip) )
                        ip = PingTarget.ConvertAddress(pt.Address);
                    if ( !PingTarget.IsVoidAddress(ip) )
                        hsh[ip] = pt;
                    break;

                case ECollect.MAC:
                    string sMAC = NullIfEmpty(pt.MACAddress, true);
                    if ( sMAC != null )
                        hsh[sMAC] = pt;
                    break;

                case ECollect.HostName:
                    string sHost = pt.Address.Trim();
                    IPAddress ipTest;
                    if ( !PingTarget.TryConvertAddress(sHost, out ipTest) )
                        hsh[sHost] = pt;
                    break;
            }

            CollectTargets(hsh, ecoll, pt.Branches);
        }
    }

    public enum EScanResult
    {
        UnknownError,
        InvalidConfiguration,
        CollectionUnchanged,
        CollectionChanged
    }

    /// <summary>
    /// Values stored in hshChanges; a matched target can carry IP or HostName together with DynIP.
    /// </summary>
    [Flags]
    public enum EUpdParams
    {
        None         = 0x000,
        Added        = 0x002,
        Deleted      = 0x004,
        IP           = 0x008,
        HostName     = 0x010, 
        DynIP        = 0x020,
        MAC          = 0x040,
    }

    /// <summary>
    /// Reconciles the tree with the hosts found in the scan range, taking discoveries from the
    /// caller or from a fresh PingDiscoverer run. Each discovery is matched by MAC, or by host name
    /// when it has no MAC, or by IP when it has neither. Unknown hosts and extra NetBIOS names
    /// become new targets, and with bPrune unmatched targets inside the range are deleted.
    /// hshChanges maps each touched target to its EUpdParams.
    /// </summary>
    public EScanResult RescanNetwork(Hashtable hshDiscoveries, List<string> lstNetBios,
        bool bPrune, out Hashtable hshChanges)
  {
    hshChanges = new Hashtable();
    EScanResult escan = EScanResult.InvalidConfiguration;

    long cHostRange = IPRangeSize(ipScanStart, ipScanStop);
		
    // The ends must differ by 1 to 500. Unset ends (both void, size 0), a larger range, or a mix
    // of IPv4 and IPv6 (size -1) report InvalidConfiguration.
    if ( cHostRange < 1 || cHostRange > 500 )
      return escan;

    escan = EScanResult.CollectionUnchanged;

    try
    {
      if ( hshDiscoveries == null )
      {
        PingDiscoverer pngFind = new PingDiscoverer(ipScanStart, ipScanStop, null);
        pngFind.Discover();
        hshDiscoveries = pngFind.Discoveries;
        lstNetBios = pngFind.NetBiosNames;
      }

      Hashtable hshUnknown = new Hashtable();
      Hashtable hshIP = new Hashtable();
      Hashtable hshMAC = new Hashtable();
      Hashtable hshHostname = new Hashtable();
      Hashtable hshMatched = new Hashtable();

      // The lookup tables reflect the tree before any change; targets added below do not appear in
      // them.
      CollectTargets(hshIP, ECollect.IP, Branches);
      CollectTargets(hshMAC, ECollect.MAC, Branches);
      CollectTargets(hshHostname, ECollect.HostName, Branches);
      CollectTargets(hshMatched, ECollect.All, Branches);

      foreach ( PingDiscoverer.HostInfo dsc in hshDiscoveries.Values )
      {
        bool bUnknown = false;
        PingTarget pt = null;

        // match a discovery with an existing target...

        string sMAC = NullIfEmpty(dsc.MACAddress, true);
        // A discovery whose MAC matches no target is treated as unknown without trying its host
        // name.
        if ( sMAC != null )
          pt = (PingTarget) hshMAC[sMAC];

        if ( pt == null )
        {
          // no MAC or value not found, check hostname...

          bUnknown = true;

          if ( IsEmpty(sMAC) )
          {
            // no MAC, so match on hostname...

            string sHostname = NullIfEmpty(dsc.HostName, true);
            if ( NotEmpty(sHostname) )
            {
              PingTarget ptByName = (PingTarget) hshHostname[sHostname];

              if ( ptByName != null )
              {
                hshMatched[ptByName] = true;
                bUnknown = false;

                    // A host-name match only updates the target's DNS address, flagged as DynIP.
                    if ( !ptByName.IPAddressDNS.Equals(dsc.Address) )
                    {
                        ptByName.IPAddressDNS = dsc.Address;
                        hshChanges[ptByName] = EUpdParams.DynIP;
                    }
                }
            }
            else
            {
              // no MAC, no hostname, match on IP address instead...

              PingTarget ptByIP = (PingTarget) hshIP[dsc.Address];
              bUnknown = ( ptByIP == null );
            }
          }
        }
        else
        {
					// existing target matched...

          hshMatched[pt] = true;

          EUpdParams eup = EUpdParams.None;

                // When the matched target's address is an IP, it is rewritten to the discovered
                // address. When it is a name, it is replaced by the discovered host name if the
                // two differ under a case-sensitive compare.
                string sAddress = pt.Address.Trim();
          IPAddress ipTest = PingTarget.ConvertAddress(sAddress);

          if ( !PingTarget.IsVoidAddress(ipTest) )
          {
             if ( !ipTest.Equals(dsc.Address) )
             {
                pt.Address = dsc.Address.ToString();
                eup |= EUpdParams.IP;
             }
          }
          else
          {
                    string sHostname = dsc.HostName;

                    if (string.Compare(sAddress, sHostname) != 0)
                    {
                        pt.Address = sHostname;
                        eup |= EUpdParams.HostName;
                    }
          }

                if ( !pt.IPAddressDNS.Equals(dsc.Address) )
                {
                    pt.IPAddressDNS = dsc.Address;
                    eup |= EUpdParams.DynIP;
                }

                if ( eup != 0 )
                    hshChanges[pt] = eup;
        }

        if ( bUnknown ) 
          hshUnknown[dsc.Address] = dsc;
      }

      // An unknown discovery is added only if no existing target already has its IP; the new
      // target gets four pings and the discovered MAC and address.
      foreach ( PingDiscoverer.HostInfo dsc in hshUnknown.Values )
      {
        // unmatched discoveries may represent new targets to be added...

        PingTarget pt = (PingTarget) hshIP[dsc.Address];

        if ( pt == null )
        {
          PingTarget ptNew = MakeTarget(dsc.Address.ToString(), dsc.Host(), 4);
          ptNew.MACAddress = dsc.MACAddress;
          ptNew.IPAddressDNS = dsc.Address;
          // Add throws while Running. That lands in the outer catch and reports UnknownError, and
          // any additions made before it are kept.
          Add(ptNew);
          hshMatched[ptNew] = true;
          hshChanges[ptNew] = EUpdParams.Added;
        }
      }

	  // extra Netbios names found during scan...

	  if ( lstNetBios != null )
	  {
      foreach ( string sNetBiosName in lstNetBios )
      {
        // Only names missing from the host-name table, which was built before this scan's
        // additions, become new targets.
        if ( !hshHostname.ContainsKey(sNetBiosName) )
        {
          PingTarget ptNew = MakeNetBiosTarget(sNetBiosName);
          Add(ptNew);
          hshChanges[ptNew] = EUpdParams.Added;
          hshMatched[ptNew] = true;
        }
      }
	  }

      // Targets still flagged false were never matched. One is deleted only when its DNS address,
      // or else its parsed address, lies within the scan range, so targets outside the range
      // survive.
      if ( bPrune )
      {
        foreach ( PingTarget pngTarg in hshMatched.Keys )
        {
          bool bMatch = (bool) hshMatched[pngTarg];

          if ( !bMatch )
          {
            IPAddress addr = pngTarg.IPAddressDNS;
                    if (PingTarget.IsVoidAddress(addr))
                        addr = pngTarg.IPAddress;

            if ( !PingTarget.IsVoidAddress(addr) && IsWithinIPRange(addr, IPScanStart, IPScanStop) )
            {
              pngTarg.Delete(true);
              hshChanges[pngTarg] = EUpdParams.Deleted;
            }
          }
        }
      }
      
      // Any entry in hshChanges, a deletion included, reports CollectionChanged.
      escan = (hshChanges.Keys.Count > 0) ? 
                    EScanResult.CollectionChanged : 
                    EScanResult.CollectionUnchanged;
    }
    catch 
    {
      // Changes made before the failure stay in the tree and in hshChanges.
      escan = EScanResult.UnknownError;
    }

    return escan;
  }

  /// <summary>
  /// Runs on the sound worker for each queued item and returns no result object.
  /// </summary>
  protected SoundDone SounderProcess(SoundItem snditem)
  {
    SoundPlayer.PlaySound(snditem.sSoundFileName);
    return null;
  }

  protected void SounderDone(SoundDone sndDone) {}

  private void CollectFailedAddresses(ref StringBuilder sbld)
  {
    CollectFailedAddresses(Branches, ref sbld);
  }

  /// <summary>
  /// Lists only vital, non-ignored, non-group targets that did not succeed, but the walk still goes
  /// into every target's children.
  /// </summary>
  private void CollectFailedAddresses(ArrayList alBranches, ref StringBuilder sbld)
  {
    foreach ( PingTarget pngTarg in alBranches )
    {
      if ( pngTarg.Vital && !pngTarg.Ignore && pngTarg.Type != PingTarget.EType.Group && !pngTarg.Success )
        sbld.AppendFormat("\"{0}\":{1}; ", pngTarg.Name, pngTarg.Address);

      CollectFailedAddresses(pngTarg.Branches, ref sbld);
    }
  }

/// <summary>
/// Ignored targets are skipped together with their subtrees. SetCycle is called on each target
/// before it is queued, and the returned count lets ProcessBranches detect an empty cycle.
/// </summary>
protected int DispatchBranches(ArrayList alBranches)
{
  int cDispatched = 0;

  foreach ( PingTarget pngTarg in alBranches )
  {
    if ( pngTarg.Ignore ) continue;
    PingItem pngItem = new PingItem();
    pngItem.pngTarg = pngTarg;
    pngTarg.SetCycle();
    mtdgPinger.PutPending(pngItem);
    ++cDispatched;
  }

  return cDispatched;
}

    /// <summary>
    /// OpenOrCreate keeps existing bytes, which is why Save truncates afterward; FileShare.None
    /// blocks other opens while the file is being written.
    /// </summary>
    static protected FileStream CreateCollection(string sFile)
    {
        return new FileStream
        (
            sFile,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None
        );
    }

    /// <summary>
    /// Opens an existing file only; a missing file throws inside Load and becomes its error
    /// message. No sharing is allowed, so a file held open elsewhere cannot be loaded.
    /// </summary>
    static protected FileStream OpenCollection(string sFile)
    {
        return new FileStream
        (
            sFile,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None
        );
    }

    /// <summary>
    /// An incomplete tree counts as unsuccessful.
    /// </summary>
    public bool IsSuccessful()
    {
        return IsComplete && PingTarget.SubtreeSuccessful(Branches);
    }

    /// <summary>
    /// The handler is copied to a local so an unsubscribe between the check and the call cannot
    /// null it, and nothing is raised while Stopping. Done events add the branch parent's name,
    /// address and completion state. With bUseControl and a control set, each handler is queued
    /// with BeginInvoke; otherwise it runs on the calling thread.
    /// </summary>
    private void RaisePingNotifyEvent(EPingEvent ep, PingDone pngDone, bool bUseControl)
    {
      PingNotify pngNotify = evPingNotify;
      if ( pngNotify == null ) return;
      if ( eState == EState.Stopping ) return;

      PingEventInfo pngInfo = new PingCollection.PingEventInfo();

      PingTarget pngTarg = pngDone.pngTarg;

      pngInfo.ePing = ep;
      pngInfo.eTypePing = pngTarg.Type;
      pngInfo.sTargetName = pngTarg.Name;
      pngInfo.sTargetAddress = pngTarg.Address;
      pngInfo.sTargetStatus = pngTarg.Status;
      pngInfo.cTargetDepth = pngTarg.Depth();
      pngInfo.cmsDelayAverage = (int)pngTarg.MovingAverageDelay.Average();
      pngInfo.pngRslt = pngDone.pngrslt;

        switch ( ep )
        {
            case EPingEvent.Done:
                PingTarget pngBranch = pngTarg.BranchParent();
                if (pngBranch != null)
                {
                    pngInfo.sBranchName = pngBranch.Name;
                    pngInfo.sBranchAddress = pngBranch.Address;
                    pngInfo.bBranchComplete = pngBranch.IsComplete;
                    pngInfo.bBranchSuccessful = pngBranch.IsSuccessful;
                }
                break;

            case EPingEvent.Initiate:    // otherwise, defaults set in PingEventInfo
            case EPingEvent.Response:
            default:
                break;
        }

        // Handlers are invoked one at a time, so with a control each subscriber gets its own
        // BeginInvoke.
        Delegate[] dels = pngNotify.GetInvocationList();

        foreach( Delegate del in dels)
        {
            PingNotify deli = (PingNotify) del;

            if ( bUseControl && ControlNotify != null )
                ControlNotify.BeginInvoke(deli, new object[] { this, pngInfo });
            else
                deli(this, pngInfo);
        }
    }

    private void RaiseCycleNotifyEvent(bool bUseControl, ENotify entfy)
    {
        CycleNotify cycNotify = evCycleNotify;
        if ( cycNotify == null ) return;
        if ( eState == EState.Stopping ) return;

        Delegate[] dels = cycNotify.GetInvocationList();

        foreach( Delegate del in dels)
        {
            CycleNotify deli = (CycleNotify) del;
            
            if ( bUseControl && ControlNotify != null )
                ControlNotify.BeginInvoke(deli, new object[] { this, entfy });
            else
                deli(this, entfy);
        }
    }

    /// <summary>
    /// State changes are raised even while Stopping, and they always go through the control when
    /// one is set.
    /// </summary>
    public void RaiseStateChangeEvent(EState estOld, EState estNew)
    {
        StateChangeNotify stateNotify = evStateChangeNotify;
        if ( stateNotify == null ) return;

        Delegate[] dels = stateNotify.GetInvocationList();

        foreach( Delegate del in dels)
        {
            StateChangeNotify deli = (StateChangeNotify) del;
            
            if ( ControlNotify != null )
                ControlNotify.BeginInvoke(deli, new object[] { this, estOld, estNew });
            else
                deli(this, estOld, estNew);
        }
    }

    /// <summary>
    /// ProcessBranches raises this after each finished cycle while EnableRemoteOutgoing is on.
    /// Unlike the ping and cycle events, it does not check the state.
    /// </summary>
    public void RaiseOutgoingNotifyEvent()
    {
        OutgoingNotify outNotify = evOutgoingNotify;
        if ( outNotify == null ) return;

        Delegate[] dels = outNotify.GetInvocationList();

        foreach( Delegate del in dels )
        {
            OutgoingNotify deli = (OutgoingNotify) del;
            
            if ( ControlNotify != null )
                ControlNotify.BeginInvoke(deli, new object[] { this });
            else
                deli(this);
        }
    }

    /// <summary>
    /// Rejects a GUID equal to this collection's own or to any collection already nested under it,
    /// so a server cannot appear inside itself or appear twice.
    /// </summary>
    private bool ValidateRemoteCollection(Guid guidRemote)
    {
        // Local collection can't be guidRemote (recursion) and all
        // remote collections cannot be guidRemote either.

        if ( guidRemote == CollectionGuid )
            return false;
        
        return ValidateRemoteCollection(guidRemote, Branches, 0);
    }

    /// <summary>
    /// Descends both into each remote target's nested collection and into each target's own
    /// children. The depth is passed by value, so it counts nesting levels rather than visits, and
    /// more than 1000 levels throws.
    /// </summary>
    private static bool ValidateRemoteCollection(Guid guidRemote, ArrayList alBranches, int iDepth)
    {
        // Each remote collection can't be guidRemote (recursion) and each
        // branch can't be guidRemote (or the target will be recursively doubled
        // at the remote and we all may go down in flames).

        if ( iDepth > 1000 )
            throw new ApplicationException("PingCollection.ValidateRemoteCollection: invalid recursion");

        iDepth++;

        foreach ( PingTarget pngTarg in alBranches )
        {
            if ( pngTarg.IsRemoteTarget && (pngTarg.RemoteCollection != null) )
            {
                PingCollection pngcollRemote = pngTarg.RemoteCollection;
                if ( pngcollRemote.CollectionGuid == guidRemote )
                    return false;

                if ( !ValidateRemoteCollection(guidRemote, pngcollRemote.Branches, iDepth) )
                    return false;
            }

            if ( !ValidateRemoteCollection(guidRemote, pngTarg.Branches, iDepth) )
                return false;
        }

        return true;
    }

    public static IPAddress IPIncrement(IPAddress ip)
    {
        return IPIncrement(ip, 1);
    }

    public static IPAddress IPIncrement(IPAddress ip, int inc)
    {
        byte [] abAddress = ip.GetAddressBytes();

        while ( inc-- > 0 )
        {
            for ( int i = abAddress.Length - 1; i >= 0; --i )
            {
                if ( abAddress[i] < byte.MaxValue )
                {
                    ++abAddress[i];
                    break;
                }

                abAddress[i] = (byte) ((i == abAddress.Length) ? 1 : 0);
            }
        }    

        string sIP = string.Format("{0}.{1}.{2}.{3}", abAddress[0], abAddress[1], abAddress[2], abAddress[3]);

        return IPAddress.Parse(sIP);
    }

  public static long IPRangeSize(IPAddress ipa, IPAddress ipb)
  {
    byte [] dataA = ipa.GetAddressBytes();
    byte [] dataB = ipb.GetAddressBytes();

    if ( dataA.Length != dataB.Length )
      return -1;

    long A = 0, B = 0;

    for ( int i = 0; i < dataA.Length; ++i ) 
    {
      B *= 256;
      A *= 256;
      B += dataB[i];
      A += dataA[i];
    }

    return Math.Abs(A-B);
  }

  public static int IPCompare(IPAddress ipa, IPAddress ipb)
  {
    byte [] dataA = ipa.GetAddressBytes();
    byte [] dataB = ipb.GetAddressBytes();

    int compare = 0;

    for ( int i = 0; i < dataA.Length; ++i ) 
    {
      if ( dataA[i] != dataB[i] )
      {
        compare = ( dataA[i] < dataB[i] ) ? (-1) : (1);
        break;
      }
    }

    return compare;
  }

  /// <summary>
  /// Table lookup by index. Any index outside 0..3 returns false with both ends void, which ends
  /// the loop in IsPrivateIPAddress.
  /// </summary>
  public static bool PrivateIPRange(int idx, out IPAddress ipStart, out IPAddress ipEnd)
  {
    bool bPrivate = true;
    string sStart = PingTarget.IPAddressVoid.ToString();
    string sEnd = sStart;

    switch ( idx )
    {
      case 0:
        sStart = "10.0.0.0";
        sEnd = "10.255.255.254";
        break;

      case 1:
        sStart = "172.16.0.0";
        sEnd = "172.31.255.254";
        break;

      case 2:
        sStart = "192.168.1.0";
        sEnd = "192.168.1.254";
        break;

      case 3:
        sStart = "192.168.0.0";
        sEnd = "192.168.255.254";
        break;

      default:
        bPrivate = false;
        break;
    }

    ipStart = IPAddress.Parse(sStart);
    ipEnd = IPAddress.Parse(sEnd);

    return bPrivate;
  }

  public static bool IsPrivateIPAddress(IPAddress ipAddr)
  {
    bool bPrivate = false;
    IPAddress ipStart, ipEnd;

    // Tries indexes 0, 1, 2 and so on until PrivateIPRange returns false.
    for ( int i = 0; PrivateIPRange(i, out ipStart, out ipEnd); ++i )
    {
      if ( IsWithinIPRange(ipAddr, ipStart, ipEnd) )
      {
        bPrivate = true;
        break;
      }
    }

    return bPrivate;
  }

  /// <summary>
  /// Inclusive at both ends, and it expects the start not to be above the end.
  /// </summary>
  public static bool IsWithinIPRange(IPAddress ipAddr, IPAddress ipStart, IPAddress ipEnd)
  {
    return (IPCompare(ipAddr, ipStart) >= 0 && IPCompare(ipEnd, ipAddr) >= 0);
  }

  /// <summary>
  /// Keyed by each target's IPAddress; targets sharing an address keep the last one visited, and
  /// void addresses are skipped.
  /// </summary>
  public Hashtable Addresses()
  {
    Hashtable hsh = new Hashtable();

    foreach ( PingTarget pt in this )
    {
      IPAddress ip = pt.IPAddress;

      if ( !PingTarget.IsVoidAddress(ip) )
        hsh[ip] = pt;
    }

    return hsh;
  }

  /// <summary>
  /// A foreach over the collection visits every target in the tree, not just the top level.
  /// </summary>
  public IEnumerator GetEnumerator()
  {
    return new CollectionEnumerator(this);
  }

  public bool ContainsRemoteTarget()
  {
    bool bContainsRemote = false;

    foreach ( PingTarget pngTarg in this )
    {
      if ( pngTarg.IsRemoteTarget )
      {
        bContainsRemote = true;
        break;
      }
    }

    return bContainsRemote;
  }

  public void PruneFailedRemoteCollections()
  {
    PruneFailedRemotes(Branches, true);
  }

  /// <summary>
  /// bParentOK builds up down the tree: once a non-remote target has failed, remote targets
  /// anywhere beneath it lose their fetched collection. The children of remote targets are not
  /// visited.
  /// </summary>
  private void PruneFailedRemotes(ArrayList alBranches, bool bParentOK)
  {
    foreach ( PingTarget pngTarg in alBranches )
    {
      if ( pngTarg.IsRemoteTarget )
      {
        if ( !bParentOK )
          pngTarg.RemoteCollection = null;
      }
      else
        PruneFailedRemotes(pngTarg.Branches, bParentOK && pngTarg.Success);
    }
  }

  public static string GetAssemblyVersion()
  {
    AssemblyName assemblyName = Assembly.GetAssembly(typeof(PingCollection)).GetName();
    const string sReleaseBuildType = " (Release)";

    return string.Format("{0}.{1}.{2}.{3} {4}",
        assemblyName.Version.Major,
        assemblyName.Version.Minor,
        assemblyName.Version.Build,
        assemblyName.Version.Revision,
        sReleaseBuildType);
  }

#endregion

#region Public CommandType

/// <summary>
/// Snapshot passed to PingNotify handlers. It is filled on the raising thread, so handlers queued
/// through the control see the values from the moment the event was raised.
/// </summary>
public class PingEventInfo
{
  public EPingEvent ePing; 

  public PingTarget.EType eTypePing;  // 'This' target properties follow...

  public PingResult pngRslt;

  public string sTargetName;
  public string sTargetAddress;
  public string sTargetStatus;
  public int cTargetDepth;
  public int cmsDelayAverage = -1;

  /// <summary>
  /// Filled only for Done events whose target has a branch parent.
  /// </summary>
  public string sBranchAddress;       // 'Last' ping target properties follow...
  public string sBranchName;

  public bool bBranchComplete;
  public bool bBranchSuccessful;
}

public enum EPingEvent { None, Initiate, Response, Done }
/// <summary>
/// Begin and End bracket a Process run, while CycleBegin and CycleEnd bracket each cycle; CycleEnd
/// is raised only when a cycle ends while the state is Running.
/// </summary>
public enum ENotify { None, Begin, CycleBegin, CycleEnd, End, Max }
/// <summary>
/// Failed and Restored are the first accepted status after a change of direction. Another failing
/// cycle turns Failed into Down, and another successful cycle turns Restored into Up.
/// </summary>
public enum EStatus { None, Up, Down, Failed, Restored }
/// <summary>
/// Void is the default of a new instance before Create or Load. Running covers an active cycle,
/// Sleeping the wait between cycles and Stopping the time after Stop.
/// </summary>
public enum EState { Void, Idle, Running, Sleeping, Stopping }

/// <summary>
/// Flattens the tree into a pre-order list at construction, so each target is followed by its whole
/// subtree before its next sibling. Changes made to the tree later are not seen by an enumerator
/// already built.
/// </summary>
public class CollectionEnumerator : IEnumerator
{
  private PingCollection pngColl;
  private ArrayList alTargets = new ArrayList();
  private int iCurrent = -1;

  public CollectionEnumerator(PingCollection pngColl)
  {
     this.pngColl = pngColl;
     Build(pngColl.Branches);
  }

  private void Build(ArrayList alBranches)
  {
    foreach ( PingTarget pngTarg in alBranches )
    {
      alTargets.Add(pngTarg);
      Build(pngTarg.Branches);
    }
  }

  public void Reset()
  {
    iCurrent = -1;
  }

  public object Current
  {
    // Reading before the first MoveNext, or after Reset, indexes -1 and throws.
    get { return alTargets[iCurrent]; }
  }

  /// <summary>
  /// After Reset, MoveNext starts over through the same snapshot.
  /// </summary>
  public bool MoveNext()
  {
    if ( (iCurrent+1) >= alTargets.Count ) return false;
    ++iCurrent;
    return true;
  }
}


#endregion
}

#endregion

}
