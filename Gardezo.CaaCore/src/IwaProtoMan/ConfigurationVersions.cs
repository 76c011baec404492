/*
 * Reads and writes three short ASCII version strings (Core, State, Calibration) as zero-terminated
 * byte runs on a Core stream. Read collects bytes for each string until it sees a zero, and it
 * throws if six bytes arrive without one. Write encodes each string, rejects anything longer than
 * five bytes and appends the zero. Only the bytes up to the terminator are consumed or emitted, so
 * a shorter string takes fewer bytes: "1.2" uses 4 bytes, and "12345" uses the full 6.
 */
using System;

namespace Gardezo.CaaCore.IwaProtoMan
{
    public class ConfigurationVersions
    {
        /// <summary>
        /// Inside Read and Write the simple name Core refers to this string field, while the
        /// parameter's type Core is the stream class.
        /// </summary>
        public string Core;
        public string State;
        public string Calibration;

        internal ConfigurationVersions Read(Core _Core)
        {
            byte[] byteStr = new byte[6];
            byte j;
            int i = 0;
            // The && stops the loop as soon as i reaches 6, so no seventh byte is consumed; the
            // zero byte that ends the loop is consumed and not stored.
            while (i < byteStr.Length && (j = _Core.ReadByte()) != 0)
            {
                byteStr[i] = j;
                i++;
            }

            // Reaching 6 means six non-zero bytes came in without a terminator. Core is filled
            // before State is read, so a throw for a later string leaves the earlier fields set
            // and the stream partway through.
            if (i == byteStr.Length)
            {
                throw new Exception("Received string length for Core exceeds maximum size of 5");
            }

            // ASCII decoding turns any byte above 0x7F into '?', so such bytes do not round-trip.
            Core = System.Text.Encoding.ASCII.GetString(byteStr, 0, i);

            byteStr = new byte[6];
            i = 0;
            while (i < byteStr.Length && (j = _Core.ReadByte()) != 0)
            {
                byteStr[i] = j;
                i++;
            }

            if (i == byteStr.Length)
            {
                throw new Exception("Received string length for State exceeds maximum size of 5");
            }

            State = System.Text.Encoding.ASCII.GetString(byteStr, 0, i);

            byteStr = new byte[6];
            i = 0;
            while (i < byteStr.Length && (j = _Core.ReadByte()) != 0)
            {
                byteStr[i] = j;
                i++;
            }

            if (i == byteStr.Length)
            {
                throw new Exception("Received string length for Calibration exceeds maximum size of 5");
            }

            Calibration = System.Text.Encoding.ASCII.GetString(byteStr, 0, i);
            return this;
        }
        internal void Write(Core _Core)
        {
            // ASCII encoding gives one byte per character, with '?' for non-ASCII characters, so
            // the length check below counts characters. A null string makes GetBytes throw
            // ArgumentNullException.
            byte[] byteStr = System.Text.Encoding.ASCII.GetBytes(Core);
            if (byteStr.Length > 5)
            {
                throw new Exception(String.Format("Sent string length of {0} for Core exceeds maximum size of 5", byteStr.Length));
            }
            for (int i = 0; i < byteStr.Length; i++)
            {
                _Core.WriteByte(byteStr[i]);
            }
            _Core.WriteByte(0); //4	6	0	0	

            byteStr = System.Text.Encoding.ASCII.GetBytes(State);
            if (byteStr.Length > 5)
            {
                throw new Exception(String.Format("Sent string length of {0} for State exceeds maximum size of 5", byteStr.Length));
            }
            for (int i = 0; i < byteStr.Length; i++)
            {
                _Core.WriteByte(byteStr[i]);
            }
            _Core.WriteByte(0); //5	6	6	6	

            byteStr = System.Text.Encoding.ASCII.GetBytes(Calibration);
            if (byteStr.Length > 5)
            {
                throw new Exception(String.Format("Sent string length of {0} for Calibration exceeds maximum size of 5", byteStr.Length));
            }
            for (int i = 0; i < byteStr.Length; i++)
            {
                _Core.WriteByte(byteStr[i]);
            }
            _Core.WriteByte(0); //6	6	12	C	
        }
    }
}
