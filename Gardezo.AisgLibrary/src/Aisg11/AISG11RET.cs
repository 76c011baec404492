using System;

namespace Gardezo.AisgLibrary.Aisg11
{
    /// <summary>
    /// Object representing the AISG 1.1 RET logic.
    /// </summary>
    public class AISG11RET : AISG11Node, IRETNode
    {
        /// <summary>
        /// Constructor providing the device unique identifier and default address.
        /// </summary>
        /// <param name="uniqueIdentifier">The 6 byte unique id of the RET.</param>
        /// <param name="address">The starting address of the RET.</param>
        public AISG11RET(AISGLog log, byte[] uniqueIdentifier, byte address)
            : base(log, uniqueIdentifier, AISGDeviceType.RemoteElecticalTiltUnit, address)
        {

        }
        /// <summary>
        /// Constructor providing the device vendor code and serial number and default address.
        /// </summary>
        /// <param name="serialNumber">The 5 byte serial number used to derive unique id.</param>
        /// <param name="address">The starting address of the RET.</param>
        public AISG11RET(AISGLog log, string vendorCode, string serialNumber, byte address)
            : base(log, vendorCode, serialNumber, address)
        {

        }
        /// <summary>
        /// Set the tilt of the RET to a given angle.
        /// </summary>
        /// <param name="tilt_deg">The angle in degrees between 0 and 25.6.</param>
        public void SetTilt(double tilt_deg)
        {
            // The command lock serialises whole request-response exchanges; the message lock
            // covers only building the request and arming the response wait.
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(0x33);
                    // Tilt is sent in tenths of a degree, for example 12.34 rounds to 123.
                    // Math.Round uses banker's rounding by default, so 0.25 becomes 2 rather than
                    // 3.
                    var val = (short)Math.Round((tilt_deg * 10), 0);
                    // The value is sent low byte first; negative values keep their two's
                    // complement bytes.
                    WriteByte((byte)(val & 0xFF));
                    WriteByte((byte)((val & 0xFF00) >> 8));
                    WriteMessageEnd();

                    // The expected response id and event reset are set inside the message lock, so
                    // a reply handled under that lock cannot be matched before the wait is armed.
                    _ResponseID = 0x33;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    // Skips two leading reply bytes so the next read is the return code.
                    ReadByte();
                    ReadByte();
                    ThrowExceptionIfBadReturnCode(ReadByte());
                }
                finally
                {
                    // Always released, even after a timeout or a bad return code, so message
                    // handling waiting on this event can continue.
                    _MessageEvent.Set();
                }
            }
        }
        /// <summary>
        /// GEt the current tilt angle from the RET.
        /// </summary>
        /// <returns>An angle in degrees.</returns>
        public double GetTilt()
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(0x34);
                    WriteMessageEnd();

                    _ResponseID = 0x34;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    ReadByte();
                    ReadByte();
                    ThrowExceptionIfBadReturnCode(ReadByte());
                    // The tilt comes back as a little-endian signed count of tenths of a degree,
                    // for example 0x7B 0x00 gives 12.3.
                    var low = ReadByte();
                    var high = ReadByte();
                    return (double)(unchecked((short)(low | (high << 8))) / 10.0);
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Runs the RET's calibration procedure (a full movement over its tilt range).
        /// </summary>
        public void Calibrate()
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin((byte)AISG11Command.Calibrate);
                    WriteMessageEnd();

                    _ResponseID = (byte)AISG11Command.Calibrate;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_LONGTIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    ReadByte();
                    ReadByte();
                    ThrowExceptionIfBadReturnCode(ReadByte());
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        /// <summary>
        /// Asks the RET to test itself and returns the result bytes that follow the return code.
        /// </summary>
        public byte[] PerformSelfTest()
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin((byte)AISG11Command.SelfTest);
                    WriteMessageEnd();

                    _ResponseID = (byte)AISG11Command.SelfTest;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_LONGTIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    // The length counts the return code and the result bytes after it.
                    int length = ReadByte();
                    length |= ReadByte() << 8;
                    ThrowExceptionIfBadReturnCode(ReadByte());
                    byte[] data = new byte[length - 1];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = ReadByte();
                    }
                    return data;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        /// <summary>
        /// Writes one device data field: the field code followed by its data.
        /// </summary>
        public void SetDeviceData(AISGDeviceDataField field, byte[] data)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin((byte)AISG11Command.SetDeviceData);
                    WriteByte((byte)field);
                    for (int i = 0; i < data.Length; i++)
                    {
                        WriteByte(data[i]);
                    }
                    WriteMessageEnd();

                    _ResponseID = (byte)AISG11Command.SetDeviceData;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    ReadByte();
                    ReadByte();
                    ThrowExceptionIfBadReturnCode(ReadByte());
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        /// <summary>
        /// Reads one device data field and returns the data bytes that follow the return code.
        /// </summary>
        public byte[] GetDeviceData(AISGDeviceDataField field)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin((byte)AISG11Command.GetDeviceData);
                    WriteByte((byte)field);
                    WriteMessageEnd();

                    _ResponseID = (byte)AISG11Command.GetDeviceData;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();

                    // The length counts the return code and the field data after it.
                    int length = ReadByte();
                    length |= ReadByte() << 8;
                    ThrowExceptionIfBadReturnCode(ReadByte());
                    byte[] data = new byte[length - 1];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = ReadByte();
                    }
                    return data;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
    }
}
