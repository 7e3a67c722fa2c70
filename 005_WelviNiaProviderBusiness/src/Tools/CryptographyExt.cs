using System.Security.Cryptography;
using System.Text;

namespace WelviNia.Tools.Encryption
{
    /// <summary>
    /// Encrypts stored secrets (passwords of credentials and destinations) with AES-256 under the
    /// product's own key, so the agent, the config app and the cloud side read each other's values.
    /// The text form is Base64 of the 16-byte IV followed by the cipher text.
    /// </summary>
    public static class CryptographyExt
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("WelviNia.Tools.Encryption.CryptographyExt/1"));

        /// <summary>
        /// randomIv gives a different cipher text on each call; without it equal texts encrypt
        /// equally. Null and empty text are returned as they are.
        /// </summary>
        public static string EncryptString(this string plainText, bool throwOnError, bool randomIv)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;
            try
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                var iv = randomIv ? RandomNumberGenerator.GetBytes(16) : new byte[16];
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv);
                return Convert.ToBase64String(iv.Concat(cipher).ToArray());
            }
            catch when (!throwOnError)
            {
                return plainText;
            }
        }

        /// <summary>
        /// Null and empty text are returned as they are. With mayBePlain (the config app passes the
        /// password as typed) a text that does not decrypt is returned unchanged; otherwise it throws.
        /// </summary>
        public static string DecryptString(this string cipherText, bool mayBePlain)
        {
            if (string.IsNullOrEmpty(cipherText)) return cipherText;
            try
            {
                var data = Convert.FromBase64String(cipherText);
                using var aes = Aes.Create();
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
            catch when (mayBePlain)
            {
                return cipherText;
            }
        }
    }
}
