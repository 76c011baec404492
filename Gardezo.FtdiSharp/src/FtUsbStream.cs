/*
 * Adapts the shared FTUSB device to the platform's Stream type, configured from a key=value
 * connection string whose keys are the public constants here. The constructor reads the settings
 * with defaults and fetches the FTUSB instance for the serial number. Open attaches event
 * forwarding, opens the device and applies all settings, and Close undoes this. Read takes only
 * bytes already queued and Write sends in chunks. Driver errors in both are swallowed and show up
 * only as zero bytes read or a write that stops early.
 */
using System;
using System.Text;
using Gardezo.Platform.Protoman;

namespace Gardezo.FtdiSharp
{
	public class FtUsbStream : Stream
	{
		public static readonly string VID = "VID";
		public static readonly string PID = "PID";
		public static readonly string SERIAL_NUMBER = "SerialNumber";
		public static readonly string BAUD_RATE = "BaudRate";
		public static readonly string READ_TIMEOUT = "ReadTimeout";
		public static readonly string WRITE_TIMEOUT = "WriteTimeout";
		public static readonly string EVENT_CHARACTER = "EventCharacter";
		public static readonly string EVENT_CHARACTER_ENABLED = "EventCharacterEnabled";
		public static readonly string ERROR_CHARACTER = "ErrorCharacter";
		public static readonly string ERROR_CHARACTER_ENABLED = "ErrorCharacterEnabled";
		public static readonly string LATENCY_TIMER = "LatencyTimer";
		public static readonly string IN_TRANSFER_SIZE = "InTransferSize";

		private FTUSB m_ftusb;
		private string m_serialNumber;
		private int m_baudRate;
		private int m_readTimeout;
		private int m_writeTimeout;
		/// <summary>
		/// Largest chunk Write hands to the driver, sized to half of what the baud rate can send
		/// within the write timeout.
		/// </summary>
		private int m_writeSize;
		private byte m_eventCharacter;
		private bool m_eventCharacterEnabled;
		private byte m_errorCharacter;
		private bool m_errorCharacterEnabled;
		private byte m_latencyTimer;
		private uint m_inTransferSize;

		public FtUsbStream(string connectionString)
		{
			m_serialNumber = connectionString.GetString(SERIAL_NUMBER);
			m_baudRate = connectionString.GetInt32(BAUD_RATE, 9600);
			m_readTimeout = connectionString.GetInt32(READ_TIMEOUT, 50);
			m_writeTimeout = connectionString.GetInt32(WRITE_TIMEOUT, 50);
			// Baud rate times write timeout in ms, divided by 8000, gives the bytes sendable in
			// the timeout at 8 bits per byte, and this is then halved. With the defaults, 9600 ×
			// 50 / 8000 = 60, and 60 / 2 = 30 bytes.
			m_writeSize = (m_baudRate * m_writeTimeout) / 8000 / 2;
			m_eventCharacter = (byte)connectionString.GetInt32(EVENT_CHARACTER, 126);
			m_eventCharacterEnabled = connectionString.GetBoolean(EVENT_CHARACTER_ENABLED, false);
			m_errorCharacter = (byte)connectionString.GetInt32(ERROR_CHARACTER, 0);
			m_errorCharacterEnabled = connectionString.GetBoolean(ERROR_CHARACTER_ENABLED, false);
			m_latencyTimer = (byte)connectionString.GetInt32(LATENCY_TIMER, 16);
			m_inTransferSize = (uint)connectionString.GetInt32(IN_TRANSFER_SIZE, 4096);

			// Instances are shared per serial number, so streams built for the same serial use one
			// FTUSB and its events.
			m_ftusb = FTUSB.CreateBySerialNumber(m_serialNumber);
		}

		public string SerialNumber
		{
			get
			{
				return m_serialNumber;
			}
		}

		public override void Accept()
		{
			Open();
		}

