using System;
using System.Text;
using System.IO;

namespace Gardezo.AisgLibrary.Aisg11
{
    /// <summary>
    /// Object of this type represents a pure AISG 1.1 protocol implementation.
    /// </summary>
    public abstract class AISG11Protocol : AISG11Transport
    {
        /// <summary>
        /// Provides the AISG standard version.
        /// </summary>
        public const byte AISG_VERSION = 0x01;

        MemoryStream _ReceiveBuffer = new MemoryStream();
        MemoryStream _SendBuffer = new MemoryStream();

        /// <summary>
        /// Constructor providing the variables needed for an 
        /// AISG 1.1 communication platform.
        /// </summary>
        /// <param name="uniqueIdentifier">The 6 byte unique identifier from the device.</param>
        /// <param name="address">The device address.</param>
        public AISG11Protocol(AISGLog log, byte[] uniqueIdentifier, byte address)
            : base(log, uniqueIdentifier, address)
        {

        }

        public AISG11Protocol(AISGLog log, string vendorCode, string serialNumber, byte address)
            : base(log, vendorCode, serialNumber, address)
        {

        }

        /// <summary>
        /// This method is called when a new message is received from the
        /// AISG 1.1 Modem.
        /// </summary>
        /// <param name="data">The data bytes that make up this message.</param>
        protected override void OnMessageReceived(byte[] data)
        {
            // The receive buffer is reused for every message; resetting position and length drops
            // the previous message so reads start fresh.
            _ReceiveBuffer.Position = 0;
            _ReceiveBuffer.SetLength(data.Length);
            _ReceiveBuffer.Write(data, 0, data.Length);
            _ReceiveBuffer.Position = 0;
            // Skips the version byte so the next byte read is the message type; field reads then
            // continue from the third byte onward.
            _ReceiveBuffer.ReadByte();
            var messageType = (byte)_ReceiveBuffer.ReadByte();
            OnMessageReceived(messageType);
        }

        /// <summary>
        /// Calls to write bytes or chars after this call will form part of 
        /// the physical layer message payload.
        /// </summary>
        protected void WriteVendorCommandBegin()
        {
            WriteMessageBegin((byte)AISG11Command.VendorCommand);

            // Only the first two ASCII bytes of the vendor code are sent, so VendorCode must be at
            // least two characters or indexing fails.
            var bytes = Encoding.ASCII.GetBytes(VendorCode);
            _SendBuffer.WriteByte(bytes[0]);
            _SendBuffer.WriteByte(bytes[1]);
        }

        /// <summary>
        /// Complete the overall physical layer message.
        /// </summary>
        protected void WriteVendorCommandEnd()
        {
            WriteMessageEnd();
        }
        /// <summary>
        /// Calls to write bytes or chars after this call will form part of 
        /// the physical layer message payload.
        /// </summary>
        protected void WriteMessageBegin(byte id)
        {
            // The third and fourth bytes are reserved for the length of the payload once the
            // end has been called. The first byte is the version, the second the message id.
            _SendBuffer.Position = 0;
            // Truncating to four bytes discards any payload left from the previous message before
            // the header is rewritten.
            _SendBuffer.SetLength(4);
            _SendBuffer.Write(new byte[] { AISG_VERSION, id, 0, 0 }, 0, 4);
        }
        /// <summary>
        /// Complete the overall physical layer message.
        /// </summary>
        protected void WriteMessageEnd()
        {
            // Seeks back to the two reserved length bytes; the buffer length is unchanged, so the
            // payload written after them stays in place.
            _SendBuffer.Position = 2;
            // Length counts payload only, excluding the four header bytes. For example, a 7 byte
            // buffer gives a length of 3, written as 0x03 0x00.
            var length = _SendBuffer.Length - 4;

            // Length goes out low byte first. Payloads over 65535 bytes lose their upper bits
            // here.
            _SendBuffer.WriteByte((byte)(length));
            _SendBuffer.WriteByte((byte)(length >> 8));

            var message = _SendBuffer.ToArray();

            SendMessage(message);
        }
        /// <summary>
        /// Write a length prefixed ASCII string to the message.
        /// </summary>
        protected void WriteString(string value)
        {

            // The prefix is the character count, which equals the byte count only for ASCII text;
            // non-ASCII characters are encoded as single replacement bytes.
            _SendBuffer.WriteByte((byte)(value.Length));
            _SendBuffer.WriteByte((byte)(value.Length >> 8));

            var bytes = Encoding.ASCII.GetBytes(value);
            _SendBuffer.Write(bytes, 0, bytes.Length);
        }
        protected void WriteBool(bool value)
        {
            _SendBuffer.WriteByte((byte)(value ? 1 : 0));
        }

