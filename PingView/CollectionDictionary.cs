using System;
using System.Net;
using System.Collections.Generic;

namespace PingView
{
	/// <summary>
	/// Class derived from CollectionStore which stores <see cref="StoredCollection"/> in a Dictionary type structure.
	/// Take a look at the source for <see cref="CollectionServer"/> for implementation hints.
	/// </summary>
	public class CollectionDictionary : CollectionStore
	{
		#region instance data

		/// <summary>
		/// Every member locks this dictionary, not the store object, so any outside code that
		/// touches GuidDictionary must take the same lock to stay consistent.
		/// </summary>
		private		Dictionary<Guid, StoredCollection>	dictGuids	= new Dictionary<Guid, StoredCollection>();

		#endregion

		#region construction

		/// <summary>
		/// Initialize with the given timespan.
		/// </summary>
		/// <param name="tsStale">The given tolerance for storing stale objects.</param>
		public CollectionDictionary(TimeSpan tsStale) : base(tsStale)
		{
		}

		/// <summary>
		/// Initialize with default staleness timespan.
		/// </summary>
		public CollectionDictionary()
		{
		}

		#endregion

		#region properties

		/// <summary>
		/// Provide access to the underlying dictionary.
		/// </summary>
		public Dictionary<Guid, StoredCollection> GuidDictionary
		{
			get { return dictGuids; }
		}

		/// <summary>
		/// Override to get or set the staleness tolerance for storing stale objects.
		/// </summary>
		/// <value>Staleness tolerance.</value>
		public override TimeSpan StaleSpan
		{
			get
			{
				TimeSpan tsGot;

				lock (GuidDictionary)
					tsGot	= tsStale;

				return tsGot;
			}
			set
			{
				lock (GuidDictionary)
				{
					tsStale	= value;
					// Shrinking the span takes effect at once: entries older than the new value
					// are dropped while the lock is still held.
					Prune();
				}
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Fetch the stored collection associated with the given guid. If no collection is associated with the given guid,
		/// the result is null
		/// </summary>
		/// <param name="guid">The identifier for the collection.</param>
		/// <returns>The stored collection (unless NULL).</returns>
		public override StoredCollection Fetch(Guid guid)
		{
			StoredCollection psc		= null;

			// remove stale objects
			lock (GuidDictionary)
			{
				// Pruning before the lookup means an entry past the staleness span is never
				// returned, even if no store has happened since it aged out.
				Prune();

				// get the object we're looking for
				if (GuidDictionary.TryGetValue(guid, out psc))
					psc	= psc.Clone();
				else
					psc	= null;
			}

			return psc;
		}

		/// <summary>
		/// Store the collection info.
		/// </summary>
		/// <param name="coll">The collection object to store.</param>
		public override void Store(StoredCollection coll)
		{
			lock (GuidDictionary)
			{
				// Removing first turns a repeat store for the same guid into a replacement instead
				// of the exception Add throws on a duplicate key.
				if (GuidDictionary.ContainsKey(coll.Guid))
					GuidDictionary.Remove(coll.Guid);
				GuidDictionary.Add(coll.Guid, coll);

				// A newly stored collection can itself be pruned here if its DateStamp is already
				// older than the staleness span.
				Prune();
			}
		}

		/// <summary>
		/// Store the given collection information mapped to the given guid.
		/// </summary>
		/// <param name="guid">The guid to associate with the collection.</param>
		/// <param name="ipAddr">The persisted ip address.</param>
		/// <param name="abGzip">The collection.</param>
		public override void Store(Guid guid, IPAddress ipAddr, byte[] abGzip)
		{
			Store(new StoredCollection(guid, ipAddr, abGzip));
		}

		/// <summary>
		/// Clear any collection information mapped to the given guid.
		/// </summary>
		/// <param name="guid">The guid to clear in the collection.</param>
		public override void Clear(Guid guid)
		{
			lock (GuidDictionary)
			{
				if (GuidDictionary.ContainsKey(guid))
					GuidDictionary.Remove(guid);
			}
		}

		/// <summary>
		/// Remove all stale objects, i.e. objects for which DateTime.Now - StoredCollection.DateStamp >= StaleSpan.
		/// </summary>
		public override void Prune()
		{
			TimeSpan	ts;
			lock (GuidDictionary)
			{
				List<Guid>	lstguidRemove	= new List<Guid>();

				// Guids are collected first and removed afterwards, because removing from a
				// Dictionary while enumerating its Values throws.
				foreach (StoredCollection psc in GuidDictionary.Values)
				{
					ts	= DateTime.Now - psc.DateStamp;
					// The comparison is inclusive, so with a zero span every entry whose stamp is
					// not in the future is removed.
					if (ts >= tsStale)
						lstguidRemove.Add(psc.Guid);
				}

				foreach (Guid guid in lstguidRemove)
					GuidDictionary.Remove(guid);
			}
		}

		/// <summary>
		/// Returns a List of all the persisted guids.
		/// </summary>
		/// <returns>List of persisted guids.</returns>
		public override List<Guid> AllGuids()
		{
			// The caller gets a snapshot copy, so it can enumerate without holding the lock while
			// other threads keep changing the dictionary.
			List<Guid>	lstGuids	= new List<Guid>();
			lock (GuidDictionary)
			{
				foreach (Guid guid in GuidDictionary.Keys)
					lstGuids.Add(guid);
			}

			return lstGuids;
		}

		#endregion
	}
}
