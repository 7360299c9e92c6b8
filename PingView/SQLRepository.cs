using System;
using System.Linq;
using System.Data.Linq;
using System.Collections.Generic;
using System.Net;
using System.Transactions;
using System.Diagnostics;
using System.Data;
using MySqlConnector;

namespace PingView
{
	/// <summary>
	/// Saves and restores SQL ping collections
	/// </summary>
	public class SQLRepository : CollectionStore, IDisposable
	{
		protected string sConnectionString;

		/// <summary>
		/// Constructor
		/// </summary>
		public SQLRepository()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="tsStale">How long until a CollectionHistory is stale</param>
		/// <param name="sConnection">Connection string</param>
		public SQLRepository(TimeSpan tsStale, string sConnection)
			: base(tsStale)
		{
			sConnectionString = sConnection;
		}

		/// <summary>
		/// Constructor, with default TimeSpan
		/// </summary>
		/// <param name="sConnection">Connection string</param>
		public SQLRepository(string sConnection)
		{
			sConnectionString = sConnection;
		}

		#region Utilities

		/// <summary>
		/// Create the new PingCollectionDataContext
		/// </summary>
		/// <returns>New PingCollectionDataContext</returns>
		public PingCollectionDataContext GetContext()
		{
			// A null string uses the settings default, but an empty string is passed through as
			// given.
			// The string is handed to a MariaDB/MySQL connection (a string alone would open a
			// SqlConnection); LINQ to SQL writes SQL Server's dialect, so each opening switches the
			// session to MariaDB's MSSQL mode.
			if (sConnectionString != null)
			{
				MySqlConnection conn = new MySqlConnection(sConnectionString);
				conn.StateChange += (o, e) =>
				{
					if (e.CurrentState == ConnectionState.Open)
						new MySqlCommand("SET SESSION sql_mode='MSSQL'", conn).ExecuteNonQuery();
				};
				return new PingCollectionDataContext(conn);
			}
			else
			{
				return new PingCollectionDataContext();
			}
		}
		#endregion

		#region CollectionStore implementation

		/// <summary>
		/// Fetch a CollectionHistory from the datastore
		/// </summary>
		/// <param name="guid">Guid of collection to fetch</param>
		/// <returns>CollectionHistory, or null if not found</returns>
		public override StoredCollection Fetch(Guid guid)
		{
			Collection coll;

			try
			{
				using (PingCollectionDataContext dc = GetContext())
				{
					string sGuid = guid.ToString();
					// No matching row gives null; any other failure is passed to the caller.
					coll = (from x in dc.Collections where x.Guid == sGuid select x).SingleOrDefault();

					if (coll != null)
					{
						return Convert(coll);
					}
				}
			}

			catch
			{
				throw;
			}
			// Reached when no row matches.
			return null;
		}


