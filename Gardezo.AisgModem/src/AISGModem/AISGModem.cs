/*
 * Defines the interface modes a modem can be switched into and an abstract modem base. The base
 * exposes a byte Stream that each subclass sets in Open, and raises DataAvailable or ReceiveError
 * when a subclass reports incoming data or a receive error.
 */
using System.IO;

namespace Gardezo.AISGModem
{
    public enum InterfaceMode
    {
        Normal,
        Loop12dBm,
        Loop18dBm,
        SpectrumTest
    }

    public abstract class AISGModem
    {
        public delegate void DataAvailableHandler(AISGModem sender);
        public delegate void ReceiveErrorDelegate();
        public event DataAvailableHandler DataAvailable;
        public event ReceiveErrorDelegate ReceiveError;

        public Stream Stream { get; protected set; }

        protected void FireDataAvailable()
        {
            if (DataAvailable != null)
            {
                DataAvailable(this);
            }
        }
        protected void FireErrorReceived()
        {
            if (ReceiveError != null)
            {
                ReceiveError();
            }
        }
        public abstract void Open();
        public abstract void Close();

        /// <summary>
        /// Writes numberToSend copies of data to Stream in one call and returns true; for example,
        /// data 0x7E with numberToSend 3 writes 7E 7E 7E. Stream must already be set by Open.
        /// </summary>
        public bool FillTxBuffer(byte data, int fillIfBufferLessThan, int numberToSend)
        {
            byte[] outputData = new byte[numberToSend];

            for (int i = 0; i < outputData.Length; i++)
            {
                outputData[i] = data;
            }
            Stream.Write(outputData, 0, outputData.Length);
            return true;
        }

        public abstract InterfaceMode Mode { get; set; }
        public abstract bool PowerGood { get; }
    }
}
