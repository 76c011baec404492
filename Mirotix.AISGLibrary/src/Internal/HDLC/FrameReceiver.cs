using System;
using System.IO;

namespace Mirotix.AISG.Library.Internal.HDLC
{
    /// <summary>
    /// Class for receiving/buffering HDLC frames.
    /// </summary>
    internal class FrameReceiver
    {
        /// <summary>
        /// Delegate for handling a received valid HDLC frame
        /// </summary>
        /// <param name="eventOccured">The time the frame was received</param>
        /// <param name="data">The data from the valid frame (including control field and the trailing CRC16, but excluding HDLC delimiter flags)</param>
        public delegate void HDLCFrameReceivedDelegate(DateTime eventOccured, byte[] data);

        #region Data Members

        /// <summary>
        /// The current RX state
        /// </summary>
        enum RXState
        {
            WaitForFlag,
            ReadingFrame,
            EscapePending
        }

        /// <summary>
        /// Stores all of the HDLC frame (excluding HDLC escapes) as it is received.
        /// </summary>
        private MemoryStream _StoredData;

        /// <summary>
        /// The CRC16 accumulator as used by the HDLC frames
        /// </summary>
        private CRC16Accumulator _Crc;

        /// <summary>
        /// The Finite state Machine State
        /// </summary>
        private RXState _State;

        /// <summary>
        /// Where to send the log information about packets and errors
        /// </summary>
        private AISGLog _Log;

        #endregion

        #region Events and Handlers
        /// <summary>
        /// Event that is raised when a Valid HDLC frame is Received. No event is raised if an invalid HDLC frame is receieved (debug events are logged however)
        /// </summary>
        public event HDLCFrameReceivedDelegate HDLCFrameReceived;
        #endregion

        #region Construction and Initialisation
        /// <summary>
        /// Creates a new instance of the FrameReceiver class
        /// </summary>
        /// <param name="log">The log to record log entries</param>
        public FrameReceiver(AISGLog log)
        {
            _Log = log;
            _StoredData = new MemoryStream();
            _Crc = new CRC16Accumulator();
            _State = RXState.WaitForFlag;

        }
        #endregion

