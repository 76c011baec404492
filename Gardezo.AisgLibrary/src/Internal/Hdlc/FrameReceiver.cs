/*
 * Rebuilds HDLC frames from a raw byte stream with a three-state machine: wait for a flag, collect
 * bytes, and undo an escape. Bytes are unescaped into a buffer and fed to a CRC accumulator at the
 * same time. A closing flag with at least four buffered bytes and a valid CRC raises
 * HDLCFrameReceived with a copy of the buffer, CRC bytes included. Buffer and state are kept
 * between ProcessReceivedData calls, so one frame may be split over any number of reads.
 */
using System;
using System.IO;

namespace Gardezo.AisgLibrary.Internal.Hdlc
{
    class FrameReceiver
    {
        private enum RXState 
        {
            WaitForFlag,
            ReadingFrame,
            EscapePending,
        }

        public delegate void HDLCFrameReceivedDelegate( DateTime eventOccured, byte[] data );

        public event HDLCFrameReceivedDelegate HDLCFrameReceived;
       
        private MemoryStream _StoredData;
        private CRC16Accumulator _Crc;
        /// <summary>
        /// Starts in WaitForFlag and goes back there only after a UART framing error; after a frame
        /// or any other error it stays in ReadingFrame.
        /// </summary>
        private RXState _State;
        private AISGLog _Log;

        public FrameReceiver(AISGLog log)
        {
            _Log = log;
            _StoredData = new MemoryStream();
            _Crc = new CRC16Accumulator();
            _State = RXState.WaitForFlag;
        }

        /// <summary>
        /// Only the first dataLength bytes of data are read, so dataLength must not exceed
        /// data.Length.
        /// </summary>
        public void ProcessReceivedData( byte[] data, int dataLength )
        {
            if ( data == null )
            {
                return;
            }

            // All bytes are logged raw before any framing check, including bytes that are later
            // discarded.
            _Log.LogRawFrameReceived( DateTime.Now, AISGProtocolVersion.RAW, null, null, data, dataLength );

	        for( int i = 0; i < dataLength; ++i )
	        {
		        switch( _State)
		        {
		            case RXState.WaitForFlag:
			            if ( data[i] == HDLCConstants.HDLC_FLAG )
			            {
				            _State = RXState.ReadingFrame;
				            // Bytes seen before the first flag are thrown away.
				            ResetBuffer();
			            }
			            break;
		            case RXState.ReadingFrame:
			            if ( data[i] == HDLCConstants.HDLC_FLAG )
			            {
				            // Four bytes is the smallest useful frame: address, control and a
				            // two-byte CRC. A flag on an empty buffer also lands here: that is a
				            // frame's own opening flag after a closing flag, not an error.
				            if ( _StoredData.Length < 4 )
				            {
					            if ( _StoredData.Length > 0 )
						            _Log.LogErrorMessage( DateTime.Now, "HDLC Frame too short", "The receiver detected a frame which was too short to be a valid HDLC frame.", _StoredData.ToArray() );

					            ResetBuffer();
					            _State = RXState.ReadingFrame;
				            }
				            else
				            {
					            // The accumulator has seen every unescaped byte, including the two
					            // trailing CRC bytes, and judges the frame as a whole.
					            if ( _Crc.IsValidHDLCFrame() )
					            {
						            // ToArray gives the handler its own array, so the reset below
						            // can't change what it received.
						            byte[] copy = _StoredData.ToArray();
						            if ( HDLCFrameReceived != null )
							            HDLCFrameReceived( DateTime.Now, copy );
					            }
					            else
					            {
						            // Invalid CRC
						            _Log.LogErrorMessage( DateTime.Now, "HDLC CRC Error", "The receiver detected a frame with an invalid CRC16 value.", _StoredData.ToArray() );
					            }

					            // Start waiting for the next frame
					            ResetBuffer();
					            // The closing flag may also be the opening flag of the next frame.
					            _State = RXState.ReadingFrame;
				            }
			            }
			            else if ( data[i] == HDLCConstants.HDLC_ESCAPE )
			            {
				            // The escape byte itself is neither stored nor added to the CRC.
				            _State = RXState.EscapePending;
			            }
			            else
			            {
				            BufferByte( data[i] );
			            }
			            break;
		            case RXState.EscapePending:
			            if ( data[i] == HDLCConstants.HDLC_FLAG )
			            {
				            _Log.LogErrorMessage( DateTime.Now, "HDLC Escape Error", "The receiver detected a HDLC Escape character which was followed by a frame flag.", null );

				            // Invalid HDLC, ditch data and restart recieve
				            ResetBuffer();
				            // The flag that caused the error is taken as the opening flag of the
				            // next frame.
				            _State = RXState.ReadingFrame;
			            }
			            else
			            {
				            // Unescaping flips bit 5: 0x7D 0x5E gives 0x7E, and 0x7D 0x5D gives
				            // 0x7D.
				            BufferByte( (byte)(data[i] ^ 0x20) );
				            _State = RXState.ReadingFrame;
			            }
			            break;
		        }
	        }
        }

        public void DataFramingErrorReceived()
        {
            _Log.LogErrorMessage( DateTime.Now, "UART Framing Error", "The receiver detected a framing error and the current packet data is being discarded.", null );

            ResetBuffer();
            // After a line error, bytes are ignored until a new flag arrives, unlike other errors,
            // which keep reading.
            _State = RXState.WaitForFlag;
        }

        private void BufferByte( byte data )
        {
            _StoredData.WriteByte( data );
            _Crc.Update( data );
        }

        /// <summary>
        /// Emptying the stream in place lets it be reused, and restarting the CRC makes it cover
        /// only the next frame.
        /// </summary>
        private void ResetBuffer()
        {
            _StoredData.SetLength( 0 );
            _StoredData.Position = 0;
            _Crc.Init();
        }
    }
}
