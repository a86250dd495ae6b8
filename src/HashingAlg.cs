/*
 * Encrypts text to Base64 and back with Rijndael, and checks whether a string parses as Base64.
 * Both directions build their cipher through CreateRijndael, so one passphrase gives the same key
 * and IV on every call, and only the matching passphrase reverses the encryption. Text is handled
 * as UTF-8 bytes, so non-ASCII characters survive the round trip.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MSS65_Binary_Modification_Tool
{
    /// <summary>
    /// Rijndael encryption of the license and remap request strings, keyed by a passphrase.
    /// </summary>
    public static class HashingAlg
    {
        //Fixed salt, so the same passphrase always derives the same key and IV
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("LicenseRequestSalt");

        public static string EncryptRijndael(string text, string key)
        {
            using (Rijndael rijndael = CreateRijndael(key))
            using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // TransformFinalBlock pads to whole 16-byte blocks with the library's default
                // PKCS7 padding, so 20 bytes of text become 32 bytes of cipher, which is 44 Base64
                // characters.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string DecryptRijndael(string text, string key)
        {
            using (Rijndael rijndael = CreateRijndael(key))
            using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        public static bool IsBase64String(string text)
        {
            // Convert.FromBase64String accepts an empty string, so this guard is what makes empty
            // input count as not Base64.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            try
            {
                Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        //Key and IV derived from the passphrase
        private static Rijndael CreateRijndael(string key)
        {
            Rijndael rijndael = Rijndael.Create();
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(key, Salt))
            {
                rijndael.Key = derived.GetBytes(32);
                rijndael.IV = derived.GetBytes(16);
            }
            return rijndael;
        }
    }
}
