using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;

using ZenraTra.Net;
using ZenraTra.Encryption;
using ZenraTra.General;

namespace PingView
{
	/// <summary>
	/// TCP Server derived class to automatically provide and store collections of <see cref="PingInfo"/> to and from clients.
	/// Multiple instances of PingView can then share collections of <see cref="PingInfo"/> in real-time. Since this is not
	/// specific to a given tag in PingView, the different instances will need to have some arbitrary mechanism to connect up
	/// specific tags.
	/// </summary>
	public class CollectionServer : TcpServerBase
	{
		#region instance data

		private	  string		sPassword;
		private	  EEnable		enbl;
		private	  CollectionStore	collStore;
		private	  Guid			guidLocal	= Guid.Empty;

		private	  int			iPort		= -1;
		#endregion

		#region construction

		/// <summary>
		/// Construct with the specified storage, password and port. If the parameter is NULL, then <see cref="CollectionDictionary"/>
		/// is used.
		/// </summary>
		/// <param name="store">The storage for persisted objects.</param>
		/// <param name="sPassword">The password for protected de-serialization.</param>
		/// <param name="iPort">The port on which to listen.</param>
		public CollectionServer(CollectionStore store, string sPassword, int iPort) : base(iPort)
		{
			collStore	= store;
			// A null store falls back to an in-memory dictionary with the default staleness span.
			if (collStore == null)
				collStore	= new CollectionDictionary();

			this.sPassword	= sPassword;
			this.iPort	= iPort;
		}

		/// <summary>
		/// Uses <see cref="CollectionDictionary"/> for storage. Otherwise identical to <see cref="CollectionServer(CollectionStore,string,int)"/>.
		/// </summary>
		/// <param name="sPassword">The password for protected de-serialization.</param>
		/// <param name="iPort">The port on which to listen.</param>
		public CollectionServer(string sPassword, int iPort) : base(iPort)
		{
			collStore	= new CollectionDictionary();

			this.sPassword	= sPassword;
			this.iPort	= iPort;
		}

		#endregion

		#region properties

		/// <summary>
		/// Specifies which commands this server is permitted to process.
		/// </summary>
		public EEnable Enable
		{
			get
			{
				EEnable enGot;

				lock (this)
					enGot	= enbl;

				return enGot;
			}
			set
			{
				lock (this)
					enbl	= value;
			}
		}

		/// <summary>
		/// Returns TRUE if escmd is an enabled command, FALSE otherwise.
		/// </summary>
		/// <param name="escmd">The command to switch on.</param>
		/// <returns>True/False.</returns>
		public bool IsEnabled(EServerCommand escmd)
		{
			bool	bEnbl	= false;
			switch (escmd)
			{
				case EServerCommand.FetchCollection:
					// Each command is tested against its own flag bit; a command with no case
					// here, including None, is always rejected.
					bEnbl	= (Enable & EEnable.FetchCollection) > 0;
					break;

				case EServerCommand.StoreCollection:
					bEnbl	= (Enable & EEnable.StoreCollection) > 0;
					break;

				case EServerCommand.AllGuids:
					bEnbl	= (Enable & EEnable.ReturnAll) > 0;
					break;

				case EServerCommand.ClearCollection:
					bEnbl	= (Enable & EEnable.ClearCollection) > 0;
					break;

				case EServerCommand.Prune:
					bEnbl	= (Enable & EEnable.Prune) > 0;
					break;
			}

			return bEnbl;
		}

		/// <summary>
		/// The port on which to listen.
		/// </summary>
		public int Port
		{
			get { return iPort; }
			set { iPort = value; }
		}

		/// <summary>
		/// The password used to encript/decrypt communications.
		/// </summary>
		public string Password
		{
			get { return sPassword; }
			set { sPassword = value; }
		}

		/// <summary>
		/// Provide the local client guid and local ping info strings.
		/// </summary>
		/// <param name="guid">The local client guid.</param>
		/// <param name="sCollectionString">The PIVFile as a string that doesn't eat up file system resources using temp files.</param>
		public void SetLocalCollection(Guid guid, string sCollectionString)
		{
			guidLocal	= guid;

			Store(new StoredCollection(guid, DateTime.Now, PVHelperDefaults.LocalHostAddress, sCollectionString));
		}

