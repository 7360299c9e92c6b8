/*
 * Maps the PingCollections database through LINQ to SQL, with one table of Collection rows keyed
 * by a string Guid and holding an address, an entry time and a nullable binary blob. Every context
 * constructor passes the shared static attribute mapping source unless the caller gives its own.
 * The parameterless constructor reads its connection string from the application settings.
 * Collection raises PropertyChanging before and PropertyChanged after each real change, which lets
 * the context track edits for SubmitChanges.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq.Expressions;

namespace PingView
{
	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="PingCollections")]
	public class PingCollectionDataContext : System.Data.Linq.DataContext
	{
		
		/// <summary>
		/// AttributeMappingSource builds the mapping from the Table and Column attributes on
		/// Collection; one instance serves all contexts.
		/// </summary>
		private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

		public PingCollectionDataContext() : 
				base(global::PingView.Properties.Settings.Default.PingCollectionsConnectionString1, mappingSource)
		{
		}

		public PingCollectionDataContext(string connection) : 
				base(connection, mappingSource)
		{
		}

		public PingCollectionDataContext(System.Data.IDbConnection connection) : 
				base(connection, mappingSource)
		{
		}

		public PingCollectionDataContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}

		public PingCollectionDataContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}

		/// <summary>
		/// Queries written against this table run as SQL only when enumerated.
		/// </summary>
		public System.Data.Linq.Table<Collection> Collections
		{
			get
			{
				return this.GetTable<Collection>();
			}
		}
	}

	[global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.Collections")]
	public class Collection : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// One instance is reused for every changing event, so the event never names the column
		/// about to change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		private string _Guid;

		private string _IPAddress;

		private System.DateTime _EntryDate;

		private System.Data.Linq.Binary _Collection1;
	
		public Collection()
		{
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Guid", DbType="NVarChar(50) NOT NULL", CanBeNull=false, IsPrimaryKey=true)]
		public string Guid
		{
			get
			{
				return this._Guid;
			}
			set
			{
				// Assigning an equal value raises no events, so the row isn't marked changed;
				// string inequality compares content.
				if ((this._Guid != value))
				{
					this.SendPropertyChanging();
					this._Guid = value;
					this.SendPropertyChanged("Guid");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IPAddress", DbType="NVarChar(50) NOT NULL", CanBeNull=false)]
		public string IPAddress
		{
			get
			{
				return this._IPAddress;
			}
			set
			{
				if ((this._IPAddress != value))
				{
					this.SendPropertyChanging();
					this._IPAddress = value;
					this.SendPropertyChanged("IPAddress");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EntryDate", DbType="DateTime NOT NULL")]
		public System.DateTime EntryDate
		{
			get
			{
				return this._EntryDate;
			}
			set
			{
				if ((this._EntryDate != value))
				{
					this.SendPropertyChanging();
					this._EntryDate = value;
					this.SendPropertyChanged("EntryDate");
				}
			}
		}

		/// <summary>
		/// The database column is named Collection, but a member can't share its class's name,
		/// hence Collection1; UpdateCheck.Never leaves the blob out of concurrency checks on
		/// update.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="Collection", Storage="_Collection1", DbType="VarBinary(MAX)", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Collection1
		{
			get
			{
				return this._Collection1;
			}
			set
			{
				if ((this._Collection1 != value))
				{
					this.SendPropertyChanging();
					this._Collection1 = value;
					this.SendPropertyChanged("Collection1");
				}
			}
		}
		
		public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			// With no subscriber the notification is skipped.
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
