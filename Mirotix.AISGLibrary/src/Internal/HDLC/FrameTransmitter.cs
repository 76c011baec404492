using System;
using System.IO;
using Gardezo.AISGModem;

namespace Mirotix.AISG.Library.Internal.HDLC
{
    /// <summary>
    /// Convenience class to manage the construction of HDLC frames
    /// </summary>
    internal class FrameTransmitter
    {
        #region Data Members
        /// <summary>
        /// The serial port to send the packets through
        /// </summary>
        private AISGModem _Port;
        #endregion

        #region Construction and Initialisation
        /// <summary>
        /// Creates a new instance of the FrameTransmitter class
        /// </summary>
        /// <param name="port">The serial port object to use. It must already be open.</param>
        public FrameTransmitter(AISGModem port)
        {
            _Port = port;
        }
        #endregion

        #region Functionality
        /// <summary>
        /// Constructs an HDLC frame around the supplied node address and data and sends it to the serial port
        /// </summary>
        /// <param name="frame">The block o fdata to send, including all of the control data*</param>
        public void Transmit(byte[] frame)
        {
            // Null or empty frames are dropped silently; nothing is written to the port.
            if (frame != null && frame.Length > 0)
            {
                CRC16Accumulator crc = new CRC16Accumulator();

                using (MemoryStream rawData = new MemoryStream())
                {
                    crc.Init();
                    rawData.WriteByte(HDLCConstants.HDLC_FLAG);

                    for( int i=0;i<frame.Length;i++)
                    {
                        HDLCEscapeAndStoreByte(frame[i], rawData);
                        // The CRC covers the unescaped bytes, matching the receiver, which updates
                        // the CRC after removing escapes.
                        crc.Update(frame[i]);
                    }

                    // Little endian so ls byte then ms byte
                    HDLCEscapeAndStoreByte((byte)crc.GetOnesComplementCRCValue(), rawData);
                    // The CRC bytes themselves can equal the flag or escape value, so they are
                    // escaped like data.
                    HDLCEscapeAndStoreByte((byte)(crc.GetOnesComplementCRCValue() >> 8), rawData);
                    rawData.WriteByte(HDLCConstants.HDLC_FLAG);

                    // The stream is written in one call so the whole frame, flags included, goes
                    // out as a single block.
                    _Port.Stream.Write(rawData.ToArray(), 0, rawData.ToArray().Length);
                }
            }
        }
        #endregion
        #region Convenience Functions

        /// <summary>
        /// Writes the data provided to the stream, performining HDLC escaping using the HDLC_ESCAPE character;
        /// </summary>
        /// <param name="data">The byte to write</param>
        /// <param name="stream">The stream to write the byte to</param>
        private static void HDLCEscapeAndStoreByte(Byte data, Stream stream)
        {
            // Only the flag and escape values need escaping; 0x7E goes out as 0x7D 0x5E and 0x7D
            // as 0x7D 0x5D.
            if (data == HDLCConstants.HDLC_FLAG || data == HDLCConstants.HDLC_ESCAPE)
            {
                stream.WriteByte(HDLCConstants.HDLC_ESCAPE);
                data = (byte)((int)data ^ 0x20);
            }
            stream.WriteByte(data);
        }
        #endregion
    }
}