		/// <summary>
		/// Handlers are attached before the device opens so the first DataReceived from the Run
		/// thread already reaches this stream. Every setting call after Open uses the handle Open
		/// obtained and throws FTDIException on failure. The line is fixed at 8 data bits, 1 stop
		/// bit, no parity and no flow control, with DTR and RTS set.
		/// </summary>
		public override void Open()
		{
			Console.WriteLine("[FTUSBStream] Open - " + m_serialNumber);

			// setup data received event handler
			m_ftusb.DataReceived += new EventHandler(FTUSB_DataReceived);

			// setup connection lost event handler
			m_ftusb.ConnectionLost += new EventHandler(FTUSB_ConnectionLost);

			// open port
			m_ftusb.Open();
			m_ftusb.SetBaudRate((uint)m_baudRate);
			m_ftusb.SetDataCharacteristics(FTUSB.FT_DATA_BITS.FT_BITS_8, FTUSB.FT_STOP_BITS.FT_STOP_BITS_1, FTUSB.FT_PARITY.FT_PARITY_NONE);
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
		/// Errors from FTUSB.Close are only logged, so the handlers are always detached and
		/// OnClosed is always raised. Removing a new delegate works because delegates for the same
		/// method and target compare equal.
		/// </summary>
		public override void Close()
		{
			Console.WriteLine("[FTUSBStream] Close - " + m_serialNumber);

			try
			{
				m_ftusb.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine("[FTUSBStream] Error closing FTDI device ({0}). {1}", m_serialNumber, e.ToString());
			}

			// remove data received event handler
			m_ftusb.DataReceived -= new EventHandler(FTUSB_DataReceived);

			// remove connection lost event handler
			m_ftusb.ConnectionLost -= new EventHandler(FTUSB_ConnectionLost);

			OnClosed(new EventArgs());
		}

		/// <summary>
		/// Never waits for data: count is cut down to what the driver reports as queued, so a
		/// request for 100 bytes with 12 queued reads 12. Returns 0 when nothing is queued or when
		/// either driver call throws. buffer must have room from offset for the bytes returned.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			uint rxBytes = 0;
			uint bytesReturned = 0;

			try
			{
				m_ftusb.GetRxBytesAvailable(ref rxBytes);
			}
			catch
			{ 
				return 0;
			}

			if (count > (int)rxBytes)
			{
				count = (int)rxBytes;
			}

			if (count > 0)
			{
				// Reads into a temporary array because FTUSB.Read fills from index 0 and takes no
				// offset.
				byte[] data = new byte[count];

				try
				{
					m_ftusb.Read(data, (uint)count, ref bytesReturned);
				}
				catch
				{ 
					return 0;
				}

				Array.Copy(data, 0, buffer, offset, bytesReturned);
			}

			return (int)bytesReturned;
		}

		/// <summary>
		/// Sends buffer in chunks of at most m_writeSize bytes and advances by the count the driver
		/// reports as written, so a partly written chunk is resent from where it stopped. With a
		/// 30-byte chunk size, 70 bytes go out as 30, 30 and 10. A driver exception ends the write
		/// silently and leaves the rest unsent.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] data = new byte[Math.Min(m_writeSize, count)];
			uint bytesWritten = 0;
			for (uint index = 0; index < count; index += bytesWritten)
			{
				uint bytesToCopy = (uint)Math.Min(m_writeSize, count - index);
				Array.Copy(buffer, offset + index, data, 0, bytesToCopy);

				try 
				{
					m_ftusb.Write(data, bytesToCopy, ref bytesWritten);
				}
				catch
				{
					return;
				}

				if (bytesWritten == 0)
				{
					// A timed out chunk with nothing written abandons the rest of the buffer too.
					return;
				}
			}
		}

		/// <summary>
		/// Re-raises the device's event as this stream's own, with this stream as the sender.
		/// </summary>
		private void FTUSB_DataReceived(object sender, EventArgs e)
		{
			OnDataReceived(new EventArgs());
		}

		private void FTUSB_ConnectionLost(object sender, EventArgs e)
		{
			Console.WriteLine("[FTUSBStream] Connection Lost - " + m_serialNumber);

			OnConnectionLost(e);
		}
	}
}
