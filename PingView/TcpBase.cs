/*
 * Provides the shared parts of the PingView TCP protocol: password hashing with a marker for no
 * password, the compatible-version number both ends exchange, default socket timeouts, the command
 * codes and ActiveClient. ActiveClient owns one TcpClient and a BinaryBuffer bound to its stream,
 * and every typed read or write it offers goes through that buffer. An exchange starts with the
 * version int and a command byte and ends with a fixed end marker.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ZenraTra.Net;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ZenraTra.Encryption;
using System.Reflection;

namespace PingView
{
    public class TcpBase
    {
        /// <summary>
        /// Instance timeouts start from the static defaults at construction; ActiveClient applies
        /// the static defaults, not these.
        /// </summary>
        protected int cmsReceiveTimeout = cmsReceiveTimeoutDefault;
        protected int cmsTransmitTimeout = cmsTransmitTimeoutDefault;

        public static int cmsReceiveTimeoutDefault = 10000;
        public static int cmsTransmitTimeoutDefault = 10000;

        public static string VoidPasswordHash { get { return ("<none>"); } }
        public static string PasswordHash(string sPassword)
        {
            if (string.IsNullOrEmpty(sPassword))
                return (VoidPasswordHash);
            return (MD5Hash.Get(sPassword));
        }

        /// <summary>
        /// Mirrors PasswordHash: with no password the hash must equal the marker exactly, by a
        /// case-sensitive compare; otherwise the MD5Hash helper checks it.
        /// </summary>
        public static bool ValidPasswordHash(string sPassword, string sHash)
        {
            if (string.IsNullOrEmpty(sPassword))
                return (0 == string.Compare(sHash, VoidPasswordHash));
            else
                return (MD5Hash.Verify(sPassword, sHash));
        }

        /// <summary>
        /// End-of-exchange marker; ActiveClient keeps its own array with the same bytes, and that
        /// copy is the one written and checked.
        /// </summary>
        public static readonly byte[] abEOFDefault = new byte[] { 0xf, 0xf, 0xf, 0xf };
        protected static readonly IPAddress ipVoid = IPAddress.Parse("0.0.0.0");

        public static IPAddress IpVoid
        {
            get { return (ipVoid); }
        }

        // used to tell the client and the server to not use incompatible versions.  The assumption is that
        // servers and clients have the same executable, so this value will typically be the PVHelpers.dll assembly version
        public static int GetCompatibleAssemblyVersion()
        {
            AssemblyName an = Assembly.GetAssembly(typeof(TcpBase)).GetName();

            // Packs major and minor into one int; for example version 2.3 gives 2 * 256 + 3 = 515,
            // and since build and revision are ignored, versions differing only there match.
            return (an.Version.Major * 256 + an.Version.Minor);
        }

        /// <summary>
        /// Changing a static default affects only ActiveClient instances created afterwards, since
        /// the constructor copies it into the TcpClient.
        /// </summary>
        public static int ReceiveTimeoutDefault
        {
            get { return (cmsReceiveTimeoutDefault); }
            set { cmsReceiveTimeoutDefault = value; }
        }

        public static int TransmitTimeoutDefault
        {
            get { return (cmsTransmitTimeoutDefault); }
            set { cmsTransmitTimeoutDefault = value; }
        }

        public int ReceiveTimeout
        {
            get { return (cmsReceiveTimeout); }
            set { cmsReceiveTimeout = value; }
        }

        public int TransmitTimeout
        {
            get { return (cmsTransmitTimeout); }
            set { cmsTransmitTimeout = value; }
        }

        /// <summary>
        /// Sent as a single byte; a 0 byte is rejected on read, so None never travels as a real
        /// command.
        /// </summary>
        public enum EServerCommand
        {
            None = 0,
            StoreCollection = 1,
            FetchCollection = 2,
            ClearCollection = 3,
            Prune = 4,
            AllGuids = 5
        }

        /// <summary>
        /// Wraps a TcpClient with typed reads and writes; callers write a request, flush, then read
        /// the reply, and Dispose closes the socket.
        /// </summary>
        public class ActiveClient : IDisposable
        {
            protected TcpClient client;
            protected BinaryBuffer bb;

            public static readonly byte[] abEOFDefault = new byte[] { 0xf, 0xf, 0xf, 0xf };
            /// <summary>
            /// Applies the static timeouts to the socket; a connected client gets a buffer on its
            /// stream right away, and an unconnected one gets a buffer without a stream until
            /// Connect.
            /// </summary>
            public ActiveClient(TcpClient client, bool bUseTypes)
            {
                if (client == null)
                    throw new NullReferenceException("TcpBase.ActiveClient: client cannot be null in constructor");

                client.ReceiveTimeout = ReceiveTimeoutDefault;
                client.SendTimeout = TransmitTimeoutDefault;

                this.client = client;
                if (client.Connected)
                    bb = new BinaryBuffer(Stream, bUseTypes);
                else
                    bb = new BinaryBuffer(bUseTypes);
            }

            public ActiveClient(TcpClient client)
                : this(client, false)
            {
            }

            public ActiveClient(bool bUseTypes)
                : this(new TcpClient(), bUseTypes)
            {
            }

            public ActiveClient()
                : this(false)
            {
            }

            public BinaryBuffer Buffer { get { return (bb); } }

            /// <summary>
            /// After connecting, the buffer is rebuilt on the network stream with the same
            /// data-type setting, replacing the earlier buffer and anything stored in it.
            /// </summary>
            public void Connect(string sAddress, int iRemotePort)
            {
                Client.Connect(sAddress, iRemotePort);
                bb = new BinaryBuffer(Stream, bb.UseDataTypes);
            }

            public TcpClient Client
            {
                get
                {
                    if (client == null)
                        throw new ApplicationException("Tcpbase.ActiveClient: null client");

                    return (client);
                }

                // Assigning a different client closes and disposes the current one first;
                // assigning the same instance does nothing.
                set
                {
                    if (client == value)
                        return;

                    Close();

                    client = value;
                }
            }

            /// <summary>
            /// Nulls the field after disposal, so later use of Client or Stream throws the
            /// ApplicationException above.
            /// </summary>
            public void Close()
            {
                if (client != null)
                {
                    client.Close();
                    client.Dispose();
                    client = null;
                }
            }

            /// <summary>
            /// Fetched from the TcpClient on each access, so it throws once Close has run.
            /// </summary>
            public NetworkStream Stream
            {
                get { return (Client.GetStream()); }
            }

            public void Reset()
            {
                Buffer.Reset();
            }

            public void Write()
            {
                Buffer.Write();
            }

            public void Flush()
            {
                Buffer.Flush();
            }

            public void WriteLengthAndData(byte[] abData)
            {
                Buffer.StoreLengthAndData(abData);
            }

            public void WriteInt(int i)
            {
                Buffer.StoreInt(i);
            }

            public int ReadInt()
            {
                return (Buffer.FetchInt());
            }

            public byte[] ReadLengthAndData()
            {
                return (Buffer.FetchLengthAndData());
            }

            public byte[] ReadEncryptedLengthAndData(string sPassword)
            {
                return (Buffer.FetchEncryptedLengthAndData(sPassword));
            }

            public void WriteEncryptedLengthAndData(byte[] abData, string sPassword)
            {
                Buffer.StoreEncryptedLengthAndData(abData, sPassword);
            }

            public void WriteString(string s)
            {
                Buffer.StoreString(s);
            }

            public void WriteEncryptedString(string s, string sPassword)
            {
                Buffer.StoreEncryptedString(s, sPassword);
            }

            public string ReadEncryptedString(string sPassword)
            {
                return (Buffer.FetchEncryptedString(sPassword));
            }

            public void WriteCompressedEncryptedString(string s, string sPassword)
            {
                Buffer.StoreCompressedEncryptedString(s, sPassword);
            }

            public string ReadCompressedEncryptedString(string sPassword)
            {
                return (Buffer.FetchCompressedEncryptedString(sPassword));
            }

            public void WriteShortString(string s)
            {
                Buffer.StoreShortString(s);
            }

            public string ReadString()
            {
                return (Buffer.FetchString());
            }

            public string ReadShortString()
            {
                return (Buffer.FetchShortString());
            }

            /// <summary>
            /// Compares the next short string with the plain password itself, not a hash; a null or
            /// empty expected password throws.
            /// </summary>
            public bool ReadPassword(string sPassword)
            {
                if (string.IsNullOrEmpty(sPassword))
                    throw (new ApplicationException("invalid arg in ActiveClient.ReadPassword"));
                return (Buffer.FetchShortString() == sPassword);
            }

            public void WritePassword(string sPassword)
            {
                if (string.IsNullOrEmpty(sPassword))
                    throw (new ApplicationException("invalid arg in ActiveClient.WritePassword"));
                Buffer.StoreShortString(sPassword);
            }

            public void WriteCompressedString(string s)
            {
                Buffer.StoreCompressedString(s);
            }

            public string ReadCompressedString()
            {
                return (Buffer.FetchCompressedString());
            }

            public DateTime ReadDateTime()
            {
                return (Buffer.FetchDateTime());
            }

            public void WriteDateTime(DateTime dt)
            {
                Buffer.StoreDateTime(dt);
            }

            public IPAddress ReadIPAddress()
            {
                return (Buffer.FetchIPAddress());
            }

            public void WriteIPAddress(IPAddress ip)
            {
                Buffer.StoreIPAddress(ip);
            }

            public void WriteEOF()
            {
                Buffer.Store(abEOFDefault);
            }

            /// <summary>
            /// Reads as many bytes as the marker holds and returns whether they equal it.
            /// </summary>
            public bool ReadEOF()
            {
                return (BinaryBuffer.ArraysEqual(abEOFDefault, Buffer.Fetch(abEOFDefault.Length)));
            }

            public void WriteCompatibleVersion()
            {
                Buffer.StoreInt(TcpBase.GetCompatibleAssemblyVersion());
            }

            /// <summary>
            /// Reads the peer's version int and compares it with the local one; the caller decides
            /// what to do on a mismatch.
            /// </summary>
            public bool ReadVerifyCompatibleVersion()
            {
                int iLocalVersion = TcpBase.GetCompatibleAssemblyVersion();
                int iRemoteVersion = Buffer.FetchInt();

                return (iLocalVersion == iRemoteVersion);
            }

            public EServerCommand ReadServerCommand()
            {
                // A 0 byte (None) throws here; other values are cast to the enum as they are.
                int iByte = Buffer.FetchByte();
                if (iByte <= 0)
                    throw new ApplicationException("TcpBase.ActiveClient: invalid command response");

                return ((EServerCommand)iByte);
            }

            public void WriteServerCommand(EServerCommand ecmd)
            {
                Buffer.StoreByte((byte)ecmd);
            }

            #region IDisposable Members

            /// <summary>
            /// Forwards to the explicit IDisposable implementation, so both calls share one path.
            /// </summary>
            public void Dispose()
            {
                ((IDisposable)this).Dispose();
            }

            /// <summary>
            /// Closes the socket if it is still open and drops the buffer; a second call finds both
            /// fields null and does nothing.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (client != null)
                    Close();

                if (bb != null)
                    bb = null;
            }

            #endregion
        }
    }
}
