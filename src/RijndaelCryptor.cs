/*
 * Turns a string into Base64 of its UTF-8 bytes encrypted with a fixed key and IV, and back again;
 * Program reads the saved login through DecryptString. RijndaelManaged defaults to 128-bit blocks,
 * CBC mode and PKCS7 padding. With a fixed key and IV, the same text always encrypts to the same
 * output.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PaxtonBridge
{
    // Encrypts the saved login (ip_user.cfg) with Rijndael and this class's own key.
    public class RijndaelCryptor
    {
        /// <summary>
        /// This string is 32 UTF-8 bytes, a 256-bit key. The IV is 16 bytes, one 128-bit block.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("PaxtonBridge-ip_user.cfg-key-256");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("PaxtonBridge--iv");

        public string EncryptString(string text)
        {
            using (RijndaelManaged rijndael = new RijndaelManaged())
            using (ICryptoTransform encryptor = rijndael.CreateEncryptor(Key, IV))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string DecryptString(string text)
        {
            using (RijndaelManaged rijndael = new RijndaelManaged())
            using (ICryptoTransform decryptor = rijndael.CreateDecryptor(Key, IV))
            {
                // Throws FormatException for text that isn't Base64. Throws CryptographicException
                // when the padding doesn't check out, for instance for text encrypted with another
                // key.
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
