using System;
using System.IO;
using System.Text;

namespace Gardezo.AisgLibrary.Aisg20;

/** \ingroup AISG20 AISG 2.0
* \brief This is the base class for communicating with an AISG 2.0 device.
* \details The application needs to reference only this class to obtain functions that implement all the AISG 2.0
* commands. The application also must override the OnMessageReceived() method to respond to unsolicited messages.
*/

public abstract class AISG20Protocol : AISG20Transport
{
    #region Constructors
    
    public const byte AISG_VERSION = 2;

    /**
    * \brief Constructor.
    * \param log - The logging class.
    * \param uniqueIdentifier - The unique device identifier parsed from the AISG "identify" command.
    * \param address - The device address used for communication. Start with AISG_ADDR_DEVICE_DEFAULT if no other
    * AISG devices are on the communication line until after the AISG device is assigned a unique address.
    */

    public AISG20Protocol(AISGLog log, byte[] uniqueIdentifier, byte address) :
        base(log, uniqueIdentifier, address)
    {
    }

    /**
    * \brief Constructor.
    * \param log - The logging class.
    * \param vendorCode - The vendor code AISG string ID used when sending vendor custom commands.
    * \param serialNumber - The AISG transport serial number in a character string representation.
    * \param address - The device address used for communication. Start with AISG_ADDR_DEVICE_DEFAULT if no other
    * AISG devices are on the communication line until after the AISG device is assigned a unique address.
    */

    public AISG20Protocol(AISGLog log, string vendorCode, string serialNumber, byte address) :
        base(log, vendorCode, serialNumber, address)
    {
    }
    
    #endregion

    #region Helper functions
    
    private const byte VENDOR_SPECIFIC_MESSAGE_ID = 0x90;

    private MemoryStream _ReceiveBuffer = new();
    private MemoryStream _SendBuffer = new();

    /**
    * \internal \brief This is the incoming message parser that will call the virtual AISG20Protocol::OnMessageReceived()
    * method whenever a native (not custom vendor) message is received.
    * \param data - This is the message that was just received.
    */

    protected override void OnMessageReceived(byte[]? data)
    {
        // The receive buffer is reused for every message: rewinding and truncating to the new
        // length drops leftover bytes of the previous message, so BytesRemaining reflects only
        // this message.
        _ReceiveBuffer.Position = 0;
        _ReceiveBuffer.SetLength(data!.Length);
        _ReceiveBuffer.Write(data, 0, data.Length);
        // Rewind after writing so the Read helpers start at the first byte; without it every read
        // would see zero bytes remaining.
        _ReceiveBuffer.Position = 0;

        // The first byte is the message ID; the Read helpers then continue from the second byte,
        // which the command methods take as the start of the body.
        var messageId = (byte)_ReceiveBuffer.ReadByte();

        OnMessageReceived(messageId);
    }

    /**
    * \brief This is a virtual method that is called whenever an unsolicited message arrives.
    * \details Look at the ::AISGMessageID enumeration for a list of 3GPP defined message IDs.
    * \param id - The message ID for the message just parsed. 
    */

    protected abstract void OnMessageReceived(byte id);

    /**
    * \internal \brief Start storing outgoing bytes for a vendor specific message.
    * \details The first two characters of the vendor code follow the message header.
    */

    protected void WriteVendorCommandBegin()
    {
        WriteMessageBegin(VENDOR_SPECIFIC_MESSAGE_ID);

        // Only the first two characters of the vendor code are sent; a vendor code shorter than
        // two ASCII characters makes the index below throw.
        byte[] vendor = Encoding.ASCII.GetBytes(VendorCode);

        _SendBuffer.WriteByte(vendor[0]);
        _SendBuffer.WriteByte(vendor[1]);
    }

    /**
    * \internal \brief Finish a vendor specific message and queue it for sending.
    */

    protected void WriteVendorCommandEnd()
    {
        WriteMessageEnd();
    }

    /**
    * \internal \brief Start storing outging bytes for a message. 
    * \param id - The messageID to accompany the message data.
    */

    protected void WriteMessageBegin(byte id)
    {
        // Starting a message discards whatever the shared send buffer held before, so only one
        // outgoing message can be built at a time.
        _SendBuffer.Position = 0;
        _SendBuffer.SetLength(3);
        // Header is the ID plus two placeholder length bytes that WriteMessageEnd fills in once
        // the body is complete.
        _SendBuffer.Write([id, 0, 0], 0, 3);
    }

    /**
    * \internal \brief This will stuff the "length" field correctly and queue the message for sending.
    * \details The message will be passed to transport for handling.
    */

