/*
 * Holds one collection's guid, push address, time stamp and XML, keeping the XML only as
 * compressed bytes and expanding it on demand through Collection. For XML serialization the
 * address travels as AddressString and the XML as ZippedCollection, because the IPAddress and
 * string forms are marked XmlIgnore.
 */
using System;
using System.Text;
using System.Net;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ZenraTra.General;

namespace PingView
{
    [Serializable]
    public class StoredCollection
    {
        private Guid guidColl = Guid.Empty;
        private IPAddress ipPush = TcpBase.IpVoid;
        /// <summary>
        /// A collection built without an explicit stamp gets the time of construction.
        /// </summary>
        private DateTime dtStamp = DateTime.Now;
        // the point of this object is to provide an uncompressed version of the XML string
        private byte[] abGzipColl;

        public static DateTime DateVoid { get { return (GeneralDefaults.DateVoid); } }

        public StoredCollection()
        {
        }

        public StoredCollection(Guid guid, IPAddress ipAddr, byte[] abGzip)
        {
            guidColl = guid;
            ipPush = ipAddr;
            abGzipColl = abGzip;
        }

        public StoredCollection(Guid guid, DateTime dtStamp, IPAddress ipAddr, byte[] abGzip)
        {
            this.dtStamp = dtStamp;
            guidColl = guid;
            ipPush = ipAddr;
            abGzipColl = abGzip;
        }

        /// <summary>
        /// Compresses the given string on construction; a fetched collection arrives in this form.
        /// </summary>
        public StoredCollection(Guid guid, DateTime dtStamp, IPAddress ipAddr, string sCollection)
        {
            this.dtStamp = dtStamp;
            guidColl = guid;
            ipPush = ipAddr;
            abGzipColl = ZTempStream.CompressFromString(sCollection);
        }

        public Guid Guid
        {
            get { return (guidColl); }
            set { guidColl = value; }
        }

        public string AddressString
        {
            get { return (ipPush.ToString()); }
            // Accepts only strings that IPAddress.TryParse understands; anything else, null
            // included, throws and leaves the address unchanged.
            set
            {
                IPAddress ipa;
                if (IPAddress.TryParse(value, out ipa))
                    ipPush = ipa;
                else
                    throw new ApplicationException("StoredCollection: invalid IP address string");
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public IPAddress Address
        {
            get { return (ipPush); }
            set { ipPush = value; }
        }

        public DateTime DateStamp
        {
            get { return (dtStamp); }
            set { dtStamp = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Collection
        {
            // Decompresses as Unicode text on every read, so each read costs a decompression; null
            // bytes give null.
            get 
            {
                if (abGzipColl == null)
                    return (null);
                return (ZTempStream.DecompressToString(abGzipColl, Encoding.Unicode)); 
            }

            set
            {
                if (value == null)
                {
                    abGzipColl = null;
                    return;
                }
                abGzipColl = ZTempStream.CompressFromString(value);
            }
        }

        public byte[] ZippedCollection
        {
            get { return (abGzipColl); }
            set { abGzipColl = value; }
        }

        public StoredCollection Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the compressed byte array and the
            // IPAddress with the original.
            return ((StoredCollection)this.MemberwiseClone());
        }
    }
}
