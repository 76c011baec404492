/*
 * Builds random keys from one shared cryptographic random source, mapping each random byte to one
 * of 64 characters.
 */
using System.Security.Cryptography;

namespace Wellebex.IpaHub
{
    public static class KeyGenerator
    {
        public static string Generate(int size = 16)
        {
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890_-";
            var stringChars = new char[size];
            byte[] buffer = new byte[size];
            m_sharedRandom.GetBytes(buffer);
            for (int i = 0; i < stringChars.Length; i++)
            {
                // Because 256 is a multiple of 64, every character is equally likely; for example
                // byte 70 gives index 6, which is 'G'.
                stringChars[i] = chars[buffer[i] % chars.Length];
            }
            return new string(stringChars);
        }

        static RNGCryptoServiceProvider m_sharedRandom = new RNGCryptoServiceProvider();
    }
}
