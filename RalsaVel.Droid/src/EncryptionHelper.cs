using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalsaVel.Droid
{
    /// <summary>
    /// Encrypts the stored password with AES-256. The key is made at random on first use and kept
    /// in the app's private files, so only this install can read what it wrote. The text stored is
    /// Base64 of a fresh 16-byte IV followed by the ciphertext.
    /// </summary>
    public static class EncryptionHelper
    {
        private const string KeyFileName = "ralsavel.key";
        private static readonly object KeyLock = new object();
        private static byte[] key;
        private static string keyPath;

        /// <summary>
        /// null stays null, because a forced login stores no password.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
                var stored = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, stored, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, stored, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(stored);
            }
        }

        /// <summary>
        /// null stays null.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (cipherText == null)
            {
                return null;
            }
            var stored = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = GetKey();
                var ivLength = aes.BlockSize / 8;
                var iv = new byte[ivLength];
                Buffer.BlockCopy(stored, 0, iv, 0, ivLength);
                var cipher = new byte[stored.Length - ivLength];
                Buffer.BlockCopy(stored, ivLength, cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, iv));
            }
        }

        /// <summary>
        /// The 32-byte key from the private files dir, created there on first use.
        /// </summary>
        private static byte[] GetKey()
        {
            lock (KeyLock)
            {
                var path = FileAccessHelper.GetLocalFilePath(KeyFileName);
                if (key != null && keyPath == path)
                {
                    return key;
                }
                if (File.Exists(path))
                {
                    key = File.ReadAllBytes(path);
                }
                else
                {
                    key = RandomNumberGenerator.GetBytes(32);
                    File.WriteAllBytes(path, key);
                }
                keyPath = path;
                return key;
            }
        }
    }
}
