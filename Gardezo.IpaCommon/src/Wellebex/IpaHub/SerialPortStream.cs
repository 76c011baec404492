/*
 * Adapts SerialPort to ISerialStream with fixed 8 data bits, no parity, one stop bit and no
 * handshaking. Port name and baud rate are kept in properties and copied to the port only in Open,
 * so changes made while open apply only after Close and a new Open. Arriving data is signalled
 * through DataReceived and fetched with Read.
 */
using System;
using System.IO.Ports;

namespace Wellebex.IpaHub
{
    public class SerialPortStream : ISerialStream
    {
        private const int DEFAULT_BAUD_RATE = 9600;

        private SerialPort m_serialPort;

        public SerialPortStream(string portName, int baudRate = DEFAULT_BAUD_RATE)
        {
            this.PortName = portName;
            this.BaudRate = baudRate;

            this.m_serialPort = new SerialPort
            {
                Handshake = Handshake.None,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
            };

            // Handlers are attached once here, so they stay in place across repeated Open and
            // Close calls on the same SerialPort.
            this.m_serialPort.DataReceived += this.OnSerialPortDataReceived;
            this.m_serialPort.ErrorReceived += this.OnSerialPortErrorReceived;
        }

        public event EventHandler DataReceived;
        
        public string PortName { get; set; }
        public int BaudRate { get; set; }

        public void Open()
        {
            this.m_serialPort.PortName = this.PortName;
            this.m_serialPort.BaudRate = this.BaudRate;

            this.m_serialPort.Open();
        }

        public void Close()
        {
            try
            {
                if (this.m_serialPort.IsOpen)
                {
                    this.m_serialPort.Close();
                }
            }
            catch (Exception error)
            {
                // Close failures are only written to the console and do not reach the caller.
                Console.WriteLine(string.Format("[SerialPortStream] Close Error: {0}", error));
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // Clamping to BytesToRead limits the read to bytes already buffered. Any
                // exception, such as reading a closed port, is returned as 0 bytes.
                count = Math.Min(count, this.m_serialPort.BytesToRead);

                return this.m_serialPort.Read(buffer, offset, count);
            }
            catch (Exception)
            {
                return 0;
            }            
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // Unlike Read, write errors propagate to the caller.
            this.m_serialPort.Write(buffer, offset, count);
        }
        
        private void OnSerialPortDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            // Forwards the event without its details. SerialPort raises DataReceived on a
            // secondary thread, so the handlers run there.
            this.DataReceived?.Invoke(this, EventArgs.Empty);
        }

        private void OnSerialPortErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            Console.WriteLine(string.Format("[SerialPortStream] Error: {0}", e.EventType));
        }
    }
}
