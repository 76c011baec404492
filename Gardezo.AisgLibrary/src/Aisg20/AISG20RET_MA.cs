using System;
using System.Collections.Generic;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Gardezo.AisgLibrary.Aisg20;

/**
* \ingroup AISG20 AISG 2.0
* \brief AISG 2.0 Multiantenna Remote Elecrical Tilt control device class.
* \details Generally, an instance of this class represents an RET connected to the system.
* \code{.cs}
* AISGLog log = ...; // At the beginning of the application.
* AISGPolling polling = ...; // At the beginning of the application.
*
* AISG20RET_MA retma = new(log, [0xAA, 0xBB, 0xCC, 0xDD], AISG20Protocol.AISG_ADDR_DEFAULT)
*
* polling.Register(retma);
* \endcode
*/

public class AISG20RET_MA : AISG20Node, IRETMANode
{
    /**
    * \brief Constructor.
    * \param log - The logging class.
    * \param uniqueIdentifier - The unique device identifier parsed from the AISG "identify" command.
    * \param address - The device address used for communication. Start with AISG_ADDR_DEVICE_DEFAULT if no other
    * AISG devices are on the communication line until after the AISG device is assigned a unique address.
    */

    public AISG20RET_MA(AISGLog log, byte[] uniqueIdentifier, byte address) :
        base(log, uniqueIdentifier, AISGDeviceType.MultiAntennaRemoteElecticalTiltUnit, address)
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

    public AISG20RET_MA(AISGLog log, string vendorCode, string serialNumber, byte address) :
        base(log, vendorCode, serialNumber, AISGDeviceType.MultiAntennaRemoteElecticalTiltUnit, address)
    {
    }

    /// <summary>
    /// Same field widths as the single-antenna unit; SetDeviceData depends on every field it is
    /// given being listed here.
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
    * \brief Instruct unit to report the number of antennas it supports.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \return The number of RET antennas the device supports.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public UInt16 GetNumberOfAntennas()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                // Multi-antenna commands use their own message ID set, so a single-antenna ID here
                // would be answered as a different command.
                WriteMessageBegin((byte)AISGMessageID_MA.MANumberOfAntennasQuery);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID_MA.MANumberOfAntennasQueryResponse;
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

                // Only one byte of antenna count is read, although the method returns a 16-bit
                // value.
                return ReadByte();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Instruct one of the antennas of the unit to set tilt to a certain value.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param antenna - Which antenna to instruct the tilt command to. Numbering starts at 1.
    * \param tilt_deg - The downtilt degree wanted. Would typically be in the range of 0.0-15.0.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public void SetTilt(byte antenna, double tilt_deg)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID_MA.MATiltCommand);

                // The antenna number precedes the tilt value in the body, numbering starting at 1
                // as passed by the caller.
                WriteByte(antenna);

                // Same tenths-of-a-degree encoding as the single-antenna tilt, e.g. 12.0 degrees
                // is sent as 120, 0x78 0x00.
                Int16 tilt = (Int16)Math.Round(tilt_deg * 10, 0);

                WriteByte((byte)(tilt & 0xFF));
                WriteByte((byte)((tilt & 0xFF00) >> 8));

                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID_MA.MATiltResponse;
                _CommandEvent.Reset();
            }

            try
            {
                // Unlike the single-antenna tilt, this waits only the normal timeout for the
                // movement to finish.
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length
                // The reply echoes the antenna number before the return code; it is skipped, not
                // compared to the requested antenna.
                ReadByte(); // antenna

                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }

    /**
    * \brief Instruct unit to report the current tilt value.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param antenna - Which antenna to query. Numbering starts at 1.
    * \return The current downtilt degree of the RET. Would typically be in the range of 0.0-15.0.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public double GetTilt(byte antenna)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID_MA.MATiltQuery);
                WriteByte(antenna);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID_MA.MATiltQueryResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length
                ReadByte(); // antenna
                
                ThrowExceptionIfBadReturnCode(ReadByte());

                byte l = ReadByte();
                byte m = ReadByte();

                // Signed low-byte-first tenths, e.g. 0x78 0x00 gives 12.0.
                return unchecked((Int16)(l | (m << 8))) / (double)10;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    }
  
 
    /**
    * \brief Set one of the control data fields of the unit.
    * \details The unit will return when the command has been executed. This will only block the AISGCommThread. All
    * other threads will continue processing.
    * \param antenna - Which antenna to instruct the set command to. Numbering starts at 1.
    * \param field - Which field to set.
    * \param data - Specify the data to be written to the field, or send a zero-length array to just sent the field
    * identifier over the wire in a query.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public void SetDeviceData(byte antenna, AISGDeviceDataField field, byte[] data)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                WriteMessageBegin((byte)AISGMessageID_MA.MAControlDeviceDataCommand); ;

                WriteByte(antenna);
                WriteByte((byte)field);

                // Padding comes after the antenna and field bytes, so the field still occupies
                // exactly its table width.
                if (data.Length < _FieldLength[field])
                    for (int k = 0; k < (_FieldLength[field] - data.Length); k++)
                        WriteByte(0);

                for (int k = 0; k < data.Length && k < _FieldLength[field]; k++)
                    WriteByte(data[k]);

                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID_MA.MAControlDeviceDataResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // devicedata
                ReadByte(); // length
                ReadByte(); // antenna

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
    * \param antenna - Which antenna to query. Numbering starts at 1.
    * \param field - Which field to query.
    * \return The byte array  retrieved from the RET according to the control data field.
    * \exception AISGException - Will throw any of the AISGExceptions depending on the returned result code for this
    * specific command.
    */

    public byte[] GetDeviceData(byte antenna, AISGDeviceDataField field)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;

                // The antenna byte is placed before the field.
                WriteMessageBegin((byte)AISGMessageID_MA.MAControlDeviceDataQuery);
                WriteByte(antenna);
                WriteByte((byte)field);
                WriteMessageEnd();

                _ResponseID = (byte)AISGMessageID_MA.MAControlDeviceDataQueryResponse;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                UInt16 length = ReadByte();
                length |= (UInt16)(ReadByte() << 8);

                ReadByte(); // antenna
                length--;

                ThrowExceptionIfBadReturnCode(ReadByte());

                // The length covers the echoed antenna byte and the return code, so both are
                // subtracted before sizing the data; a length under 2 wraps and the reads below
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
}
