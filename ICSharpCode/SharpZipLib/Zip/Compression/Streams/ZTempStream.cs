/*
 * Gzip-compresses byte arrays in memory and decompresses them back. The string methods only add an
 * encoding step around Compress and Decompress, which do the stream work.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ICSharpCode.SharpZipLib.Zip.Compression.Streams
{
    /// <summary>
    /// Gzip compression of strings held in memory. Strings are encoded as Unicode before
    /// compression.
    /// </summary>
    public static class ZTempStream
    {
        public static byte[] CompressFromString(string s)
        {
            return Compress(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>
        /// enc must match the encoding the bytes were written with; for output of
        /// CompressFromString that is Encoding.Unicode.
        /// </summary>
        public static string DecompressToString(byte[] abGzip, Encoding enc)
        {
            return enc.GetString(Decompress(abGzip));
        }

        public static byte[] Compress(byte[] abData)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray, so it has written its final block and
                // gzip trailer into ms; reading ms inside the inner using would give incomplete
                // data.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                    gz.Write(abData, 0, abData.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] abGzip)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(abGzip), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