        #region Functionality
        /// <summary>
        /// Processes the received data and handles HDLC frames accordingly
        /// </summary>
        /// <param name="data">The byte array of data to process</param>
        /// <param name="dataLength">The number of valid bytes in the data array</param>
        public void ProcessReceivedData(byte[] data, int dataLength)
        {
            // A null buffer is ignored without logging; dataLength, not data.Length, bounds the
            // scan, so a reused oversized buffer is safe to pass.
            if (data != null)
            {
                _Log.LogRawFrameReceived(DateTime.Now, AISGProtocolVersion.RAW, null, null, data, dataLength);

                for (int i = 0; i < dataLength; i++)
                {
                    // State persists across calls, so a frame split over several reads is
                    // reassembled, including an escape byte arriving at the end of one chunk and
                    // its partner at the start of the next.
                    switch (_State)
                    {
                        case RXState.WaitForFlag:
                            {
                                // Bytes before the first flag are discarded; this is how the
                                // receiver synchronises after start-up or a framing error.
                                if (data[i] == HDLCConstants.HDLC_FLAG)
                                {
                                    _State = RXState.ReadingFrame;
                                    ResetBuffer();
                                }

                                break;
                            }

                        case RXState.ReadingFrame:
                            {
                                // A flag here closes the current frame; the same flag also opens
                                // the next one, so back-to-back frames sharing one flag are
                                // handled.
                                if (data[i] == HDLCConstants.HDLC_FLAG)
                                {
                                    // End frame
                                    if (_StoredData.Length >= 4)
                                    {
                                        // A four given a one byte address, one byte control, and two byte CRC
                                        if (_Crc.IsValidHDLCFrame())
                                        {
                                            // The stored bytes still include the two CRC bytes,
                                            // because BufferByte fed them to both the buffer and
                                            // the accumulator.
                                            byte[] fullPacket = _StoredData.ToArray();
                                            if (HDLCFrameReceived != null)
                                            {
                                                HDLCFrameReceived.Invoke(DateTime.Now, fullPacket);
                                            }
                                        }
                                        else
                                        {
                                            _Log.LogErrorMessage(DateTime.Now, "HDLC CRC Error", "The receiver detected a frame with an invalid CRC16 value.", _StoredData.ToArray());
                                        }

                                        // The state returns to ReadingFrame, so this closing flag
                                        // also opens the next frame, whether that frame shares
                                        // this flag or starts with its own opening flag.
                                        ResetBuffer();
                                        _State = RXState.ReadingFrame;
                                    }
                                    else
                                    {
                                        // Fewer than four bytes usually means two adjacent flags
                                        // (an idle or shared flag), so the buffer is reset and
                                        // reading continues rather than waiting for another flag.
                                        // An empty buffer is a frame's own opening flag after a
                                        // closing flag, not an error.
                                        if (_StoredData.Length > 0)
                                            _Log.LogErrorMessage(DateTime.Now, "HDLC Frame too short", "The receiver detected a frame which was too short to be a valid HDLC frame.", _StoredData.ToArray());

                                        ResetBuffer();
                                        _State = RXState.ReadingFrame;
                                    }
                                }
                                else if (data[i] == HDLCConstants.HDLC_ESCAPE)
                                {
                                    // The escape byte itself is never stored or added to the CRC;
                                    // only the unescaped byte that follows is.
                                    _State = RXState.EscapePending;
                                }
                                else
                                {
                                    BufferByte(data[i]);
                                }

                                break;
                            }

                        case RXState.EscapePending:
                            {
                                // An escape followed by a flag aborts the frame, and the flag is
                                // treated as the start of a new one.
                                if (data[i] == HDLCConstants.HDLC_FLAG)
                                {
                                    _Log.LogErrorMessage(DateTime.Now, "HDLC Escape Error", "The receiver detected a HDLC Escape character which was followed by a frame flag.", null);
                                    ResetBuffer();
                                    _State = RXState.ReadingFrame;
                                }
                                else
                                {
                                    // Unescaping flips bit 5: 0x5E becomes 0x7E and 0x5D becomes
                                    // 0x7D.
                                    BufferByte((byte)(data[i] ^ 0x20));
                                    _State = RXState.ReadingFrame;
                                }
                                break;
                            }

                    }  // End Switch
                }  // End For Loop
            } // End If
        }

        /// <summary>
        /// Indicates a framing error was received by the UART. Framing errors occur when an excessively long time elapses between words, or when the Start bit is not present on a character. In either case the incoming packet data stored is discarded.
        /// </summary>
        public void DataFramingErrorReceived()
        {
            _Log.LogErrorMessage( DateTime.Now, "UART Framing Error", "The receiver detected a framing error and the current packet data is being discarded.", null);
            // Going back to WaitForFlag discards everything up to the next flag, so the tail of
            // the damaged frame is not mistaken for a new frame.
            ResetBuffer();
            _State = RXState.WaitForFlag;
        }
        #endregion

        #region Convenience Functions
        /// <summary>
        /// Adds a data byte to the buffered frame, and to the CRC Accumulator
        /// </summary>
        /// <param name="data"></param>
        private void BufferByte(byte data)
        {
            _StoredData.WriteByte(data);
            _Crc.Update(data);
        }

        /// <summary>
        /// Clears the storage buffer and resets the CRC Accumulator
        /// </summary>
        private void ResetBuffer()
        {
            // Both length and position are reset so the next WriteByte starts at offset zero
            // rather than after old data.
            _StoredData.SetLength(0);
            _StoredData.Position = 0;
            _Crc.Init();
        }
        #endregion

    }
}
