using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using ZenraTra.Net;
using ZenraTra.MT;
using System.Text;

namespace PingView
{
    /// <summary>
    /// Discover pingable targets efficiently
    /// </summary>
    public class PingDiscoverer
    {
        public class HostInfo
        {
            string sHost;
            IPAddress ipAddr = ipVoid;
            int cMsDelay = -1;
            string sMACAddress;
            string sNetBIOSName;

            public HostInfo(IPAddress ipAddr)
            {
                this.ipAddr = ipAddr;
            }
            /// <summary>
            /// get/set mac address for target
            /// </summary>
            public string MACAddress { get { return sMACAddress; } set { sMACAddress = value; } }
            /// <summary>
            /// Get/set roundtrip as msec
            /// </summary>
            public int MsDelay { get { return cMsDelay; } set { cMsDelay = value; } }
            /// <summary>
            /// Get/set IP address of host
            /// </summary>
            public IPAddress Address { get { return ipAddr; } set { ipAddr = value; } }
            /// <summary>
            /// Get/set host name of node
            /// </summary>
            public string HostName { get { return sHost; } set { sHost = value; } }
            /// <summary>
            /// Host is named - return True if node has a DNS name
            /// </summary>
            public bool IsNamed { get { return !String.IsNullOrEmpty(sHost); } }
            /// <summary>
            /// string representation of Host - Host name if present, else Host address
            /// </summary>
            public string Host()
            {
                // Only null falls back to the address; an empty host name is returned as is.
                if (sHost != null)
                    return sHost;
                else
                    return ipAddr.ToString();
            }
            /// <summary>
            /// Returns true if Netbios name has been set
            /// </summary>
            public bool IsNetBIOSAvailable
            {
                get
                {
                    return (NetBIOSName == null) ? false : true;
                }
            }
            public string NetBIOSName
            {
                get { return sNetBIOSName; }
                set { sNetBIOSName = value; }
            }
            /// <summary>
            /// String representation of host
            /// </summary>
            public override string ToString()
            {
                string s = "{0}: {1} ({2} ms) {3}";
                object[] aoArgs = new object[] {ipAddr, sHost, cMsDelay, sMACAddress };
                s = string.Format(s, aoArgs);
                // Trim removes the trailing space when there is no MAC address; a missing host
                // name still leaves an empty slot in the middle.
                s = s.Trim();
                return s;
            }
        }
        /// <summary>
        /// Gets how long to wait per host when checking for host (ms)
        /// </summary>
        public static int ReceiveTimeOut { get { return cReceiveTimeOut; } }
        /// <summary>
        /// Gets IPAddress 0.0.0.0
        /// </summary>
        public static IPAddress AddressVoid { get { return ipVoid; } }
        static readonly int cReceiveTimeOut = 50;

        protected class DiscoveryPendingItem : ZenraTra.MT.MTDelegatedPendingItem
        {
            public IPAddress ipAddr;
            public DiscoveryPendingItem() { }
        }

        protected class DiscoveryDoneItem : ZenraTra.MT.MTDelegatedDoneItem
        {
            public DiscoveryDoneItem() { }
        }

        public delegate void DiscoverNotify(Object sender, PingDiscoverer.HostInfo hi);
        DiscoverNotify evntDiscoverNotify;
        /// <summary>
        /// Subscribe and unsubscribe lock the instance, the same lock used for the counters.
        /// </summary>
        public event DiscoverNotify DiscoverNotifyEvent { add { lock (this) evntDiscoverNotify += value; } remove { lock (this) evntDiscoverNotify -= value; } }


        /// <summary>
        /// Shared with discovery threads - indicates end address seen
        /// </summary>
        bool bSharedEndAddrSeen;
        /// <summary>
        /// Shared with discovery threads - indicates thread should stop ASAP
        /// </summary>
        bool bSharedStopSeen;
        /// <summary>
        /// Count of overall outstanding addresses yet to process
        /// </summary>
        int cAddrPending;
        /// <summary>
        /// Count of overall processed addresses
        /// </summary>
        int cAddrProcessed;
        /// <summary>
        /// Count of all items currently being processed
        /// </summary>
        int cAddrProcessing;
        Control ctrlNotify = null;

