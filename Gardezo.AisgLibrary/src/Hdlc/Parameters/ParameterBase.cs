/*
 * Base for every encoded parameter: an ID plus a raw byte form, with helpers that convert between
 * unsigned values and big-endian bytes.
 */
namespace Gardezo.AisgLibrary.Hdlc.Parameters
{
    public abstract class ParameterBase
    {
        public abstract byte ID { get;}

        protected ParameterBase()
        {
        }

        internal abstract byte[] RawData { get;set;}

        public abstract string ToString();

        internal static uint UIntFromBytes(byte[] bytes)
        {
            uint value = 0;

            for (int i = 0; i < bytes.Length; i++)
            {
                // Big-endian: {0x12, 0x34} gives 0x1234; any bytes beyond four shift the first
                // ones out.
                value = (value << 8) + bytes[i];
            }
            return value;
        }

        internal static byte[] BytesFromUInt(uint val)
        {
            // Values from 0x100 to 0xFFFF take two bytes and larger ones take four, never three:
            // 0x10000 becomes {0x00, 0x01, 0x00, 0x00}.
            if (val <= 0xFF)
            {
                return new byte[1] { (byte)(val & 0xff) };
            }
            else if (val <= 0xffff)
            {
                return new byte[2] { (byte)((val & 0xff00) >> 8), (byte)(val & 0xff) };
            }
            else
            {
                return new byte[4] { (byte)((val & 0xff000000) >> 24), (byte)((val & 0xff0000) >> 16), (byte)((val & 0xff00) >> 8), (byte)((val & 0xff)) };
            }
        }
    }
}