        protected void WriteByte(byte value)
        {
            _SendBuffer.WriteByte(value);
        }

        protected void WriteInt16(short value)
        {
            // Little-endian, matching the length fields and the receive-side decoding.
            _SendBuffer.WriteByte((byte)(value));
            _SendBuffer.WriteByte((byte)(value >> 8));
        }

        protected void WriteUInt16(ushort value)
        {
            _SendBuffer.WriteByte((byte)(value));
            _SendBuffer.WriteByte((byte)(value >> 8));
        }

        
        protected long BytesRemaining
        {
            get
            {
                // Everything left unread in the current received message; each typed read checks
                // it first so a short message throws instead of returning partial data.
                return _ReceiveBuffer.Length - _ReceiveBuffer.Position;
            }
        }

        /// <summary>
        /// Read a length prefixed ASCII string from the message.
        /// </summary>
        protected string ReadString()
        {
            if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

            // Little-endian 16-bit length prefix, so the largest string is 65535 bytes.
            var length = _ReceiveBuffer.ReadByte() + (_ReceiveBuffer.ReadByte() << 8);

            return ReadString(length);
        }
        
        protected string ReadString(int length)
        {
            if (BytesRemaining < length) throw new Exception("Not enough bytes remaining.");

            var buffer = new byte[length];
            int count = _ReceiveBuffer.Read(buffer, 0, buffer.Length);
            if (count != buffer.Length)
            {
                throw new Exception(string.Format("Tried to read {0} bytes and got {1}.", buffer.Length, count));
            }
            return Encoding.ASCII.GetString(buffer);
        }

        protected bool ReadBool()
        {
            if (BytesRemaining < 1) throw new Exception("Not enough bytes remaining.");

            return _ReceiveBuffer.ReadByte() == 0 ? false : true;
        }

        protected byte ReadByte()
        {
            if (BytesRemaining < 1) throw new Exception("Not enough bytes remaining.");

            return (byte)_ReceiveBuffer.ReadByte();
        }

        protected short ReadInt16()
        {
            if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

            var buffer = new byte[2];
            int count = _ReceiveBuffer.Read(buffer, 0, buffer.Length);
            if (count != buffer.Length)
            {
                throw new Exception(string.Format("Tried to read {0} bytes and got {1}.", buffer.Length, count));
            }
            // BitConverter uses machine byte order, which matches the little-endian wire format
            // only on little-endian hosts.
            return BitConverter.ToInt16(buffer, 0);
        }
        protected ushort ReadUInt16()
        {
            if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

            var buffer = new byte[2];
            int count = _ReceiveBuffer.Read(buffer, 0, buffer.Length);
            if (count != buffer.Length)
            {
                throw new Exception(string.Format("Tried to read {0} bytes and got {1}.", buffer.Length, count));
            }
            return BitConverter.ToUInt16(buffer, 0);
        }
        /// <summary>
        /// This method is called when the server has received some data from the 
        /// remote client.
        /// </summary>
        /// <param name="id">The message type if this message, found 
    /// as the second byte in the physical layer message payload.</param>
        protected abstract void OnMessageReceived(byte id);
    }
}
