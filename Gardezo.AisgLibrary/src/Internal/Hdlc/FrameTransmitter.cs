/*
 * Wraps a frame for the wire as an opening flag, the escaped frame bytes, an escaped two-byte CRC
 * and a closing flag, and sends all of it to the modem in a single Write call.
 */
using System.IO;

namespace Gardezo.AisgLibrary.Internal.Hdlc
{
    class FrameTransmitter
    {
        private AisgModem.AISGModem _Port;

        public FrameTransmitter( AisgModem.AISGModem port )
        {
            _Port = port;
        }

        public void Transmit( byte[] frame )
        {
            // Null or empty frames send nothing, not even flags.
            if ( frame == null || frame.Length == 0 )
            {
                return;
            }

            CRC16Accumulator crc = new CRC16Accumulator();

            using( MemoryStream buffer = new MemoryStream() )
            {
                crc.Init();
                buffer.WriteByte( HDLCConstants.HDLC_FLAG );

                for ( int i = 0; i < frame.Length; ++i )
                {
                    HDLCEscapeAndStoreByte( frame[i], buffer );
                    // The CRC runs over the bytes before escaping, matching what FrameReceiver
                    // feeds its accumulator.
                    crc.Update( frame[i] );
                }

                // The ones' complement CRC goes out low byte first and is escaped as well, since
                // either byte can equal the flag or escape value.
                HDLCEscapeAndStoreByte( (byte)crc.GetOnesComplementCRCValue(), buffer );
                HDLCEscapeAndStoreByte( (byte)(crc.GetOnesComplementCRCValue() >> 8), buffer );

                buffer.WriteByte( HDLCConstants.HDLC_FLAG );

                // Transmit from buffer
                _Port.Write( buffer.ToArray() );
            }
        }

        private static void HDLCEscapeAndStoreByte( byte data, Stream stream )
        {
            // Example: 0x7E is written as 0x7D 0x5E, and 0x7D as 0x7D 0x5D.
            if ( (data == HDLCConstants.HDLC_FLAG) || (data == HDLCConstants.HDLC_ESCAPE) )
            {
                stream.WriteByte( HDLCConstants.HDLC_ESCAPE );
                data ^= 0x20;
            }
            stream.WriteByte( data );
        }
    }
}
