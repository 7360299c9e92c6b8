/*
 * Declares the storage operations, keyed by guid, that a concrete collection store implements,
 * plus a staleness span that defaults to twenty minutes and that subclasses can read or replace.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PingView
{
    public abstract class CollectionStore
    {
        public abstract StoredCollection Fetch(Guid guid);
        public abstract void Store(StoredCollection psh);
        public abstract void Store(Guid guid, IPAddress ipAddr, byte[] abGzip);
        public abstract void Clear(Guid guid);
        public abstract void Prune();
        protected TimeSpan tsStale = tsStaleDefault;

        public CollectionStore(TimeSpan tsStale)
        {
            this.tsStale = tsStale;
        }

        public CollectionStore()
        {
        }

        public virtual TimeSpan StaleSpan
        {
            get { return (tsStale); }
            set { tsStale = value; }
        }

        /// <summary>
        /// Stores that don't override this return null rather than a list.
        /// </summary>
        public virtual List<Guid> AllGuids()
        {
            return null;
        }

        protected static TimeSpan tsStaleDefault = new TimeSpan(0, 20, 0);       // twenty minutes
    }
}
