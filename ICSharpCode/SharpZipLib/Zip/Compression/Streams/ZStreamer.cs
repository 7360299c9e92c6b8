using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace ICSharpCode.SharpZipLib.Zip.Compression.Streams
{
    /// <summary>
    /// XML serialization of a document into gzip-compressed bytes or files.
    /// </summary>
    public static class ZStreamer<T>
    {
        public static byte[] SaveBinaryCompresssed(T t, Encoding enc)
        {
            using (StringWriter sw = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(sw, t);
                return ZTempStream.Compress(enc.GetBytes(sw.ToString()));
            }
        }

        /// <summary>
        /// Reads what SaveBinaryCompresssed wrote with Unicode encoding.
        /// </summary>
        public static T LoadBinaryCompressed(byte[] abGzip)
        {
            string sXml = ZTempStream.DecompressToString(abGzip, Encoding.Unicode);
            using (StringReader sr = new StringReader(sXml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        /// <summary>
        /// With bOverwrite an existing file is replaced; without it an existing file is an
        /// error.
        /// </summary>
        public static void Save(T t, string sPath, bool bOverwrite)
        {
            if (!bOverwrite && File.Exists(sPath))
                throw new IOException(string.Format("ZStreamer: file exists: '{0}'", sPath));
            File.WriteAllBytes(sPath, SaveBinaryCompresssed(t, Encoding.Unicode));
        }

        /// <summary>
        /// With bMustExist a missing file is an error; without it the default value is returned.
        /// </summary>
        public static T Load(string sPath, bool bMustExist)
        {
            if (!File.Exists(sPath) && !bMustExist)
                return default(T);
            return LoadBinaryCompressed(File.ReadAllBytes(sPath));
        }
    }
}
