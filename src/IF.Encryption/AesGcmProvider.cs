using System;
using System.Security.Cryptography;

namespace IF.Encryption
{
    /// <summary>
    ///     AES-GCM encryption: the result holds the nonce, the ciphertext and the tag, in that order.
    /// </summary>
    public static class AesGcmProvider
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Encrypt(byte[] plaintext, byte[] key)
        {
            // Layout is a 12-byte nonce, ciphertext as long as the plaintext, then a 16-byte tag.
            // For example, 100 bytes of plaintext give 128.
            var data = new byte[NonceSize + plaintext.Length + TagSize];
            var nonce = data.AsSpan(0, NonceSize);
            // A fresh random nonce on every call, since reusing a nonce under one key breaks GCM.
            RandomNumberGenerator.Fill(nonce);
            // AesGcm throws unless the key is 16, 24 or 32 bytes long.
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plaintext, data.AsSpan(NonceSize, plaintext.Length),
                data.AsSpan(NonceSize + plaintext.Length));
            return data;
        }

        /// <exception cref="CryptographicException">The key is wrong, or the data was changed or is too short.</exception>
        public static byte[] Decrypt(byte[] data, byte[] key)
        {
            // The minimum is 28 bytes, and exactly 28 decrypts to an empty plaintext.
            if (data.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is too short to hold a nonce and a tag");

            var plaintext = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plaintext.Length),
                data.AsSpan(data.Length - TagSize), plaintext);
            return plaintext;
        }
    }
}
