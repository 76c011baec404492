/*
 * Runs an AISG modem over a System.IO.Ports serial port, using the RTS and DTR lines to select the
 * interface mode and CTS for power status. The constructor configures the port and sets Normal
 * mode. Open opens the port, discards stale buffered bytes and exposes BaseStream as Stream for
 * the base class reads and writes. Data and framing-error events go to the base handlers, which
 * also stamp the last-received time used for turnaround.
 */
using System;
using System.IO.Ports;

namespace Gardezo.AisgModem
{
    public class SerialModem : AISGModem
    {
        /// <summary>
        /// This is the underlying serial port.
        /// </summary>
        protected SerialPort m_port;
        protected InterfaceMode m_mode;

        internal SerialPort Port
        {
            get
            {
                return m_port;
            }
        }

        public override InterfaceMode Mode
        {
            get
            {
                return m_mode;
            }
            set
            {
                // Normal drives RTS and DTR high, Loop12dBm drops RTS, Loop18dBm drops DTR and
                // SpectrumTest drops both. An unknown value throws before m_mode changes.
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
            
            // A threshold of one byte raises DataReceived as soon as any byte arrives. The 100 ms
            // read timeout lets the base read give up with a TimeoutException, which it ignores.
            m_port = new SerialPort(serialPortName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReceivedBytesThreshold = 1,
                DiscardNull = false,
                WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout,
                ReadTimeout = 100
            };

            m_port.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
            m_port.ErrorReceived += new SerialErrorReceivedEventHandler(OnErrorReceived);

            // Runs while the port is still closed; SerialPort keeps the RTS and DTR settings and
            // applies them when the port opens.
            Mode = InterfaceMode.Normal;
        }

        private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Only framing errors are passed on; overrun, parity and other errors are dropped.
            if (e.EventType == SerialError.Frame)
            {
                OnPortErrorReceived();
            }
        }
        
        private void OnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Note that we cannot use Port.Read() to get the data from the port in this event handler,
            // as we will cause a deadlock in Port.Close()
            OnPortDataReceived();
        }

        /// <summary>
        /// Opens and positions the port at the end of any received data.
        /// </summary>
        public override void Open()
        {
            m_port.Open();
            // Discarding both buffers means the first read sees only bytes that arrive after Open.
            m_port.DiscardOutBuffer();
            m_port.DiscardInBuffer();
            this.Stream = m_port.BaseStream;
        }

        public override void Close()
        {
            if (m_port.IsOpen)
            {
                m_port.DiscardOutBuffer();
                m_port.DiscardInBuffer();
                // Restores both lines to Normal before the port closes.
                Mode = InterfaceMode.Normal;
                m_port.Close();
            }
            // Cleared even if the port was never open, so the base Write does nothing afterwards.
            this.Stream = null;
        }

        public override bool PowerGood
        {
            get
            {
                // Inverted: power is reported good while CTS is not asserted.
                return !m_port.CtsHolding;
            }
        }
    }
}
