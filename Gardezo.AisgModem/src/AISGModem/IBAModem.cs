/*
 * Drives a USB modem through an FTUSB device found by its serial number. Open sets the port to
 * 9600 baud 8N1 with no flow control, hooks its receive and 100 ms polling events, and wraps it in
 * an FTDIStream. Two DC supply outputs, RS485 and RF, are kept as flags in m_dcEnabled; UpdateIO
 * writes them to the CBUS pins and raises PowerStateChanged. Each poll reads the over-current pin,
 * and when over-current appears both outputs are switched off before OverCurrentStateChanged is
 * raised. Open must run before the DC properties are set, because UpdateIO uses the port.
 */
using Gardezo.FtdiSharp;
using System;
namespace Gardezo.AISGModem
{
    public class IBAModem : AISGModem
    {
        public event EventHandler PowerStateChanged;
        public event EventHandler OverCurrentStateChanged;

        public const uint VID = 0x2159;
        public const uint PID = 0x0007;
        public const int DEVICE_ID = 0x21590007;

        [Flags]
        enum Channel
        {
            None = 0,
            RS485 = 1,
            RF = 2,
            All = RS485 | RF
        }
        /// <summary>
        /// In CBUS bit-bang mode the upper nibble of the value selects which pins are outputs and
        /// the lower nibble sets their levels. So 0x30 makes the two enable pins outputs, while the
        /// over-current pin 0x08 stays an input.
        /// </summary>
        const byte CBUS_IO_MASK = 0x30;
        const byte CBUS_EN1_PIN = 0x01;
        const byte CBUS_EN2_PIN = 0x02;
        const byte CBUS_OC_PIN = 0x08;

        private Channel m_dcEnabled;

        private void FireOverCurrentStateChanged()
        {
            // When over-current starts, both outputs are cleared and written to the pins. When it
            // ends, they stay off until they are set again.
            if (OverCurrent)
            {
                m_dcEnabled = Channel.None;
                UpdateIO();
            }
            if (OverCurrentStateChanged != null)
            {
                OverCurrentStateChanged(this, null);
            }
        }

        private FTUSB m_port;

        private string m_serialNumber;
        public string SerialNumber
        {
            get { return m_serialNumber; }
        }

        public IBAModem(string serialNumber)
        {
            m_serialNumber = serialNumber;
            m_dcEnabled = Channel.None;
            OverCurrent = false;
        }

        void OnPollingEvent(FTUSB source)
        {
            if (!m_port.IsOpen())
            {
                return;
            }
            try
            {
                // The over-current pin reads low while over-current is present. Any exception from
                // the read is caught, which leaves the state unchanged until a later poll.
                bool OverCurrentPresent = ((m_port.GetBitMode(CBUS_IO_MASK) & CBUS_OC_PIN) == 0);
                if (OverCurrentPresent != OverCurrent)
                {
                    OverCurrent = OverCurrentPresent;
                    FireOverCurrentStateChanged();
                }
            }
            catch
            {
            }
        }

        void OnDataReceived(object sender, EventArgs e)
        {
            FireDataAvailable();
        }

        public override void Open()
        {
            m_port = FTUSB.CreateBySerialNumber(m_serialNumber);
            m_port.Open(1000);
            m_port.SetBaudRate(9600);
            m_port.SetDataCharacteristics(FTUSB.FT_DATA_BITS.FT_BITS_8, FTUSB.FT_STOP_BITS.FT_STOP_BITS_1, FTUSB.FT_PARITY.FT_PARITY_NONE);
            m_port.SetFlowControl(FTUSB.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
            m_port.PollingEvent += new FTUSB.PollingEventHandler(OnPollingEvent);
            m_port.DataReceived += new EventHandler(OnDataReceived);
            m_port.PollingPeriodMS = 100;
            // Writes the current enable flags, which are all off after construction, so the pins
            // match m_dcEnabled from the start.
            UpdateIO();
            // The stream and its 100 ms timeouts are set up only when no stream exists; Close
            // clears it.
            if (Stream == null)
            {
                m_port.SetTimeouts(100, 100);
                Stream = new FTDIStream(m_port);
            }
        }

        public override void Close()
        {
            if (Stream != null)
            {
                Stream.Dispose();
                Stream = null;
                m_port.PollingEvent -= OnPollingEvent;
                m_port.Close();
                m_port = null;
            }
        }

        public override InterfaceMode Mode { get; set; }

        public override bool PowerGood
        {
            get
            {
                return false;
            }
        }

        void UpdateIO()
        {
            // Example: RS485 alone gives 0x31, both channels give 0x33, and none gives 0x30.
            // PowerStateChanged is raised on every call, whether or not the pins changed.
            byte cbusMask = CBUS_IO_MASK;
            if ((m_dcEnabled & Channel.RS485) == Channel.RS485)
            {
                cbusMask |= CBUS_EN1_PIN;
            }
            if ((m_dcEnabled & Channel.RF) == Channel.RF)
            {
                cbusMask |= CBUS_EN2_PIN;
            }
            m_port.SetBitMode(cbusMask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
            if (PowerStateChanged != null)
            {
                PowerStateChanged(this, null);
            }
        }

        public bool DCActive_RS485
        {
            get
            {
                return (m_dcEnabled & Channel.RS485) == Channel.RS485;
            }
            set
            {
                Channel fullUpdateMask = m_dcEnabled;
                if (value)
                {
                    fullUpdateMask |= Channel.RS485;
                }
                else
                {
                    fullUpdateMask &= ~Channel.RS485;
                }
                // UpdateIO runs, and so PowerStateChanged is raised, only when the flag actually
                // changes.
                if (fullUpdateMask != m_dcEnabled)
                {
                    m_dcEnabled = fullUpdateMask;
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
                Channel fullUpdateMask = m_dcEnabled;
                if (value)
                {
                    fullUpdateMask |= Channel.RF;
                }
                else
                {
                    fullUpdateMask &= ~Channel.RF;
                }
                if (fullUpdateMask != m_dcEnabled)
                {
                    m_dcEnabled = fullUpdateMask;
                    UpdateIO();
                }
            }
        }

        public bool OverCurrent { get; private set; }
    }
}
