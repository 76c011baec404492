/*
 * Converts an unsigned integer to a code of table characters, five bits per character with the
 * lowest bits first, and back again.
 */
using System;
using System.Text;

namespace Gardezo.Platform
{
    public static class KeyEncoder
    {
        private const string ENCODING = "9KNG4CUPEW2T5ZDH1R8MBFVJY6Q3X7AS";

        public static string Encode(uint input, int numberOfBits)
        {
            var builder = new StringBuilder();

            while (numberOfBits > 0)
            {
                // A short last group gets a narrower mask: 12 bits give groups of 5, 5 and 2, so
                // three characters.
                var bitmask = (uint)(Math.Pow(2, Math.Min(5, numberOfBits)) - 1);
                numberOfBits -= 5;

                builder.Append(ENCODING[(byte)(input & bitmask)]);
                input >>= 5;
            }

            return builder.ToString();
        }

        public static uint Decode(string code)
        {
            code = code.ToUpper();

            uint result = 0;
            // Starts from the last character, which holds the highest bits; case is ignored and
            // characters outside the table are skipped.
            for (var i = code.Length - 1; i >= 0; i--)
            {
                for (var j = 0; j < ENCODING.Length; j++)
                {
                    if (code[i] == ENCODING[j])
                    {
                        result <<= 5;
                        result += (uint)j;
                        break;
                    }
                }
            }

            return result;
        }
    }
}
