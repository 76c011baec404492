/*
 * Shared base for the register decoders: Register holds a 32-bit word in Raw and prints it as 32
 * binary digits or 8 hex digits, padded with leading zeros by PadWithZeros.
 */
using System;

namespace Gardezo.Platform
{
    public abstract class Adf435x
    {

        public abstract class Register
        {
            public uint Raw { get; set; }
            public override string ToString()
            {
                return PadWithZeros(32, Convert.ToString(Raw, 2));
            }
            public string ToHex()
            {
                return "0x" + PadWithZeros(8, Convert.ToString(Raw, 16));
            }
        }
        /// <summary>
        /// Prepends zeros up to length and returns a longer string unchanged; for example, Raw = 5
        /// in ToHex gives 0x00000005.
        /// </summary>
        private static string PadWithZeros(int length, string binaryString)
        {
            string pad = "";
            for (int i = 0; i < (length - binaryString.Length); i++)
            {
                pad += "0";
            }
            pad += binaryString;
            return pad;
        }
        public enum OutputPower
        {
            neg_4,
            neg_1,
            pos_2,
            pos_5,
        }
    }

}
