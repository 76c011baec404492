using System;
using System.IO;

namespace Gardezo.AisgModem
{
    public enum InterfaceMode
    {
        Normal = 0,
        Loop12dBm,
        Loop18dBm,
        SpectrumTest
    }

    /// <summary>
    /// Base for modem transports. Subclasses set Stream on Open and clear it on Close, and Write
    /// quietly does nothing while Stream is null.
    /// </summary>
    public abstract class AISGModem
    {        
        public abstract void Open();
        public abstract void Close();
        public abstract InterfaceMode Mode { get; set; }
        public abstract bool PowerGood { get; }
     
        public event DataReceivedDelegate DataReceived;
        public event ReceiveFramingErrorDelegate ReceiveFramingError;
        public event DataTransmittedDelegate DataTransmitted;

        public Stream Stream { get; protected set; }
        
        private readonly object m_lock = new object();
        /// <summary>
        /// Starts at construction time, so the first Write after creating the modem may wait up to
        /// 4 ms.
        /// </summary>
        private DateTime m_lastReceived = DateTime.Now;

        protected AISGModem() { }

        protected void OnPortDataReceived()
        {
            //Note that we cannot use Port.Read() to get the data from the port in this event handler, as we will cause a deadlock in Port.Close()
            try
            {
                byte[] data = new byte[1024];
                // A single read of up to 1024 bytes. Any bytes left over are picked up on a later
                // data-received notification.
                int dataLength = Stream.Read(data, 0, data.Length);
                if (dataLength > 0)
                {
                    lock (m_lock)
                        m_lastReceived = DateTime.Now;
                    // Handlers get the whole 1024-byte buffer and must use only the first
                    // dataLength bytes.
                    DataReceived?.Invoke(data, dataLength);
                }
            }
            catch (TimeoutException)
            {
                //Ignore port data read timeout
            }
            catch (IOException)
            {
                //Ignore IO error which may occur if port is closed when waiting for read completion.
            }
            catch (Exception ex)
            {
                Console.WriteLine("OnPortDataReceived() exception: " + ex.ToString());
            }
        }

        protected void OnPortErrorReceived()
        {
            // A framing error still means the line was active, so it restarts the turnaround timer
            // just like received data.
            lock (m_lock)
                m_lastReceived = DateTime.Now;
            ReceiveFramingError?.Invoke();
        }

        /// <summary>
        /// Writes data to the port
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
            if (Stream != null)
            {
                TimeSpan timeSinceLastReceived;
                lock (m_lock)
                    timeSinceLastReceived = DateTime.Now - m_lastReceived;

                // Allow for turnaround time before transmitting
                if (timeSinceLastReceived.TotalMilliseconds < 0.5d + 3.5d)
                {
                    // Thread.Sleep takes whole milliseconds, so the wait is rounded up. The gap is
                    // never shorter than 4 ms, though it can be up to about 1 ms longer.
                    System.Threading.Thread.Sleep((int)Math.Ceiling(4.0d - timeSinceLastReceived.TotalMilliseconds));
                }

                Stream.Write(data, 0, data.Length);
                // Flush runs before DataTransmitted, so subscribers are notified only after the
                // write has been handed to the stream.
                Stream.Flush();
                DataTransmitted?.Invoke(data);
            }
        }

        /// <summary>
        /// Check the number of pending bytes in the transmit buffer and if less than
        /// fillIfBufferLessThan, send numberToSend instances of data.
        /// </summary>
        /// <param name="data">The byte to write out.</param>
        /// <param name="fillIfBufferLessThan">When the remanining byte count in the transmit buffer drops below this figure, stuff data into the buffer.</param>
        /// <param name="numberToSend">The number of instances of this byte to put in the queue.</param>
        /// <returns>If data has also been written to the port.</returns>
        public bool FillTxBuffer(byte data, int fillIfBufferLessThan, int numberToSend)
        {
            // Only SerialModem exposes a pending-output byte count, so every other subclass throws
            // here.
            int txBufferBytes;

            if (this is SerialModem)
            {
                txBufferBytes = (this as SerialModem).Port.BytesToWrite;
            }
            else
            {
                throw new Exception(this.GetType().Name + " does not support FillTxBuffer operation");
            }

            if (txBufferBytes < fillIfBufferLessThan)
            {
                byte[] b = new byte[numberToSend];
                for (int i = 0; i < b.Length; i++)
                {
                    b[i] = data;
                }
                // Unlike Write, this skips the turnaround wait and the DataTransmitted event.
                Stream.Write(b, 0, b.Length);
                return true;
            }

            return false;
        }

        public delegate void DataReceivedDelegate(byte[] data, int dataLength);
        public delegate void ReceiveFramingErrorDelegate();
        public delegate void DataTransmittedDelegate(byte[] data);
    }
}
