/*
 * Defines the tree that a parsed PV server reply becomes: ProxyElement nodes own a Children list,
 * ProxyCollection is the root with summary status, and ProxyTarget is one monitored branch. The
 * explicit Flattenable implementation lets FlatEnumerator walk the tree, returning children before
 * their parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace PVHTTPProxyLib
{
    public class ProxyElement : Flattenable<ProxyElement>
    {
        /// <summary>
        /// Starts as an empty list; makePVTarget may swap in a remote collection's list through the
        /// setter.
        /// </summary>
        public ProxyElementList Children { get; set; }

        public ProxyElement()
        {
            Children = new ProxyElementList();
        }

        /// <summary>
        /// Returns the same list object, not a copy, and is only reachable through the interface.
        /// </summary>
        List<ProxyElement> Flattenable<ProxyElement>.GetChildren { get { return Children; } }
    }

    /// <summary>
    /// A named list type that can be passed wherever List&lt;ProxyElement&gt; is expected, such as
    /// GetChildren.
    /// </summary>
    public class ProxyElementList : List<ProxyElement>
    {
        public ProxyElementList() : base() { }
    }

    public class ProxyCollection : ProxyElement
    {
        // represents a root collection as returned from the ping server
        public enum EStatus { None, Up, Down, Failed, Restored } 
        public ProxyCollection.EStatus Status { get; set; }
        public DateTime LastMajorTransition { get; set; }
        public DateTime ThisMajorTransition { get; set; }
        public DateTime TimeLastCycle { get; set; }
        public int Cycle { get; set; }
        public Guid CollectionGuid { get; set; }

        public ProxyCollection() : base() 
        {
            Status = ProxyCollection.EStatus.None;
            CollectionGuid = Guid.Empty;
        }
    }

    //--------------------------------------------------------------------

    public class ProxyTarget : ProxyElement
    {
        // represents a ping or other target as returned from the pinging system

        public string Address { get; set; }
        public string AddressDNS { get; set; }
        public int Port { get; set; }
        public string TypeName { get; set; }
        public string Name { get; set; }
        public bool Vital { get; set; }
        public bool Ignore { get; set; }
        public bool Success { get; set; }
        public bool SuccessPrior { get; set; }
        public int Successes { get; set; }
        public int Attempts { get; set; }
        public bool IsRemote { get; set; }
        public DateTime LastSuccessfulPing { get; set; }

        public Guid RemoteGuid { get; set; }
        public ProxyCollection RemoteCollectionInfo { get; set; }

        public ProxyTarget() : base() 
        {
            RemoteGuid = Guid.Empty;
            RemoteCollectionInfo = null;
            IsRemote = false;
        }

        /// <summary>
        /// Placeholder time for a missing date; the parser assigns an equal value when a date is
        /// absent or unparsable.
        /// </summary>
        public static DateTime dtNever = new DateTime(0);
    }
}