		/// <summary>
		/// Reset the local client guid, wiping out the entries stored locally at the same time.
		/// </summary>
		public void ResetLocalCollection()
		{
			// With no local guid set there is nothing to clear, and Clear is never called with
			// Guid.Empty.
			if (guidLocal == Guid.Empty)
				return;

			Storage.Clear(guidLocal);
			guidLocal	= Guid.Empty;
		}

		public override bool Start()
		{
			// purge old entries before we start running
			Storage.Prune();

			return base.Start();
		}

		public override void Stop()
		{
			// purge old entries
			Storage.Prune();

			base.Stop();
		}

		public CollectionStore Storage
		{
			get { return collStore; }
		}

		public Guid LocalGuid
		{
			get { return guidLocal; }
		}

		#endregion

		#region internal operations on storage

		/// <summary>
		/// Fetch the stored collection for the given guid.
		/// </summary>
		public StoredCollection Fetch(Guid guidRemote)
		{
			return Storage.Fetch(guidRemote);
		}

		/// <summary>
		/// Set the stored collection for the given guid.
		/// </summary>
		/// <param name="coll">The collection object to store.</param>
		public void Store(StoredCollection coll)
		{
			Storage.Store(coll);
		}

		public void Store(Guid guid, IPAddress ipaddr, byte[] abGzip)
		{
			Store(new StoredCollection(guid, ipaddr, abGzip));
		}

		public void Prune()
		{
			Storage.Prune();
		}

		public void Clear(Guid guid)
		{
			Storage.Clear(guid);
		}

		public System.Collections.Generic.List<Guid> AllGuids()
		{
			return Storage.AllGuids();
		}

		#endregion

		#region processing

		protected override void InitiateClient(TcpClient client)
		{
			// Each connection gets its own thread, so storage calls can run concurrently and rely
			// on the store's own locking.
			Thread	thr	= new Thread(new ParameterizedThreadStart(HandleTransaction));
			thr.Start(client);
		}

		public delegate void CommandNotify(object sender, EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult);
		public event CommandNotify CommandNotifyEvent = null;

		/// <summary>
		/// Wrapped in try/catch, process a given transaction.
		/// </summary>
		/// <param name="obj">The TcpClient on which the transaction occurs.</param>
		protected void HandleTransaction(object obj)
		{
			ActiveClient	aclient	= new ActiveClient((TcpClient) obj);

			string		  sResult			= null;
			IPAddress		  ipaClient			= IpVoid;

			EServerCommand	  escmdRet			= EServerCommand.None;
			ECollSrvError eerrRet			= ECollSrvError.None;

			try
			{
				// get the IPAddress of the client
				IPEndPoint	  ipRemote		= aclient.Client.Client.RemoteEndPoint as IPEndPoint;
				if (ipRemote != null)
					ipaClient	= ipRemote.Address;

				// HandleCommand catches its own exceptions; the catch below only sees failures
				// from reading the endpoint, ReadEOF or the notify-free path.
				escmdRet	= HandleCommand(aclient, out eerrRet, out sResult);

				// let the client know that we're done
				aclient.ReadEOF();
			}
			catch (Exception ex)
			{
				eerrRet	= ECollSrvError.UnexpectedError;
				sResult	= ex.Message;
			}
			finally
			{
				aclient.Dispose();
			}

			// notify parties interested that we're done
			RaiseCommandNotifyEvent(escmdRet, ipaClient, eerrRet == ECollSrvError.None, sResult);
		}

		public class ServerException : Exception
		{
			public ECollSrvError Error	{ get; set; }

			public ServerException(ECollSrvError er, string smsg) : base(smsg)
			{
				Error	= er;
			}
		}

		[Flags]
		public enum EEnable
		{
			None		= 0x0000,
			FetchCollection	= 0x0001,
			StoreCollection	= 0x0002,
			ClearCollection	= 0x0004,
			Prune		= 0x0008,
			ReturnAll	= 0x0010,
			EnableAll	= FetchCollection | StoreCollection | ClearCollection | Prune | ReturnAll,
		}

		private void WriteCommandResult(ActiveClient aclient, ECollSrvError eerr)
		{
			aclient.WriteInt((int) eerr);
		}

		public enum ECollSrvError
		{
			None	= 0,
			InvalidProtocolVersion	= 1,
			InvalidPassword		= 2,
			UnacceptableCommand	= 3,
			InvalidCommand		= 4,
			LocalCollectionUnavailable = 5,
			GuidWrongLength		= 6,
			UnexpectedError		= 7,
		}

