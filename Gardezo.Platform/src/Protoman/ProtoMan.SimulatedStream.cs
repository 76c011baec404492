/*
 * Connects two streams in one process through shared memory buffers. A server's Accept registers a
 * fresh Socket under its Host in a static table. A client with the same Host calls Open, takes
 * that Socket out of the table and marks it connected, which opens both ends at once. Each Socket
 * holds two ring buffers, and the mode decides which one a side reads and which it writes. Every
 * write raises DataReceived on the reading end, on the writer's thread.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform.ProtoMan
{
    public class SimulatedStream : Stream
    {
        private string m_host;
        private Mode m_mode;
        private Socket m_socket = null;
        /// <summary>
        /// Static, so every instance in the process shares it. Its keys are hosts whose server
        /// still waits for a client, and every access locks on the dictionary itself.
        /// </summary>
        private static Dictionary<string, Socket> m_discoverable = new Dictionary<string, Socket>();
        private bool m_connecting;

        private enum Mode
        {
            Server,
            Client
        }

        private class RingBufferStream
        {
            public event EventHandler DataReceived;

            public int Count
            {
                get { return m_buffer.Count; }
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                lock (m_buffer)
                {
                    m_buffer.WriteFrom(buffer, offset, count);
                }
                // Raised outside the lock, so handlers that read this buffer do not keep other
                // writers waiting.
                DataReceived?.Invoke(this, EventArgs.Empty);
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                lock (m_buffer)
                {
                    return m_buffer.ReadTo(buffer, offset, count);
                }
            }

            private RingBuffer<byte> m_buffer = new RingBuffer<byte>();
        }

        private class Socket
        {
            private bool m_connected;

            public bool Connected()
            {
                return m_connected;
            }

            public void Connect()
            {
                m_connected = true;
            }

            public RingBufferStream GetReadStream(Mode mode)
            {
                // The server reads the up buffer and writes the down one, and the client does the
                // reverse; this is how each end reads the other's writes.
                return mode == Mode.Server ? m_upStream : m_downStream;
            }

            public RingBufferStream GetWriteStream(Mode mode)
            {
                return mode == Mode.Server ? m_downStream : m_upStream;
            }

            private RingBufferStream m_upStream = new RingBufferStream();
            private RingBufferStream m_downStream = new RingBufferStream();
        }

        public SimulatedStream(ConnectionParameters connectionParameters)
        {
            m_host = connectionParameters.GetString("Host", false, null);
        }

        public static List<string> GetDiscoverableHosts()
        {
            lock (m_discoverable)
            {
                return new List<string>(m_discoverable.Keys);
            }
        }

        public override void Accept()
        {
            if (IsOpen()) return;
            m_mode = Mode.Server;
            Tag = "Server";
            lock (m_discoverable)
            {
                // If the host already has an entry, no socket is created. A stream calling Accept
                // again before a client arrives therefore leaves its existing entry in place.
                if (!m_discoverable.ContainsKey(m_host))
                {
                    m_socket = new Socket();
                    m_discoverable.Add(m_host, m_socket);
                    // Subscribing before any client exists means the first bytes a client writes
                    // already raise this stream's DataReceived.
                    m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
                }
            }
        }

        public override void Open()
        {
            if (IsOpen()) return;
            m_mode = Mode.Client;
            Tag = "Client";
            lock (m_discoverable)
            {
                if (m_discoverable.TryGetValue(m_host, out m_socket))
                {
                    m_connecting = false;
                    m_socket.Connect();
                    m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
                    // Removing the entry pairs one client with each server: a second Open on the
                    // same host finds nothing and stays closed.
                    m_discoverable.Remove(m_host);
                }
            }
        }

        private void OnDataReceived(object sender, EventArgs args)
        {
            OnDataReceived(args);
        }

        public override bool IsOpen()
        {
            // A server reports closed until a client connects, because the connected flag lives on
            // the shared Socket.
            return m_socket != null && m_socket.Connected();
        }

        public override void Close()
        {
            if (m_connecting) m_connecting = false;
            if (m_socket != null)
            {
                if (m_mode == Mode.Server)
                {
                    lock (m_discoverable)
                    {
                        Socket waiting;
                        // The entry is removed only while it is still this server's own waiting
                        // socket, so another server registered later on the same host keeps its
                        // entry.
                        if (m_discoverable.TryGetValue(m_host, out waiting) && waiting == m_socket)
                            m_discoverable.Remove(m_host);
                    }
                }
                m_socket.GetReadStream(m_mode).DataReceived -= OnDataReceived;
            }
            m_socket = null;
            OnClosed(EventArgs.Empty);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!IsOpen()) throw new InvalidOperationException("Attempted to read from a closed connection.");
            try
            {
                var result = m_socket.GetReadStream(m_mode).Read(buffer, offset, count);
                Log("Read {0} bytes", result);
                return result;
            }
            catch (Exception exception)
            {
                // Failures are logged and reported as zero bytes read, not thrown; only a closed
                // stream throws.
                Log("Error reading data - '{0}'", exception.Message);
            }

            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen()) throw new InvalidOperationException("Attempted to write to a closed connection.");
            try
            {
                m_socket.GetWriteStream(m_mode).Write(buffer, offset, count);
                Log("Write {0}", count);
            }
            catch (Exception exception)
            {
                Log("Error writing data - '{0}'", exception.Message);
            }
        }
    }
}