    protected void WriteMessageEnd()
    {
        // Seek back over the ID to the two length bytes; the body written so far is left in place.
        _SendBuffer.Position = 1;

        // Length counts only the body after the 3-byte header, e.g. a tilt command with two body
        // bytes gives a 5-byte buffer and length 2.
        var length = _SendBuffer.Length - 3; // minus three because length does not included in the length itself

        // Length goes out low byte first; a body over 65535 bytes is silently truncated to 16
        // bits.
        _SendBuffer.WriteByte((byte)length);
        _SendBuffer.WriteByte((byte)(length >> 8));

        var buffer = _SendBuffer.ToArray();

        SendMessage(buffer);
    }

    /**
    * \brief Convenience method to write a character string (that does not exceed 2-octet length value) to the outgoing
    * message buffer.
    * \details Where message bodies have to contain a string, this method should be used. This method seconds 
    *  WriteByte() to ensure outgoing messages are parsed correctly by the receiving party. 
    * 
    * \param value - The character string to write to the control device data streaming interface.
    */

    protected void WriteString(string value)
    {
        // The two-byte little-endian prefix is the character count, which equals the byte count
        // only for ASCII text; characters outside ASCII become '?' in the encoded bytes.
        _SendBuffer.WriteByte((byte)value.Length);
        _SendBuffer.WriteByte((byte)(value.Length >> 8));
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        _SendBuffer.Write(bytes, 0, bytes.Length);
    }

    protected void WriteBool(bool value) { _SendBuffer.WriteByte((byte)(value ? 1 : 0)); }

    protected void WriteByte(byte value) {  _SendBuffer.WriteByte(value); }

    /// <summary>
    /// Both 16-bit writers put the low byte first, matching the little-endian length field.
    /// </summary>
    protected void WriteInt16(Int16 value) { _SendBuffer.WriteByte((byte)value); _SendBuffer.WriteByte((byte)(value >> 8)); }

    protected void WriteUInt16(UInt16 value) { _SendBuffer.WriteByte((byte)value); _SendBuffer.WriteByte((byte)(value >> 8)); }

    /**
    * \internal \brief Getter for unused wrapped message.
    */

    protected long BytesRemaining => _ReceiveBuffer.Length - _ReceiveBuffer.Position;

    /**
    * \brief Convenience method to read a character string (that does not exceed 2-octet length value) from the incoming
    * message buffer.
    * \details Where message bodies have to contain a string, this method should be used. This method seconds 
    *  ReadByte() to ensure incoming messages are parsed correctly by the receiving party. 
    */

    protected string ReadString()
    {
        // The prefix is little-endian, e.g. bytes 0x05 0x00 give length 5.
        if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

        Int32 len = _ReceiveBuffer.ReadByte() + (_ReceiveBuffer.ReadByte() << 8);

        return ReadString(len);
    }

    protected string ReadString(int length)
    {
        // Checked up front so a short message throws before any bytes are consumed.
        if (BytesRemaining < length) throw new Exception("Not enough bytes remaining.");

        var bytes = new byte[length];

        Int32 actual = _ReceiveBuffer.Read(bytes, 0, bytes.Length);

        if (actual != bytes.Length) throw new Exception(String.Format("Tried to read {0} bytes and got {1}.", bytes.Length, actual));

        return Encoding.ASCII.GetString(bytes);
    }

    protected bool ReadBool()
    {
        if (BytesRemaining < 1) throw new Exception("Not enough bytes remaining.");

        return _ReceiveBuffer.ReadByte() != 0;
    }

    protected byte ReadByte()
    {
        if (BytesRemaining < 1) throw new Exception("Not enough bytes remaining.");

        return (byte)_ReceiveBuffer.ReadByte();
    }

    protected Int16 ReadInt16()
    {
        if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

        var bytes = new byte[2];

        Int32 actual = _ReceiveBuffer.Read(bytes, 0, bytes.Length);

        if (actual != bytes.Length) throw new Exception(String.Format("Tried to read {0} bytes and got {1}.", bytes.Length, actual));

        // BitConverter follows the machine byte order, so this matches the little-endian wire
        // order only on little-endian hosts.
        return BitConverter.ToInt16(bytes, 0);
    }

    protected UInt16 ReadUInt16()
    {
        if (BytesRemaining < 2) throw new Exception("Not enough bytes remaining.");

        var bytes = new byte[2];

        Int32 actual = _ReceiveBuffer.Read(bytes, 0, bytes.Length);

        if (actual != bytes.Length) throw new Exception(String.Format("Tried to read {0} bytes and got {1}.", bytes.Length, actual));

        return BitConverter.ToUInt16(bytes, 0);
    }

    #endregion
}