		/// <summary>
		/// Pattern command processor.
		/// </summary>
		protected virtual EServerCommand HandleCommand(ActiveClient aclient, out ECollSrvError eerr, out string sMsg)
		{
			eerr		= ECollSrvError.None;
			sMsg		= null;
			EServerCommand	escmd	= EServerCommand.None;
			// The bookmark stays ImpossibleBookmark until a handler has reset the buffer and begun
			// its reply, which tells the failure path below what to discard.
			long		lPassBookmark = BinaryBuffer.ImpossibleBookmark;

			try
			{
				// verify client and server agree as to the protocol
				if (!aclient.ReadVerifyCompatibleVersion())
					throw new ServerException(ECollSrvError.InvalidProtocolVersion, "invalid protocol version");

				// get the command type
				escmd	= aclient.ReadServerCommand();

				// verify client password
				String	sPasswordHash	= aclient.ReadString();
				// The password is checked before the enable test, so a client without the password
				// cannot learn which commands are switched off.
				if (!ValidPasswordHash(sPassword, sPasswordHash))
					throw new ServerException(ECollSrvError.InvalidPassword, "invalid password read from PingView Server");

				// is this an attempt to process a disabled command?
				if (!IsEnabled(escmd))
					throw new ServerException(ECollSrvError.UnacceptableCommand, "given command is not acceptable");


				// process commands
				Guid	guidClient	= Guid.Empty;
				switch (escmd)
				{
					case EServerCommand.FetchCollection:
						lPassBookmark	= HandleFetchCollection(aclient, out guidClient);
						break;

					case EServerCommand.StoreCollection:
						lPassBookmark	= HandleStoreCollection(aclient, out guidClient);
						break;

					case EServerCommand.ClearCollection:
						lPassBookmark	= HandleClearCollection(aclient, out guidClient);
						break;

					case EServerCommand.Prune:
						lPassBookmark	= HandlePrune(aclient);
						break;

					case EServerCommand.AllGuids:
						lPassBookmark	= HandleAllGuids(aclient);
						break;

					default:
						throw new ServerException(ECollSrvError.InvalidCommand, "invalid protocol command given");
				}

				// log the guid
				if (guidClient != Guid.Empty)
					sMsg	= string.Format("{0}", guidClient);
			}
			catch (ServerException ex)
			{
				eerr	= ex.Error;
				sMsg	= ex.Message;
			}
			catch (Exception ex)
			{
				eerr	= ECollSrvError.UnexpectedError;
				sMsg	= ex.Message;
			}

			// make sure we don't pass partial results back to the client in the case of failure
			if (eerr != ECollSrvError.None)
			{
				// write eerr, encrypted, into the passback
				if (lPassBookmark != BinaryBuffer.ImpossibleBookmark)
				{
					// Rewinding drops any partial reply written after the bookmark, and clearing
					// the bookmark makes the error code get written in its place below.
					aclient.Buffer.RewindToBookmark(lPassBookmark);
					lPassBookmark	= BinaryBuffer.ImpossibleBookmark;
				}
				else
					aclient.Reset();
			}

			// write result back to client, unless we have something more important to pass back
			if (lPassBookmark == BinaryBuffer.ImpossibleBookmark)
				WriteCommandResult(aclient, eerr);

			// flush the results downstream
			aclient.Flush();

			return escmd;
		}

		protected Guid readGuid(ActiveClient aclient)
		{
			// Only the byte count of a fresh guid is used, always 16, to check that the decrypted
			// identifier can be passed to the Guid constructor.
			byte[]	abNewGuid	= Guid.NewGuid().ToByteArray();
			byte[]	abRead		= aclient.ReadEncryptedLengthAndData(sPassword);
			if (abNewGuid.Length != abRead.Length)
				throw new ServerException(ECollSrvError.GuidWrongLength, "Collection Server: GUID length wrong");

			return new Guid(abRead);
		}

