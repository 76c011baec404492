/*
 * Exposes an FTDI USB serial device, chosen by serial number, as a protocol Stream. The
 * constructor reads every setting from the connection parameters and gets the shared FTUSB object
 * for that serial number. Open (or Accept) then opens the device and applies those settings. Read
 * takes only bytes already queued, and Write sends in chunks sized from the baud rate and write
 * timeout; both turn device errors into short results instead of exceptions.
 */
using System;
using Mirotix.Platform.ProtoMan;
using Gardezo.FTDISharp;

namespace Gardezo.Communication
{
	public class FTUSBStream : Stream
	{
        /// <summary>
        /// Shared per serial number through FTUSB.CreateBySerialNumber, so streams for one serial
        /// number drive the same device object.
        /// </summary>
        private FTUSB m_ftusb;
        private String m_serialNumber;
        private int m_baudRate;
        private int m_readTimeout;
        private int m_writeTimeout;
        private int m_writeSize;
        private byte m_eventCharacter;
        private bool m_eventCharacterEnabled;
        private byte m_errorCharacter;
        private bool m_errorCharacterEnabled;
        private byte m_latencyTimer;
        private uint m_inTransferSize;

        public FTUSBStream(ConnectionParameters connectionParameters)
        {
            Console.WriteLine(string.Format("[FTUSBStream] Creating USB Stream. Connection Parameters: {0}", connectionParameters));
            m_serialNumber = connectionParameters.GetString("SerialNumber", false, null); ;
            m_baudRate = connectionParameters.GetInt32("BaudRate", true, 9600);
            m_readTimeout = connectionParameters.GetInt32("ReadTimeout", true, 50);
            m_writeTimeout = connectionParameters.GetInt32("WriteTimeout", true, 50);

            // Half the bytes one write timeout can carry at 8 bits per byte; with the defaults,
            // 9600 * 50 / 1000 / 8 / 2 = 30 bytes.
            m_writeSize = (m_baudRate * m_writeTimeout) / 1000 / 8 / 2;

            m_eventCharacter = (byte)connectionParameters.GetInt32("EventCharacter", true, 0x7E);
            m_eventCharacterEnabled = connectionParameters.GetBoolean("EventCharacterEnabled", true, false);
            m_errorCharacter = (byte)connectionParameters.GetInt32("ErrorCharacter", true, 0x00);
            m_errorCharacterEnabled = connectionParameters.GetBoolean("ErrorCharacterEnabled", true, false);
            m_latencyTimer = (byte)connectionParameters.GetInt32("LatencyTimer", true, 16);
            m_inTransferSize = (uint)connectionParameters.GetInt32("InTransferSize", true, 0x1000);

            m_ftusb = FTUSB.CreateBySerialNumber(m_serialNumber);
            // Subscribed here rather than in Open, so reopening the stream adds no second handler.
            m_ftusb.DataReceived += FTUSB_DataReceived;
        }

        public override void Accept()
        {
            Open();
        }

        public override void Open()
        {
            Console.WriteLine(string.Format("[FTUSBStream] Open - {0}", m_serialNumber));
            // Must come first: the setting calls below go through the open device, and an open
            // failure throws out of Open before any setting is applied.
            m_ftusb.Open();
            m_ftusb.SetBaudRate((uint)m_baudRate);
            m_ftusb.SetDataCharacteristics(
                FTUSB.FT_DATA_BITS.FT_BITS_8,
                FTUSB.FT_STOP_BITS.FT_STOP_BITS_1,
                FTUSB.FT_PARITY.FT_PARITY_NONE
                );
            m_ftusb.SetFlowControl(FTUSB.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
            m_ftusb.SetDTR(true);
            m_ftusb.SetRTS(true);
            m_ftusb.SetTimeouts((uint)m_readTimeout, (uint)m_writeTimeout);
            m_ftusb.SetCharacters(m_eventCharacter, m_eventCharacterEnabled, m_errorCharacter, m_errorCharacterEnabled);
            m_ftusb.SetLatencyTimer(m_latencyTimer);
            m_ftusb.InTransferSize(m_inTransferSize);
        }

        public override bool IsOpen()
        {
            return m_ftusb.IsOpen();
        }

        /// <summary>
        /// Errors while closing are logged and swallowed, so Close does not throw.
        /// </summary>
        public override void Close()
        {
            Console.WriteLine(string.Format("[FTUSBStream] Close - {0}", m_serialNumber));
            try
            {
                m_ftusb.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FTUSBStream] Error closing FTDI device ({0}). {1}", m_serialNumber, ex.ToString());
            } 
        }

        /// <summary>
        /// Never waits for data: count is capped by what the driver already has queued. For
        /// example, count 64 with 10 bytes queued reads 10. Nothing queued, or an error, returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            UInt32 bytesAvailable = 0;
            UInt32 bytesRead = 0;
            try
            {
                m_ftusb.GetRxBytesAvailable(ref bytesAvailable);
            }
            catch (Exception)
            {
                return 0;
            }

            count = Math.Min(count, (int)bytesAvailable);
            if (count > 0)
            {
                byte[] temp = new byte[count];
                
                try
                {
                    m_ftusb.Read(temp, (uint)count, ref bytesRead);
                }
                catch (Exception)
                {
                    return 0;
                }
                Array.Copy(temp, 0, buffer, offset, bytesRead);
            }
            return (int)bytesRead;
        }

        /// <summary>
        /// Chunks go out through a reused temp buffer. An exception or a zero-byte chunk ends the
        /// loop with the rest unsent, and nothing is reported back. A partial chunk advances only
        /// by what was written, so 70 bytes with 30-byte chunks go as 30, 30, 10.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] temp = new byte[Math.Min(m_writeSize, count)];
            uint bytesWrittenTotal = 0;
            while (bytesWrittenTotal < count)
            {
                UInt32 remainder = (UInt32)Math.Min(m_writeSize, count - bytesWrittenTotal);
                Array.Copy(buffer, offset + bytesWrittenTotal, temp, 0, remainder);
                UInt32 bytesWrittenSegment = 0;
                try
                {
                    m_ftusb.Write(temp, remainder, ref bytesWrittenSegment);
                }
                catch (Exception)
                {
                    break;
                }
                // A timed out chunk with nothing written stops the loop too.
                if (bytesWrittenSegment == 0)
                    break;
                bytesWrittenTotal += bytesWrittenSegment;
            }
        }

        /// <summary>
        /// Runs on FTUSB's background thread and re-raises the device notification through the base
        /// class with empty event args.
        /// </summary>
        void FTUSB_DataReceived(object sender, EventArgs e)
        {
            OnDataReceived(EventArgs.Empty);
        }
    }
}