        IPAddress ipStart = ipVoid;
        IPAddress ipEnd = ipVoid;
        int cThreadDelayMS = 0;
        /// <summary>
        /// Keys are all the IP addresses discovered, values are instances of HostInfo.  Discoveries and NetBiosNames only available after Discover() has completed.
        /// </summary>
        Hashtable hshDiscoveries = new Hashtable();
        bool bDiscoveryActive = false;
        MTWorker<DiscoveryPendingItem, DiscoveryDoneItem> mtdgDiscover;
        FlowControl pngFlow = new FlowControl();


        /// <summary>
        /// Both semaphores start at zero so waits block until an explicit release.
        /// </summary>
        Semaphore s4Done = new Semaphore(0, cS4MaxCount);
        static readonly int cS4MaxCount = 1000000;


        Semaphore s4Stop = new Semaphore(0, cS4MaxCount);
        List<string> lstNetbiosNames = null;

        bool bUseARP = true;
        int cThreads = 10;
        static IPAddress ipVoid = PingTarget.IPAddressVoid;

        /// <summary>
        /// Constructor - watches IP address from ipStart to ipEnd - notifies control ctrlNotify
        /// </summary>
        /// <param name="ipStart">address to start discovery</param>
        /// <param name="ipEnd">address to end discovery</param>
        public PingDiscoverer(IPAddress ipStart, IPAddress ipEnd, System.Windows.Forms.Control ctrlNotify)
        {
            this.ipStart = ipStart;
            this.ipEnd = ipEnd;
            this.ctrlNotify = ctrlNotify;
        }
        /// <summary>
        /// Stop threads, perform cleanup
        /// </summary>
        public void Stop()
        {
            // Stop only signals; Discover notices the stop on its next loop pass and ends the run.
            if (bDiscoveryActive && mtdgDiscover != null)
            {
                pngFlow.Stop();
                s4Stop.Release();
            }
        }
        /// <summary>
        /// get/set whether to use ARP to attempt to resolve MAC address of ping targets
        /// </summary>
        public bool UseARP { get { return bUseARP; } set { bUseARP = value; } }
        /// <summary>
        /// Get - discovery loop in progress
        /// </summary>
        public bool DiscoveryActive { get { return bDiscoveryActive; } }
        /// <summary>
        /// get/set how many threads to use - minimum may be one
        /// </summary>
        public int Threads { get { return cThreads; } set { if (value < 1) throw new ArgumentException("invalid thread count in PingDiscoverer"); else cThreads = value; } }
        /// <summary>
        /// total count of addresses between ipStart and ipEnd, inclusive
        /// </summary>
        /// <returns>count of addresses</returns>
        public int TotalProcessing()
        {
            // IPRangeSize gives the distance between the ends, so one is added to include both;
            // for example, .1 to .10 gives 10.
            return (int)PingCollection.IPRangeSize(ipStart, ipEnd) + 1;
        }
        /// <summary>
        /// get/set how many milliseconds each thread should delay after processing (default is zero)
        /// </summary>
        public int ThreadDelayMilliseconds { get { return cThreadDelayMS; } set { cThreadDelayMS = value; } }
        /// <summary>
        /// get/set control on which to marshal notification events (default is null)
        /// </summary>
        public Control ControlNotify { get { return ctrlNotify; } set { ctrlNotify = value; } }
        /// <summary>
        /// Atomically Increment Pending count using lock, return new Pending count
        /// </summary>
        private int IncrementPending()
        {
            lock (this)
            {
                return ++cAddrPending;
            }
        }
        /// <summary>
        /// Atomically Increment Processed count using lock, return new Processed count
        /// </summary>
        private int IncrementProcessed()
        {
            lock (this)
            {
                return ++cAddrProcessed;
            }
        }
        /// <summary>
        /// Atomically adjust processing count by adding passed-in number (may be negative)
        /// </summary>
        private void AdjustProcessing(int cDelta)
        {
            lock (this)
            {
                cAddrProcessing += cDelta;
            }
        }
        /// <summary>
        /// Atomically examines shared end address
        /// </summary>
        bool EndAddressSeen()
        {
            lock (this)
            {
                return bSharedEndAddrSeen;
            }
        }
        /// <summary>
        /// Atomically sets shared end address
        /// </summary>
        void SetEndAddressSeen()
        {
            lock (this)
            {
                bSharedEndAddrSeen = true;
            }
        }
        /// <summary>
        /// Atomically determines whether discover process has been stopped
        /// </summary>
        bool StopSeen()
        {
            lock (this)
            {
                return bSharedStopSeen;
            }
        }
        /// <summary>
        /// Atomically sets shared stop flag
        /// </summary>
        void SetStopSeen()
        {
            lock (this)
            {
                bSharedStopSeen = true;
            }
        }
        /// <summary>
        /// Atomically adds discovered host to Hash
        /// </summary>
        void AddHostInfo(HostInfo hi)
        {
            lock (hshDiscoveries)
            {
                hshDiscoveries[hi.Address] = hi;
            }
        }
        /// <summary>
        /// Atomically find matching host from Hash by IP address
        /// </summary>
        HostInfo FindHostInfo(IPAddress ipAddr)
        {
            HostInfo hiReturn = null;
            lock (hshDiscoveries)
            {
                if (hshDiscoveries.ContainsKey(ipAddr))
                {
                    hiReturn = (HostInfo)hshDiscoveries[ipAddr];
                }
            }
            return hiReturn;
        }
        /// <summary>
        /// return number of pending addresses
        /// </summary>
        public int Pending()
        {
            lock (this)
            {
                return cAddrPending;
            }
        }
        /// <summary>
        /// return number of processed addresses
        /// </summary>
        public int Processed()
        {
            lock (this)
            {
                return cAddrProcessed;
            }
        }
        /// <summary>
        /// return number of addresses currently being processed
        /// </summary>
        public int Processing()
        {
            lock (this)
            {
                return cAddrProcessing;
            }
        }
        /// <summary>
        /// Snapshot of addresses (pending, processed, processing) taken atomically
        /// </summary>
        public void Tallies(out int cPending, out int cProcessed, out int cProcessing)
        {
            // Locks are re-entrant, so the nested getters keep one consistent snapshot. Pending
            // here is the count still queued, pending minus processed; for example, 5 queued with
            // 3 done gives 2.
            lock (this)
            {
                cProcessed = Processed();
                cProcessing = Processing();
                cPending = Pending() - cProcessed;
            }
        }
        /// <summary>
        /// Atomically set and retrieve NetBiosName array
        /// </summary>
        public List<string> NetBiosNames
        {
            get
            {
                List<string> lstCopy;
                // Getter returns a copy so callers can enumerate it while workers replace the
                // list.
                lock (this)
                {
                    lstCopy = new List<string>();
                    if (lstNetbiosNames != null)
                    {
                        foreach (string s in lstNetbiosNames)
                            lstCopy.Add(s);
                    }
                }
                return lstCopy;
            }
            set { lock (this) lstNetbiosNames = value; }
        }
        /// <summary>
        /// Search for HostInfo using MAC address as search criterion
        /// </summary>
        public PingDiscoverer.HostInfo FindMACAddress(string sMAC)
        {
            // Comparison ignores case. The table is read without its lock, so call this only while
            // no discovery is running.
            sMAC = sMAC.ToUpper();
            foreach (PingDiscoverer.HostInfo hi in hshDiscoveries.Values)
            {
                if (hi.MACAddress == null)
                    continue;
                if (hi.MACAddress.ToUpper() == sMAC)
                    return hi;
            }
            return null;
        }
        /// <summary>
        /// returns hash of discovered hosts
        /// </summary>
        public Hashtable Discoveries { get { return hshDiscoveries; } }
        /// <summary>
        /// Main processing entry point, does discovery and fills hashtable of discovered hosts
        /// </summary>
        public void Discover()
        {
            pngFlow.Start();
            mtdgDiscover = new MTWorker<DiscoveryPendingItem, DiscoveryDoneItem>(DiscoverProcess, cThreads, ControlNotify);
            mtdgDiscover.Name = "PingDiscovererDelegator";
            bDiscoveryActive = true;
            mtdgDiscover.Start();
            IPAddress ipLoop = ipStart;
            // A sentinel item with the void address is queued first; DiscoverProcess treats it as
            // the request to fetch network computer names instead of pinging.
            DiscoveryPendingItem dpi = new DiscoveryPendingItem();
            dpi.ipAddr = ipVoid;
            mtdgDiscover.PutPending(dpi);
            // The sentinel counts as pending, so Pending() is one more than the number of
            // addresses; completion compares Processed() against this same total.
            IncrementPending();
            int cComp;

            // Each address in ipStart..ipEnd is queued once, inclusive of both ends; cComp is kept
            // so the loop can stop right after queuing ipEnd without incrementing past it.
            while ((cComp = PingCollection.IPCompare(ipLoop, ipEnd)) <= 0 )
            {
                // Waits until the worker queue holds fewer items than it has threads, so at most
                // one waiting item per thread is buffered while the range is walked.
                while (mtdgDiscover.PendingCount() >= mtdgDiscover.ProcessThreadCount())    // do not overfill - leave room for each thread to get an item to process
                {
                    Thread.Sleep(100);  // throttle while overfilling
                }
                // Zero timeout polls the stop semaphore without blocking. On stop, s4Done is
                // released here because workers may never reach the end address.
                if (s4Stop.WaitOne(0, false))
                {
                    SetStopSeen();
                    s4Done.Release();
                    break;
                }
                DiscoveryPendingItem dpiRepeat = new DiscoveryPendingItem();
                dpiRepeat.ipAddr = ipLoop;
                IncrementPending();
                mtdgDiscover.PutPending(dpiRepeat);
                Trace.WriteLine(String.Format("Discover: start {0}", ipLoop));
                if (cComp == 0)
                    break;  // no wrap-around here
                ipLoop = PingCollection.IPIncrement(ipLoop);
            }
            // Blocks until either the stop path above or the last worker releases s4Done; without
            // a release this never returns.
            s4Done.WaitOne();
            mtdgDiscover.Stop();
            mtdgDiscover = null;
            // Duplicate MAC erasure and NetBIOS merging run only after all workers finish, since
            // they read the whole discovery table without locking.
            EraseDuplicateMACAddresses();
            ProcessNetBiosAddresses();
            bDiscoveryActive = false;
            foreach (IPAddress ip in hshDiscoveries.Keys)
            {
                HostInfo hi = (HostInfo)hshDiscoveries[ip];
                Trace.WriteLine(String.Format("PingDiscoverer: Discovered {0}: '{1}' {2} ms", hi.Address, hi.HostName, hi.MsDelay));
            }
            foreach(string sNetBios in NetBiosNames)
                Trace.WriteLine(String.Format("PingDiscoverer: Discovered NetBios machine: {0}", sNetBios));
            return;
        }
        /// <summary>
        /// Helper to ease calls to ping class.  Return result and IP address of server and round-trip time.
        /// </summary>
        IPStatus TryPing(string sHost, out IPAddress ipAddrReply, out long rTripTime)
        {
            rTripTime = -1;
            ipAddrReply = ipVoid;
            IPStatus ipstatus = IPStatus.DestinationUnreachable;
            try
            {
                using (Ping ping = new Ping())
                {
                    PingOptions potns = new PingOptions(128, true);
                    string sData = "PingView Discovery";
                    byte[] bytBuf = System.Text.Encoding.ASCII.GetBytes(sData);
                    // The timeout is ReceiveTimeOut, 50 ms, so slower hosts are reported as not
                    // answering.
                    PingReply prly = ping.Send(sHost, ReceiveTimeOut, bytBuf);
                    ipstatus = prly.Status;
                    if (ipstatus == IPStatus.Success)
                    {
                        ipAddrReply = prly.Address;
                        rTripTime = prly.RoundtripTime;
                    }
                }
            }
            catch
            {
                ipstatus = IPStatus.DestinationUnreachable;
            }
            return ipstatus;
        }
        /// <summary>
        /// Helper to ease calls to ping class.  Return result and round-trip time.
        /// </summary>
        IPStatus TryPing(IPAddress ipa, out long rTripTime)
        {
            // Starts at 1, not -1 as in the name overload, so a failed ping by address reports a 1
            // ms round trip.
            rTripTime = 1;
            IPStatus ipstatus = IPStatus.DestinationUnreachable;
            try
            {
                using (Ping ping = new Ping())
                {
                    PingOptions potns = new PingOptions(128, true);
                    string sData = "PingView Discovery";
                    byte[] bytBuf = System.Text.Encoding.ASCII.GetBytes(sData);
                    PingReply prly = ping.Send(ipa, ReceiveTimeOut, bytBuf);
                    ipstatus = prly.Status;
                    if (ipstatus == IPStatus.Success)
                    {
                        rTripTime = prly.RoundtripTime;
                    }
                }
            }
            catch
            {
                ipstatus = IPStatus.DestinationUnreachable;
            }
            return ipstatus;
        }
        /// <summary>
        /// Eliminate duplicate NetBios hosts
        /// </summary>
        private void ProcessNetBiosAddresses()
        {
            Hashtable hshKnownNames = new Hashtable();
            foreach (PingDiscoverer.HostInfo hi in Discoveries.Values)
            {
                if(!String.IsNullOrEmpty(hi.HostName))
                    hshKnownNames[hi.HostName.ToUpper()] = hi;
            }
            List<String> lstStandaloneNames = new List<string>();
            foreach (string sNetBiosName in NetBiosNames)
            {
                // A name already matching a DNS host name counts as known, so it is kept out of
                // the returned list unless the IP lookup below says otherwise.
                bool bKnownByName = hshKnownNames.ContainsKey(sNetBiosName.ToUpper());
                bool bStandalone = !bKnownByName;
                // try name to IP
                System.Net.IPAddress ipAddrPing;
                long cmsRoundTrip;
                // Pings by name so the resolved reply address can be matched to a host found by
                // address scanning.
                System.Net.NetworkInformation.IPStatus ipstatus = TryPing(sNetBiosName, out ipAddrPing, out cmsRoundTrip);
                if (ipstatus == IPStatus.Success)
                {
                    PingDiscoverer.HostInfo hiPing = FindHostInfo(ipAddrPing); 
                    if (hiPing != null)
                    {
                        // A name whose ping reply maps to a discovered host is attached to that
                        // host and dropped from the standalone list.
                        bStandalone = false;
                        hiPing.NetBIOSName = sNetBiosName;
                    }
                }
                if (bStandalone)
                    lstStandaloneNames.Add(sNetBiosName);
                // only add discoveries by netbios name that do NOT also appear by their IP addresses
            }
            // Replaces the list with only names not tied to any discovered host.
            NetBiosNames = lstStandaloneNames;
        }
        /// <summary>
        /// ARP cache returns duplicate MAC entries (some of them zeroes).  We want to delete the MAC address of the duplicate entries.
        /// This routine looks for non-null and not empty MAC addresses, compares this unique-ifed MAC address to dictionary entries, and if it finds a match, sets
        /// both MAC addresses (the new one and the former) to null.
        /// </summary>
        private void EraseDuplicateMACAddresses()
        {
            Hashtable hshByMAC=new Hashtable();
            foreach (PingDiscoverer.HostInfo hi in Discoveries.Values)
            {
                // Empty MAC strings are treated like null and never count as duplicates.
                string sMAC = PingCollection.NullIfEmpty(hi.MACAddress);
                if (sMAC != null)
                {
                    // have MAC address
                    if (hshByMAC.ContainsKey(sMAC))
                    {
                        // have seen this MAC address before - so it's a dupe
                        PingDiscoverer.HostInfo hiFirst = (PingDiscoverer.HostInfo)(hshByMAC[sMAC]);
                        // erase both
                        hiFirst.MACAddress = null;
                        hi.MACAddress = null;
                    }
                    else
                    {
                        // have not seen this guy before
                        hshByMAC[sMAC] = hi;
                        // remember
                    }
                }
            }
        }
        /// <summary>
        /// Main worker process delegate for threads - discover designated IP address and notify sender of discovery via event
        /// </summary>
        private PingDiscoverer.DiscoveryDoneItem DiscoverProcess(DiscoveryPendingItem dpi)
        {
            // At most two ping attempts per address; a success or stop breaks out early.
            int cTry = 2;
            AdjustProcessing(+1);
            try
            {
                do
                {
                    // A flow-control interruption is turned into the shared stop flag so every
                    // later item exits without pinging.
                    if (pngFlow.Interrupted())          // pause
                        SetStopSeen();
                    if (StopSeen())
                        break;
                    // The void-address sentinel gathers NetBIOS names once and skips the ping.
                    if (Object.Equals(dpi.ipAddr, ipVoid))
                    {
                        // get list of NetBios names
                        ZenraTra.Net.NetworkBrowser nb = new NetworkBrowser();
                        NetBiosNames = nb.GetNetworkComputers();
                        break;
                    }

                    // make try and if it fails, try again
                    long cmsRoundTrip;
                    System.Net.NetworkInformation.IPStatus ipstatus = TryPing(dpi.ipAddr, out cmsRoundTrip);
                    if (ipstatus == IPStatus.Success)
                    {
                        byte[] abAddr = dpi.ipAddr.GetAddressBytes();
                        // An address ending in 255 that answers is not recorded, even though it
                        // replied.
                        if (abAddr[abAddr.Length - 1] == 255)   // don't attempt to harvest broadcast address
                            break;
                        Trace.WriteLine("Discover: store " + dpi.ipAddr.ToString());
                        HostInfo hi = new HostInfo(dpi.ipAddr);    // success - record this IP address
                        hi.MsDelay = (int)cmsRoundTrip;
                        hi.HostName = GetHostName(dpi.ipAddr);
                        if (bUseARP)
                            GetMACAddress(hi);
                        AddHostInfo(hi);
                        RaiseDiscoverNotifyEvent(hi);
                        break;
                    }
                } while (--cTry > 0);
                // The optional per-item delay also applies after a stop or after the sentinel.
                if (cThreadDelayMS > 0)
                    Thread.Sleep(cThreadDelayMS);
            }
            catch (Exception)
            {
            }
            // Counters are adjusted outside the try so an exception in the body still counts the
            // item as processed and cannot stall completion.
            AdjustProcessing(-1);
            if (Object.Equals(dpi.ipAddr, ipEnd))
                SetEndAddressSeen();
            IncrementProcessed();
            Trace.WriteLine(String.Format("Discover: processed {0}, {1} of {2} ({3} {4})", dpi.ipAddr, Processed(), Pending(), EndAddressSeen() ? "yes" : "no", ipEnd));
            // Completion needs both conditions: the end address may finish before earlier
            // addresses, so Processed() must also catch up with Pending(). Example: range of 4
            // addresses plus the sentinel gives Pending() 5, so release happens at Processed() 5.
            if (EndAddressSeen() && Processed() == Pending())
                s4Done.Release();
            return(null);
        }
        /// <summary>
        /// Attempt to determine MAC address of host.  Clears MAC address if IP address is not in private network.
        /// </summary>
        private void GetMACAddress(HostInfo hi)
        {
            // Hosts outside private address ranges never carry a MAC address.
            if (!PingCollection.IsPrivateIPAddress(hi.Address))
            {
                hi.MACAddress = null;
                return;
            }
            string sError;
            UInt32 uiError;
            string sMAC;
            // On lookup failure the existing MAC value is left unchanged.
            if (PingCollection.GetMACAddressFromARP(hi.Address, out sMAC, out uiError, out sError))
            {
                hi.MACAddress = sMAC;
            }
        }
        /// <summary>
        /// method to get host name via DNS
        /// </summary>
        private string GetHostName(IPAddress ipAddr)
        {
            string sHostName;
            if (PingCollection.GetHostByAddress(ipAddr, out sHostName))
                return sHostName;
            else
                return null;
        }
        /// <summary>
        /// Notification event - DiscoverNotify notifies sender (me) and HostInfo
        /// This method notifies interested objects that a new item has been discovered
        /// </summary>
        void RaiseDiscoverNotifyEvent(HostInfo hi)
        {
            if (evntDiscoverNotify == null)
                return;
            // Each subscriber is invoked separately; with a notify control set, calls are queued
            // onto its UI thread via BeginInvoke and are not awaited.
            Delegate[] dels = evntDiscoverNotify.GetInvocationList();
            DiscoverNotify dgSubscriber;
            foreach (Delegate del in dels)
            {
                dgSubscriber = (DiscoverNotify)del;
                if (ControlNotify != null)
                    ControlNotify.BeginInvoke(dgSubscriber, new object[2] { this, hi });
                else
                    dgSubscriber(this, hi);
            }
        }
    }
}
