/*
 * Runs an AISG modem on a USB device opened by serial number through FTUSB, with CBUS pins
 * switching two DC supply outputs and reading an over-current input. Open creates and configures
 * the port at 9600 baud, 8N1, no flow control. It hooks polling and data events, writes the pin
 * state and wraps the device in a stream. Close undoes this only while a stream exists. Polling
 * checks the over-current pin, and the DCActive setters change m_dcEnabled, which UpdateIO turns
 * into pin levels.
 */
using System;
using Gardezo.FtdiSharp;

namespace Gardezo.AisgModem
{
	public class IBAModem : AISGModem 
	{
		public const uint VID = 0x2159;
		public const uint PID = 0x0007;

		/// <summary>
		/// VID goes in the high 16 bits and PID in the low 16: (0x2159 &lt;&lt; 16) | 0x0007 =
		/// 0x21590007.
		/// </summary>
		public const int DEVICE_ID = (int)((VID << 16) | PID);

		private FTUSB m_port;
		private readonly string m_serialNumber;
		private Channel m_dcEnabled;

		/// <summary>
		/// In CBUS bit-bang mode the upper nibble sets pin directions and the lower nibble their
		/// levels. So 0x30 makes the first two CBUS pins outputs, EN1 and EN2, and leaves the OC
		/// pin an input.
		/// </summary>
		private const byte CBUS_IO_MASK = 0x30;

		private const byte CBUS_EN1_PIN = 0x01;
		private const byte CBUS_EN2_PIN = 0x02;
		private const byte CBUS_OC_PIN  = 0x08;


		public event EventHandler PowerStateChanged;
		public event EventHandler OverCurrentStateChanged;

		internal FTUSB Port { 
			get { 
				return m_port; 
			} 
		}

		public string SerialNumber { 
			get { 
				return m_serialNumber; 
			} 
		}

		/// <summary>
		/// An over-current switches both DC outputs off before listeners are told. Clearing the
		/// over-current does not switch them back on.
		/// </summary>
		void FireOverCurrentStateChanged()
		{
			if (OverCurrent)
			{
				m_dcEnabled = Channel.None;
				UpdateIO();
			}
			OverCurrentStateChanged?.Invoke(this, null);
		}

		public IBAModem(string serialNumber) 
		{
			m_serialNumber = serialNumber;
			m_dcEnabled = Channel.None;
			OverCurrent = false;
		}

		/// <summary>
		/// Runs on each polling tick, every 100 ms as set in Open. Any exception is swallowed, so a
		/// failed read leaves OverCurrent unchanged until the next tick.
		/// </summary>
		void OnPollingEvent(FTUSB source)
		{
			if (!m_port.IsOpen())
				return;

			try
			{
				// The OC pin reads low while an over-current is present.
				bool overCurrentState = (m_port.GetBitMode(CBUS_IO_MASK) & CBUS_OC_PIN) == 0;
				if (overCurrentState != OverCurrent)
				{
					OverCurrent = overCurrentState;
					FireOverCurrentStateChanged();
				}
			}
			catch
			{
				// Ignore exceptions (e.g. error timeout)
			}
			
		}

		private void OnDataReceived(object sender, EventArgs e)
		{
			OnPortDataReceived();
		}

		public override void Open() 
		{
			m_port = FTUSB.CreateBySerialNumber(m_serialNumber);
			m_port.Open(1000);

			m_port.SetBaudRate(9600);
			m_port.SetDataCharacteristics(FTUSB.FT_DATA_BITS.FT_BITS_8, FTUSB.FT_STOP_BITS.FT_STOP_BITS_1, FTUSB.FT_PARITY.FT_PARITY_NONE);
			m_port.SetFlowControl(FTUSB.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);

			m_port.PollingEvent += OnPollingEvent;
			m_port.DataReceived += OnDataReceived;

			// Set after both handlers are attached, so the first tick already reaches
			// OnPollingEvent.
			m_port.PollingPeriodMS = 100;

			UpdateIO();

			// If we haven't already completed a Start, start the port running.
			if (Stream == null)
			{
				// The stream is created only once; a second Open while a stream exists leaves it
				// in place.
				m_port.SetTimeouts(100,100);
				Stream = new FTDIStream(m_port);
			}
		}

		public override void Close()
		{
			// Does nothing without a stream, so calling Close twice is harmless.
			if (Stream != null)
			{
				// The stream is disposed before the port it wraps is closed.
				Stream.Dispose();
				Stream = null;

				m_port.PollingEvent -= OnPollingEvent;
				m_port.DataReceived -= OnDataReceived;
				m_port.Close();
				m_port = null;
			}
		}

		public override InterfaceMode Mode { get; set; }

		public override bool PowerGood {
			get {
				return false;
			}
		}

		private void UpdateIO()
		{
			// Starting from the mask keeps the pin directions, and each enabled channel adds its
			// level bit. With both channels enabled the value is 0x33.
			byte ioMap = CBUS_IO_MASK;
			if ((m_dcEnabled & Channel.RS485) == Channel.RS485)
				ioMap |= CBUS_EN1_PIN;
			if ((m_dcEnabled & Channel.RF) == Channel.RF)
				ioMap |= CBUS_EN2_PIN;

			m_port.SetBitMode(ioMap, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG); 

			PowerStateChanged?.Invoke(this, null);
		}

		public bool DCActive_RS485
		{
			get
			{
				return (m_dcEnabled & Channel.RS485) == Channel.RS485;
			}
			set
			{
				// Rewrites the pins and raises PowerStateChanged only when the flags actually
				// change.
				Channel nextState = m_dcEnabled;
				if (value)
				{
					nextState |= Channel.RS485;
				}
				else
				{
					nextState &= ~Channel.RS485;
				}
				if (nextState != m_dcEnabled)
				{
					m_dcEnabled = nextState;
					UpdateIO();
				}
			}
		}

		public bool DCActive_RF
		{
			get
			{
				return (m_dcEnabled & Channel.RF) == Channel.RF;
			}
			set
			{				
				Channel nextState = m_dcEnabled;
				if (value)
				{
					nextState |= Channel.RF;
				}
				else
				{
					nextState &= ~Channel.RF;
				}
				if (nextState != m_dcEnabled)
				{
					m_dcEnabled = nextState;
					UpdateIO();
				}
			}
		}

		public bool OverCurrent { get; private set; }

		[Flags]
		private enum Channel
		{
			None = 0x00,
			RS485 = 0x01,
			RF = 0x02,
			All = (RS485 | RF)
		}
	}
}
