using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenraTra.Encryption
{
    /// <summary>
    /// MD5 digest of a password, as lower-case hex, for sending a password check over the wire.
    /// </summary>
    public static class MD5Hash
    {
        public static string Get(string sPassword)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] abHash = md5.ComputeHash(Encoding.UTF8.GetBytes(sPassword));
                StringBuilder sbld = new StringBuilder(abHash.Length * 2);
                foreach (byte b in abHash)
                    sbld.Append(b.ToString("x2"));
                return sbld.ToString();
            }
        }

        public static bool Verify(string sPassword, string sHash)
        {
            return string.Equals(Get(sPassword), sHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
