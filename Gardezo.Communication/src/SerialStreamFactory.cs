using System;
using System.IO.Ports;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    /// <summary>
    /// Creates serial port streams from "PortName=...;BaudRate=..." connection parameters. Like the
    /// PDP factory it has no discovery: the discovery methods only toggle the flag.
    /// </summary>
    public class SerialStreamFactory : AbstractStreamFactory
    {
        public const string DEFAULT_NAME = "serial";

        private int m_baudRate;

        /// <summary>
        /// A baud rate of zero or less leaves the rate to the connection parameters.
        /// </summary>
        public SerialStreamFactory(string name = DEFAULT_NAME, int baudRate = -1) : base(name)
        {
            m_baudRate = baudRate;
        }

        public override void StartDiscovery()
        {
            Discovering = true;
        }

        public override void StopDiscovery()
        {
            Discovering = false;
        }

        public override Stream Create(ConnectionParameters parameters)
        {
            return new SerialStream(parameters, m_baudRate);
        }
    }

    /// <summary>
    /// A stream over a serial port. Read returns only the bytes already received, so it never
    /// blocks.
    /// </summary>
    public class SerialStream : Stream
    {
        private readonly SerialPort m_port;

        public SerialStream(ConnectionParameters parameters, int baudRate)
        {
            Tag = "Serial";
            m_port = new SerialPort(parameters.GetString("PortName", false, null),
                parameters.GetInt32("BaudRate", true, baudRate > 0 ? baudRate : 115200));
            m_port.DataReceived += (sender, e) => OnDataReceived(EventArgs.Empty);
        }

        /// <summary>
        /// A serial line has no listener side: accepting opens the port like Open.
        /// </summary>
        public override void Accept()
        {
            Open();
        }

        public override void Open()
        {
            Log("Open {0}", m_port.PortName);
            if (!m_port.IsOpen)
            {
                m_port.Open();
            }
        }

        public override bool IsOpen()
        {
            return m_port.IsOpen;
        }

        public override void Close()
        {
            if (m_port.IsOpen)
            {
                m_port.Close();
                OnClosed(EventArgs.Empty);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int available = m_port.BytesToRead;
            if (available == 0)
            {
                return 0;
            }
            return m_port.Read(buffer, offset, Math.Min(available, count));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_port.Write(buffer, offset, count);
        }
    }
}