		protected long HandleFetchCollection(ActiveClient aclient, out Guid guidClient)
		{
			guidClient	= readGuid(aclient);
			// An empty guid from the client means the local collection set through
			// SetLocalCollection.
			if (guidClient == Guid.Empty)
				guidClient	= LocalGuid;

			// get the stored collection
			StoredCollection	psh		= Fetch(guidClient);
			string			sCollection	= psh == null ? null : psh.Collection;

			// An empty stored string is reported the same as a missing entry.
			if (String.IsNullOrEmpty(sCollection))
				throw new ServerException(ECollSrvError.LocalCollectionUnavailable, "fetch collection: specified collection unavailable");

			// reset the buffer
			aclient.Reset();

			// mark the current position as the encrypted buffer -
			// we will have to write whatever value we're passing back
			// into this buffer
			long	lPassbackBookmark	= aclient.Buffer.MakeBookmark(true);

			// now write starting with the result
			WriteCommandResult(aclient, ECollSrvError.None);

			// Field order here is the reply format the client reads: result code, date stamp,
			// address, then the compressed, encrypted collection.
			aclient.WriteDateTime(psh.DateStamp);
			aclient.WriteIPAddress(psh.Address);
			aclient.WriteCompressedEncryptedString(sCollection, sPassword);

			return lPassbackBookmark;
		}
		
		protected long HandleStoreCollection(ActiveClient aclient, out Guid guidClient)
		{
			// get the client IPAddress
			IPAddress	ipaClient	= IpVoid;
			IPEndPoint	ipRemote	= aclient.Client.Client.RemoteEndPoint as IPEndPoint;
			if (ipRemote != null)
				ipaClient	= ipRemote.Address;


			// get the guid
			guidClient			= readGuid(aclient);

			// ignore the datetime
			aclient.ReadDateTime();

			// get the address
			IPAddress	ipaPersist	= aclient.ReadIPAddress();
			// A void persisted address is replaced with the connection's remote address, so each
			// entry records where the data came from.
			if (object.Equals(ipaPersist, IpVoid))
				ipaPersist		= ipaClient;

			// get the collection
			string		sCollection	= aclient.ReadCompressedEncryptedString(sPassword);
			byte[]		abGzipped	= ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZTempStream.CompressFromString(sCollection);

			Storage.Store(guidClient, ipaPersist, abGzipped);

			// reset this buffer
			aclient.Reset();

			// mark the current position which will start the data we'll pass back
			long	lPassbackBookmark	= aclient.Buffer.MakeBookmark(true);

			// tell the world we're done
			WriteCommandResult(aclient, ECollSrvError.None);

			return lPassbackBookmark;
		}

		protected long HandleClearCollection(ActiveClient aclient, out Guid guidClient)
		{
			guidClient	= readGuid(aclient);

			Clear(guidClient);

			// reset this buffer
			aclient.Reset();

			// mark the current position which will start the data we'll pass back
			long	lPassbackBookmark	= aclient.Buffer.MakeBookmark(true);

			// tell the world we're done
			WriteCommandResult(aclient, ECollSrvError.None);

			return lPassbackBookmark;
		}

		protected long HandlePrune(ActiveClient aclient)
		{
			Prune();

			// reset this buffer
			aclient.Reset();

			// mark the current position which will start the data we'll pass back
			long	lPassbackBookmark	= aclient.Buffer.MakeBookmark(true);

			// tell the world we're done
			WriteCommandResult(aclient, ECollSrvError.None);

			return lPassbackBookmark;
		}

		protected long HandleAllGuids(ActiveClient aclient)
		{
			System.Collections.Generic.List<Guid>	lstGuids	= AllGuids();
			StringBuilder	sb				= new StringBuilder();
			foreach (Guid guid in lstGuids)
			{
				if (sb.Length > 0)
					sb.Append(',');
				sb.Append(guid.ToString());
			}

			string	sGuids	= sb.ToString();

			// reset this buffer
			aclient.Reset();

			// mark the current position which will start the data we'll pass back
			long	lPassbackBookmark	= aclient.Buffer.MakeBookmark(true);

			// tell the world we're done
			WriteCommandResult(aclient, ECollSrvError.None);

			// Guids are joined with commas, so an empty store sends an empty string rather than no
			// field.
			aclient.WriteCompressedEncryptedString(sGuids, sPassword);

			return lPassbackBookmark;
		}

		#endregion

		private void RaiseCommandNotifyEvent(EServerCommand escmd, IPAddress ipaClient, bool bResult, string sResult)
		{
			if (CommandNotifyEvent == null)
				return;

			// Handlers are called one by one from a copied invocation list, so subscribing or
			// unsubscribing during the loop does not affect this call.
			foreach (Delegate del in CommandNotifyEvent.GetInvocationList())
			{
				CommandNotify	delHandler	= (CommandNotify) del;
				delHandler(this, escmd, ipaClient, bResult, sResult);
			}
		}
	}
}
