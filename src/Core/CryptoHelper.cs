using System;
using System.Security.Cryptography;
using System.Text;

namespace DALNEMEX.Core
{
    /// <summary>
    /// The format of the local work-hours file and of each backup line: AES-GCM with the key held
    /// in the code, written as one line of Base64 (nonce, tag, then cipher text).
    /// </summary>
    public static class CryptoHelper
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("DALNEMEX work hours"));

        public static string Encrypt(string plainText)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            byte[] data = new byte[NonceSize + TagSize + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
            using var aes = new AesGcm(Key, TagSize);
            aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
            return Convert.ToBase64String(data);
        }

        /// <summary>Throws when the text was not made by <see cref="Encrypt"/>.</summary>
        public static string Decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
