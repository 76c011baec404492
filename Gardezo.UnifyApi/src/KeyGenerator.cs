/*
 * Builds random strings from a 64-character alphabet, with each thread using its own Random seeded
 * once from the shared cryptographic generator.
 */
using System;
using System.Security.Cryptography;

namespace Gardezo.UnifyApi
{
    public static class KeyGenerator
    {
        private const string m_alphas = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890_-";

        private static readonly RNGCryptoServiceProvider m_sharedRandom = new RNGCryptoServiceProvider();

        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, which starts as null, so the
        /// first Generate call on a thread seeds it.
        /// </summary>
        [ThreadStatic]
        private static Random m_perThreadRandom;

        public static string Generate(int size = 16)
        {
            var random = m_perThreadRandom;
            if (random == null)
            {
                var data = new byte[sizeof(int)];
                m_sharedRandom.GetBytes(data);
                var seed = BitConverter.ToInt32(data, 0);
                random = m_perThreadRandom = new Random(seed);
            }

            // Each character is an independent pick among the 64; size 0 returns an empty string,
            // and a negative size throws.
            var chars = new char[size];
            for (var i = 0; i < size; i++)
                chars[i] = m_alphas[random.Next(m_alphas.Length)];

            return new string(chars);
        }
    }
}
