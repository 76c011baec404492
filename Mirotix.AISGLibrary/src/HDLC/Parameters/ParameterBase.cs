using System;
using Mirotix.AISG.Library.HDLC.Parameters;
using Mirotix.AISG.Library.Internal.Utilities;

namespace Mirotix.AISG.Library.HDLC.Parameters
{
    /// <summary>
    /// Class to provided assorted properties and methods for a parameter field in an I-Field
    /// </summary>
    public abstract class ParameterBase
    {
        #region Properties
        /// <summary>
        /// The ID used to describe the parameter
        /// </summary>
        public abstract byte ID { get; }

        /// <summary>
        /// The raw data to write in the parameter length field
        /// </summary>
        internal abstract byte[] RawData { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets a textual representation of the object's state
        /// </summary>
        /// <returns>Object's state as a string</returns>
        public abstract string ToString();

        /// <summary>
        /// Converts the bytes of an array to an unsigned integer.
        /// The first byte in the bytes array is treated as the MSB and the last as the LSB regardless of endian-ness of the machine
        /// </summary>
        /// <param name="bytes">The bytes to convert to an unsigned integer</param>
        /// <returns>The unsigned integer representing the bytes in the array</returns>
        internal static uint UIntFromBytes(byte[] bytes)
        {
            // Bytes are read most significant first: {0x01, 0x00} gives 256. An empty array gives
            // 0, and more than four bytes would overflow.
            uint val = 0;
            int iNoBytes =  bytes.Length ; 

            for (int i = 0; i < iNoBytes; i++)
            {
                val <<= 8;
                val += bytes[i];
            }
            return val;
        }

        /// <summary>
        /// Converts a uint into a byte array with Most Significant Byte First.
        /// </summary>
        /// <param name="val">The value to convert.</param>
        /// <returns>
        /// A byte array.
        /// If the value is less than or equal to 255 the array length will be 1.
        /// If the value is greater than 255 but less than or equal to 65535 the array length will be 2.
        /// Otherwise the array length will be 4.
        /// </returns>
        internal static byte[] BytesFromUInt(uint val)
       {

            // The shortest width of 1, 2 or 4 bytes is used; there is never a 3-byte result, so
            // 0x10000 becomes four bytes.
            if( val <= 0xFF)
            {
                return (new byte[] { (byte)(val & 0xFF) });
            }else if( val <= 0xFFFF)
            {
                return (new byte[] { (byte)((val & 0xFF00) >> 8),    (byte)(val & 0xFF) });
            }else
            {
                return (new byte[] { (byte)((val & 0xFF000000) >> 24) ,
                    (byte)((val & 0xFF0000) >> 16) ,
                    (byte)((val & 0xFF00) >> 8) ,
                    (byte)(val & 0xFF) } );
            }
        }

        #endregion Methods
    }
}
