namespace Wellebex.Bpim
{
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;

    public static class KeyGenerator
    {
        private const string _characterSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890_-";

        /// <summary>
        /// Generates a session key from the following set of characters: 0..9,a..z,A..Z,_,-
        /// </summary>
        /// <param name="size">The size of the key; defaults to 16</param>
        /// <returns>A session key</returns>
        public static string Generate(int size = 16)
        {
            char[] key = new char[size];

            for (int i = 0; i < size; i++)
            {
                // GetInt32 draws uniformly from the 64 characters, so each one carries 6 random
                // bits. The default of 16 gives 96 bits. A size of 0 gives an empty string.
                key[i] = _characterSet[RandomNumberGenerator.GetInt32(_characterSet.Length)];
            }
            return new string(key);
        }
    }
}
