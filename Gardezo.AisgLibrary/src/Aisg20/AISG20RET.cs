using System;
using System.Collections.Generic;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Gardezo.AisgLibrary.Aisg20;

/**
* \ingroup AISG20 AISG 2.0
* \brief AISG 2.0 Remote Elecrical Tilt control device class.
* \details Generally, an instance of this class represents an RET connected to the system.
* \code{.cs}
* AISGLog log = ...; // At the beginning of the application.
* AISGPolling polling = ...; // At the beginning of the application.
*
* AISG20RET ret = new(log, [0xAA, 0xBB, 0xCC, 0xDD], AISG20Protocol.AISG_ADDR_DEFAULT)
*
* polling.Register(ret);
* \endcode
*/

public class AISG20RET : AISG20Node, IRETNode
{
    /**
    * \brief Constructor.
    * \param log - The logging class.
    * \param uniqueIdentifier - The unique device identifier parsed from the AISG "identify" command.
    * \param address - The device address used for communication. Start with AISG_ADDR_DEVICE_DEFAULT if no other
    * AISG devices are on the communication line until after the AISG device is assigned a unique address.
    */

    public AISG20RET(AISGLog log, byte[] uniqueIdentifier, byte address) :
        base(log, uniqueIdentifier, AISGDeviceType.RemoteElecticalTiltUnit, address)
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

    public AISG20RET(AISGLog log, string vendorCode, string serialNumber, byte address) :
        base(log, vendorCode, serialNumber, AISGDeviceType.RemoteElecticalTiltUnit, address)
    {
    }

    /// <summary>
    /// Fixed byte width of each writable data field; SetDeviceData pads or truncates the caller's
    /// data to exactly this many bytes, and a field missing from this table throws
    /// KeyNotFoundException there.
    /// </summary>
    private readonly Dictionary<AISGDeviceDataField, Int16> _FieldLength = new()
    {
        {AISGDeviceDataField.AssemblyIndentification, 15},
        {AISGDeviceDataField.StockOfferingCode, 17},
        {AISGDeviceDataField.ClockFrequencyStability, 2},
        {AISGDeviceDataField.FirmwareVersion, 6},
        {AISGDeviceDataField.PortNumber, 5},
        {AISGDeviceDataField.ModelIdentification, 32},
        {AISGDeviceDataField.ProgrammingIdentification, 32},
        {AISGDeviceDataField.MaximumPowerClass, 2},
        {AISGDeviceDataField.Reserved, 2}        
    };

    /**
    * \brief Instruct unit to set tilt to a certain value.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param tilt_deg - The downtilt degree wanted. Would typically be in the range of 0.0-15.0.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public void SetTilt(double tilt_deg)
    {
        // The command lock keeps one request/response exchange in flight per node; the message
        // lock is held only while the request is built and the expected response is armed.
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                // Clearing the error first keeps a failure from an earlier command from being
                // reported against this one.
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.TiltCommand);

                // Tilt is sent in tenths of a degree, e.g. 4.56 degrees rounds to 46, sent as 0x2E
                // 0x00; a negative tilt goes out as its two's-complement bytes.
                Int16 tilt = (Int16)Math.Round(tilt_deg * 10, 0);

                WriteByte((byte)(tilt & 0xFF));
                WriteByte((byte)((tilt & 0xFF00) >> 8));

                WriteMessageEnd();

                // The response ID is set and the event reset before the lock is released, so a
                // reply arriving after that point is matched to this command.
                _ResponseID = (byte)AISGMessageID.TiltResponse;
                _CommandEvent.Reset();
            }

            try
            {
                // Tilt uses the long timeout because the unit answers only after the movement
                // finishes.
                if (!_CommandEvent.WaitOne(CMD_LONGTIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                // These two bytes are read as the body length and are not checked; the return code
                // follows them.
                ReadByte(); // devicedata
                ReadByte(); // length
                
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                // Always signalled, even on timeout or error, so whatever waits on this event for
                // the body to be consumed is released.
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Instruct unit to report the current tilt value.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \return The current downtilt degree of the RET. Would typically be in the range of 0.0-15.0.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */
    
    public double GetTilt()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.TiltQuery);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID.TiltQueryResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length
                  
                ThrowExceptionIfBadReturnCode(ReadByte());

                byte l = ReadByte();
                byte m = ReadByte();

                // Reply is tenths of a degree, low byte first, e.g. 0x2E 0x00 gives 4.6; it is
                // read as a signed two's-complement value, so a negative tilt comes back negative.
                return unchecked((Int16)(l | (m << 8))) / (double)10;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Instruct unit to perform calibration routine.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public void Calibrate()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.CalibrationCommand);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID.CalibrationResponse;
                _CommandEvent.Reset();
            }

            try
            {
                // Calibration can take as long as a full movement, hence the long timeout.
                if (!_CommandEvent.WaitOne(CMD_LONGTIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length
                  
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Instruct unit to report the results of a self-test.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \return The current value of the internal 3-wire feedback sensor in a byte array.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public byte[] PerformSelfTest()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.SelfTestCommand);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID.SelfTestResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_LONGTIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                // Here the two length bytes are kept, since they size the self-test result that
                // follows.
                UInt16 length = ReadByte();
                length |= (UInt16)(ReadByte() << 8);
                
                ThrowExceptionIfBadReturnCode(ReadByte());

                // The length includes the return code byte just read, so one less byte of result
                // data remains; a reported length of 0 wraps to 65535 and the reads below then
                // throw.
                length--;

                byte[] data = new byte[length];

                for (int k = 0; k < length; k++)
                    data[k] = ReadByte();

                return data;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Set one of the control data fields.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param field - Which field to set.
    * \param data - Specify the data to be written to the field, or send a zero-length array to just sent the field
    * identifier over the wire in a query.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public void SetDeviceData(AISGDeviceDataField field, byte[] data)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.ControlDeviceDataCommand); ;

                WriteByte((byte)field);

                // Short data is padded with leading zeros, e.g. 3 bytes for a 5-byte PortNumber
                // becomes 00 00 plus the 3 bytes.
                if (data.Length < _FieldLength[field])
                    for (int k = 0; k < (_FieldLength[field] - data.Length); k++)
                        WriteByte(0);

                // Data longer than the field width is cut off after the field width; the surplus
                // is never sent.
                for (int k = 0; k < data.Length && k < _FieldLength[field]; k++)
                    WriteByte(data[k]);

                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID.ControlDeviceDataResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length

                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Query the unit to return a certain control data field.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param field - Which field to query.
    * \return The byte array retrieved from the RET according to the control data field.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public byte[] GetDeviceData(AISGDeviceDataField field)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID.ControlDeviceDataQuery);
                WriteByte((byte)field);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID.ControlDeviceDataQueryResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                UInt16 length = ReadByte(); // length
                length |= (UInt16)(ReadByte() << 8);

                ThrowExceptionIfBadReturnCode(ReadByte());

                // Remove the return code byte from the length so only the field contents are
                // returned.
                length--;

                byte[] data = new byte[length];

                for (int k = 0; k < length; k++)
                    data[k] = ReadByte();

                return data;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

}
