using System;
using System.Linq;
using System.Text;

namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// Utility routines for formatting data and converting unique identifiers.
    /// </summary>
    public class AISGUtil
    {
        /// <summary>
        /// Returns the string formatted as hex
        /// </summary>
        /// <param name="data">Data to be converted and formatted as a hex string</param>
        /// <param name="start">Starting index</param>
        /// <param name="length">Number of bytes to convert</param>
        /// <returns>Formatted string</returns>
        public static string FormatDataAsHex(byte[] data, int start, int length)
        {
            // This guard covers null or empty input only. A start and length outside a non-empty
            // array still throw IndexOutOfRangeException.
            if (data == null || data.Length == 0)
                return "[no data]";

            // The capacity fits three characters per byte of the whole array, even when only a
            // slice is formatted.
            StringBuilder stb = new StringBuilder(data.Length * 3);
            for (int i = start; i < (start+length); i++)
            {
                // Bytes are separated by a single space with none leading. For example, {0x7E,
                // 0x01} gives "7E 01".
                if (i != start)
                    stb.Append(" ");

                stb.AppendFormat("{0:X2}", data[i]);
            }

            return stb.ToString();
        }

        /// <summary>
        /// Returns the string formatted as hex
        /// </summary>
        /// <param name="data">Data to be converted and formatted as a hex string</param>
        /// <returns>Formatted string</returns>
        public static string FormatDataAsHex(byte[] data)
        {
            // Null returns an empty string here, while the ranged overload returns "[no data]" for
            // null.
            if (data == null)
                return "";

            return FormatDataAsHex(data, 0, data.Length);
        }

        /// <summary>
        /// Takes a byte array representing the unique identifier padded to the protocols max size (19) and
        /// converts it to a string that represents the vendor code and the serial number.
        /// </summary>
        /// <param name="uniqueID">byte array representing the unique identifier</param>
        /// <returns>String containing the combined vendor code and serial number.</returns>
        public static string UniqueIdentifierToString(byte[] uniqueID)
        {
            // The layout is two vendor characters followed by a right-aligned serial, so zero
            // bytes can sit between them.
            return PaddedBytesToString(uniqueID);
        }

        /// <summary>
        /// Takes a null padded byte array and converts it to a string with all trailing nulls suppressed.
        /// </summary>
        /// <param name="bytes">Byte array containing the data to convert</param>
        /// <returns>Resulting string with no trailing nulls</returns>
        public static string PaddedBytesToString(byte[] bytes)
        {
            // Every zero byte is dropped, not only trailing ones, so a vendor code and serial
            // separated by zero padding join into one string.
            if (bytes != null)
            {
                StringBuilder returnValue = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte maps to the code point of the same value, so bytes above 0x7F
                    // become Latin-1 characters rather than being ASCII-decoded.
                    char cVal = (char)bytes[i];
                    if (cVal != 0)
                        returnValue.Append(cVal);
                }
                return returnValue.ToString();
            }

            // A null input gives the literal text "(null)" rather than an empty string.
            return "(null)";
        }

        /// <summary>
        /// Takes 2 strings and combines them into a single id.
        /// </summary>
        /// <param name="vendorCode">Two character vendor code</param>
        /// <param name="serialNumber">Serial number of the device</param>
        /// <returns>19 byte unique identifier</returns>
        public static byte[] BuildUniqueIdentifier(string vendorCode, string serialNumber)
        {
            // A null vendorCode or serialNumber throws NullReferenceException here, before any
            // range check.
            if (vendorCode.Length != 2)
                throw new ArgumentOutOfRangeException("vendorCode", "The vendor code must be exactly 2 characters");

            // 17 characters are accepted; only 18 or more are rejected.
            if (serialNumber.Length > 17)
                throw new ArgumentOutOfRangeException("serialNumber", "The serial number must be less than 17 characters");

            // Unused bytes stay zero. They sit between the vendor code and the right-aligned
            // serial.
            byte[] returnValue = new byte[19];

            // Non-ASCII characters encode as '?', so the two output bytes always exist.
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(vendorCode), 0, returnValue, 0, 2);

            byte[] serialBytes = System.Text.Encoding.ASCII.GetBytes(serialNumber);
            // The serial is right-aligned. For example, serial "ABC" fills bytes 16..18 and bytes
            // 2..15 stay zero.
            Array.Copy(serialBytes, 0, returnValue, (returnValue.Length - serialBytes.Length), serialBytes.Length);

            return returnValue;
        }

        /// <summary>
        /// Take a 19 byte unique identifier and extract the vendor code.
        /// </summary>
        /// <param name="uid">byte array containing the unique identifier</param>
        /// <returns>string containing the vendor code</returns>
        public static string GetVendorFromUID(byte[] uid)
        {
            // A null uid throws NullReferenceException; any length other than 19 is rejected.
            if (uid.Length != 19)
                throw new ArgumentOutOfRangeException("Unique ID", "The unique id must be exactly 19 characters");

            byte[] vendorCode = new byte[2];

            // The vendor code is always the first two bytes, with no padding removed.
            Array.Copy(uid, 0, vendorCode, 0, 2);

            return System.Text.Encoding.ASCII.GetString(vendorCode);
        }

        /// <summary>
        /// Extract the device serial number from the unique number.
        /// </summary>
        /// <param name="uid">Byte array representing the unique identifier</param>
        /// <returns>String containing the serial number</returns>
        public static string GetSerialNumberFromUID(byte[] uid)
        {
            if (uid.Length != 19)
                throw new ArgumentOutOfRangeException("Unique ID", "The unique id must be exactly 19 characters");

            byte[] serialNumber = new byte[17];

            // The serial occupies bytes 2..18, 17 bytes in all, matching the layout built by
            // BuildUniqueIdentifier.
            Array.Copy(uid, 2, serialNumber, 0, 17);

            // Zero padding is removed first, then surrounding whitespace.
            return PaddedBytesToString(serialNumber).Trim();
        }
    }
}
