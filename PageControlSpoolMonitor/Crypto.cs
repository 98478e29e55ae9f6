using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// Decrypts the proxy credentials kept in Settings. The Base64 text holds the IV ahead of the
    /// cipher bytes; the key comes from the shared secret and the salt below.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("PageControlSpoolMonitorSalt");

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException(nameof(cipherText));

            using (var key = new Rfc2898DeriveBytes(sharedSecret, salt))
            using (var aes = new RijndaelManaged())
            using (var stream = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                aes.Key = key.GetBytes(aes.KeySize / 8);
                byte[] iv = new byte[aes.BlockSize / 8];
                if (stream.Read(iv, 0, iv.Length) != iv.Length)
                    throw new CryptographicException("Cipher text holds no IV.");
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var crypto = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
