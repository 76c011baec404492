/*
 * Implements the modem over a System.IO.Ports serial port. Its RTS and DTR lines select the
 * interface mode, and its CTS line reports power. The constructor configures the port and selects
 * Normal mode without opening it. Open then exposes the port's BaseStream as Stream, and the
 * port's data and error events are forwarded to the base class events.
 */
using System;
using System.IO.Ports;

namespace Gardezo.AISGModem
{
    public class SerialModem : AISGModem
    {
        protected SerialPort m_port;
        protected InterfaceMode m_mode;

        public override InterfaceMode Mode
        {
            get { return m_mode; }
            set
            {
                // Normal asserts both RTS and DTR, SpectrumTest releases both, and each loop mode
                // asserts one of them. m_mode is stored only after the lines are set, so an
                // unknown value throws and leaves the mode unchanged.
                switch (value)
                {
                    case InterfaceMode.Normal:
                        m_port.RtsEnable = true;
                        m_port.DtrEnable = true;
                        break;
                    case InterfaceMode.Loop12dBm:
                        m_port.RtsEnable = false;
                        m_port.DtrEnable = true;
                        break;
                    case InterfaceMode.Loop18dBm:
                        m_port.RtsEnable = true;
                        m_port.DtrEnable = false;
                        break;
                    case InterfaceMode.SpectrumTest:
                        m_port.RtsEnable = false;
                        m_port.DtrEnable = false;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Unimplemented mode: " + value.ToString());
                }
                m_mode = value;
            }
        }

        public SerialModem(string serialPortName, int baudRate = 9600)
        {
            m_port = new SerialPort(serialPortName, baudRate, Parity.None, 8, StopBits.One);
            m_port.Handshake = Handshake.None;
            // DataReceived is raised once at least four bytes are buffered. Reads time out after
            // 100 ms, and writes wait without limit.
            m_port.ReceivedBytesThreshold = 4;
            m_port.DiscardNull = false;
            m_port.WriteTimeout = SerialPort.InfiniteTimeout;
            m_port.ReadTimeout = 100;
            m_port.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
            m_port.ErrorReceived += new SerialErrorReceivedEventHandler(OnErrorReceived);
            Mode = InterfaceMode.Normal;
        }

        void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            FireErrorReceived();
        }

        void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            FireDataAvailable();
        }

        public override void Open()
        {
            m_port.Open();
            // Clears bytes left in the driver buffers so the first read sees only new data.
            m_port.DiscardInBuffer();
            m_port.DiscardOutBuffer();
            Stream = m_port.BaseStream;
        }

        public override void Close()
        {
            if (m_port.IsOpen)
            {
                // The lines return to Normal before the port closes. Stream is cleared even if the
                // port was never opened.
                Mode = InterfaceMode.Normal;
                m_port.Close();
            }
            Stream = null;
        }

        public override bool PowerGood
        {
            get
            {
                return m_port.CtsHolding;
            }
        }
    }
}
