using System;
using System.IO;
using System.Security.Cryptography;

namespace ZenraTra.Encryption
{
    /// <summary>
    /// One-shot Rijndael (AES) encryption of a byte array under a password. The output is a
    /// random salt and IV followed by the cipher text, so the same input encrypts differently
    /// each time; the key is derived from the password and salt.
    /// </summary>
    public static class RijndaelStream
    {
        private const int cbSalt = 16;
        private const int cbIV = 16;
        private const int cIterations = 1000;

        public static byte[] EncryptOnce(byte[] abData, string sPassword)
        {
            return EncryptOnce(abData, sPassword, true);
        }

        /// <summary>
        /// With bPadded the cipher uses PKCS7 padding; without it the data length must be a
        /// multiple of the block size.
        /// </summary>
        public static byte[] EncryptOnce(byte[] abData, string sPassword, bool bPadded)
        {
            byte[] abSalt = new byte[cbSalt];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(abSalt);
            using (Rijndael rij = CreateCipher(sPassword, abSalt, bPadded))
            using (MemoryStream ms = new MemoryStream())
            {
                rij.GenerateIV();
                ms.Write(abSalt, 0, cbSalt);
                ms.Write(rij.IV, 0, cbIV);
                using (CryptoStream cs = new CryptoStream(ms, rij.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(abData, 0, abData.Length);
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        public static byte[] DecryptOnce(byte[] abData, string sPassword)
        {
            return DecryptOnce(abData, sPassword, true);
        }

        /// <summary>
        /// A wrong password throws a CryptographicException when the padding does not check out,
        /// or yields meaningless bytes when it happens to.
        /// </summary>
        public static byte[] DecryptOnce(byte[] abData, string sPassword, bool bPadded)
        {
            if (abData == null || abData.Length < cbSalt + cbIV)
                throw new CryptographicException("RijndaelStream: data too short to decrypt");
            byte[] abSalt = new byte[cbSalt];
            byte[] abIV = new byte[cbIV];
            Array.Copy(abData, 0, abSalt, 0, cbSalt);
            Array.Copy(abData, cbSalt, abIV, 0, cbIV);
            using (Rijndael rij = CreateCipher(sPassword, abSalt, bPadded))
            using (MemoryStream ms = new MemoryStream())
            {
                rij.IV = abIV;
                using (CryptoStream cs = new CryptoStream(ms, rij.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(abData, cbSalt + cbIV, abData.Length - cbSalt - cbIV);
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        private static Rijndael CreateCipher(string sPassword, byte[] abSalt, bool bPadded)
        {
            Rijndael rij = Rijndael.Create();
            rij.Padding = bPadded ? PaddingMode.PKCS7 : PaddingMode.None;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(sPassword ?? string.Empty, abSalt, cIterations))
                rij.Key = kdf.GetBytes(32);
            return rij;
        }
    }
}