		/// <summary>
		/// Store a CollectionHistory
		/// </summary>
		/// <param name="psh">CollectionHistory to store</param>
		public override void Store(StoredCollection psh)
		{
			try
			{
				using (PingCollectionDataContext dc = GetContext())
				{
					// The scope is opened after the context, so the count, the insert or update,
					// and the submit all run in one transaction.
					using (TransactionScope ts = new TransactionScope())
					{
						string sGuid = psh.Guid.ToString();
						var currQuery = from coll in dc.Collections where coll.Guid == sGuid select coll;
						// Zero rows means the Guid is new and is inserted; otherwise the one
						// match (the Guid is the key) is updated in place.
						if (currQuery.Count() == 0)
						{
							dc.Collections.InsertOnSubmit(Convert(psh));
						}
						else
						{
							Collection updColl = currQuery.Single();
							updColl.IPAddress = psh.AddressString;
							updColl.EntryDate = psh.DateStamp;
							updColl.Collection1 = psh.ZippedCollection;
						}
						dc.SubmitChanges();
						// Without Complete the scope rolls back on dispose, even though
						// SubmitChanges succeeded.
						ts.Complete();
					}
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Store a CollectionHistory
		/// </summary>
		/// <param name="guid">Guid of the collection</param>
		/// <param name="ipAddr">Address the collection belongs to</param>
		/// <param name="abGzip">Zipped collection data</param>
		public override void Store(Guid guid, IPAddress ipAddr, byte[] abGzip)
		{
			Store(new StoredCollection(guid, ipAddr, abGzip));
		}


		/// <summary>
		/// Clear a Collection
		/// </summary>
		/// <param name="guid">Guid of collection to clear</param>
		public override void Clear(Guid guid)
		{
			try
			{
				using (PingCollectionDataContext dc = GetContext())
				{
					using (TransactionScope ts = new TransactionScope())
					{
						string sGuid = guid.ToString();
						// When the Guid is absent, Single throws and the catch skips the delete,
						// so clearing a missing record does nothing.
						Collection coll = (from x in dc.Collections where x.Guid == sGuid select x).Single();
						if (coll != null)
						{
							dc.Collections.DeleteOnSubmit(coll);
							dc.SubmitChanges();
						}
						ts.Complete();
					}
				}

			}

			catch
			{
			}
		}

		/// <summary>
		/// Remove stale collection histories
		/// </summary>
		public override void Prune()
		{
			// Local time is used, so EntryDate values must also be local for the cutoff to be
			// right.
			DateTime dtStale = DateTime.Now - StaleSpan;
			try
			{
				using (PingCollectionDataContext dc = GetContext())
				{
					var stale = from coll in dc.Collections where coll.EntryDate < dtStale select coll;
					// This loop runs the query once for tracing, and DeleteAllOnSubmit enumerates
					// it again, so a row added in between can be deleted without being traced.
					foreach (Collection x in stale)
					{
						Trace.WriteLine(string.Format("SQLRepository.Prune: Guid: {0}, Stamp: {1}", x.Guid, x.EntryDate));
					}
					dc.Collections.DeleteAllOnSubmit(stale);
					dc.SubmitChanges();
				}
			}

			catch
			{
			}
		}

		/// <summary>
		/// Get all the guids in the collection
		/// </summary>
		/// <returns>List of all stored guids</returns>
		public override List<Guid> AllGuids()
		{
			List<Guid> lGuids = new List<Guid>();

			try
			{
				using (PingCollectionDataContext dc = GetContext())
				{
					// Whole rows, including the blob column, are loaded even though only the Guid
					// is used.
					var allColls = from coll in dc.Collections select coll;

					foreach (var x in allColls)
					{
						// A malformed Guid string throws and ends the loop; the Guids already
						// added are still returned.
						lGuids.Add(new Guid(x.Guid));
					}
				}
			}

			catch
			{
			}
			return lGuids;
		}
		#endregion

		#region Conversion utilities

		/// <summary>
		/// Convert from StoredCollection to Collection
		/// </summary>
		/// <param name="scoll">StoredCollection to convert from</param>
		/// <returns>Collection</returns>
		protected Collection Convert(StoredCollection scoll)
		{
			return new Collection
			{
				IPAddress = scoll.Address.ToString(),
				Guid = scoll.Guid.ToString(),
				EntryDate = scoll.DateStamp,
				Collection1 = scoll.ZippedCollection
			};
		}

		/// <summary>
		/// Convert from Collection to StoredCollection
		/// </summary>
		/// <param name="coll">Collection to convert from</param>
		/// <returns>StoredCollection</returns>
		protected StoredCollection Convert(Collection coll)
		{
			Guid guid = new Guid(coll.Guid);
			IPAddress ipaddr;
			// Parse failure throws, and Fetch passes it to its caller.
			if (!IPAddress.TryParse(coll.IPAddress, out ipaddr))
				throw new ApplicationException("SQLRepository: invalid IP addresss while converting");

			// A null blob column makes ToArray throw, which Fetch also passes on.
			return new StoredCollection(guid, coll.EntryDate, ipaddr, coll.Collection1.ToArray());
		}

		#endregion

		#region IDisposable Members

		void IDisposable.Dispose()
		{
		}

		#endregion
	}
}
