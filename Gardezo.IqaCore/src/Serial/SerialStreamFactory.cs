using System;
using System.IO.Ports;
using Gardezo.Platform.Protoman;

namespace Gardezo.Serial
{
    /// <summary>
    /// Creates SerialStream instances from "PortName=...;BaudRate=..." connection strings; like the
    /// PDP factory it has no discovery, so the discovery methods do nothing.
    /// </summary>
    public class SerialStreamFactory : StreamFactory
    {
        public SerialStreamFactory(string name) : base(name)
        { }

        public override void StartDiscovery()
        { }

        public override void StopDiscovery()
        { }

        public override bool RemoveDiscoveredDevice(string connectionString)
        {
            return true;
        }

        public override Stream Create(string connectionString)
        {
            return new SerialStream(connectionString);
        }
    }

    /// <summary>
    /// A ProtoMan stream over a serial port. Read returns only the bytes already received, so it
    /// never blocks the link's loop.
    /// </summary>
    public class SerialStream : Stream
    {
        private readonly SerialPort m_port;

        public SerialStream(string connectionString)
        {
            m_port = new SerialPort(connectionString.GetString("PortName"), connectionString.GetInt32("BaudRate", 115200));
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
