/*
 * Sends commands to an AISG 1.1 tower-mounted amplifier and decodes its replies, using the
 * framing, locks and events inherited from AISG11Node. Every exchange follows one sequence. First
 * it takes _CommandLock. Then, under _MessageLock, it clears _Error, writes the frame, records the
 * expected reply in _ResponseID and resets _CommandEvent. With only _CommandLock held, it waits up
 * to CMD_TIMEOUT, checks for a received error, parses the reply and sets _MessageEvent in a
 * finally block. Vendor commands are framed by WriteVendorCommandBegin/End, and their reply header
 * is consumed by ThrowExceptionIfBadVendorCommandStatus before any payload is read, while the mode
 * and gain methods use plain messages 0x40 to 0x43 and check a return code. Physical values are
 * turned into fixed-point bytes or words before sending and scaled back when read.
 */
#region

using System;
using System.Runtime.CompilerServices;

#endregion

namespace Gardezo.AisgLibrary.Aisg11;

/// <summary>
/// Each exchange holds _CommandLock from writing the request until the reply is parsed, so two
/// methods of this class never interleave their requests and replies on one node.
/// </summary>
public class AISG11TMA : AISG11Node, ITMANode
{
    #region Private Fields

    /// <summary>
    /// Exact character count that SetBoardPartNumber requires and sends; it is static and not
    /// readonly, so a change applies to every instance at once.
    /// </summary>
    private static int BOARD_PART_NUMBER_LENGTH = 7;

    #endregion

    #region Public Constructors

    /// <summary>
    /// Builds the node from a raw unique identifier and hands AISGDeviceType.TowerMountedAmplifier
    /// to the base explicitly.
    /// </summary>
    public AISG11TMA(AISGLog log, byte[] uniqueIdentifier, byte address) : base(log, uniqueIdentifier,
        AISGDeviceType.TowerMountedAmplifier, address)
    {
    }

    /// <summary>
    /// Builds the node from a vendor code and serial number; this overload passes no device type to
    /// the base.
    /// </summary>
    public AISG11TMA(AISGLog log, string vendorCode, string serialNumber, byte address) : base(log, vendorCode,
        serialNumber, address)
    {
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Consumes the vendor reply header and leaves the read position at the first payload byte,
    /// which is why every caller reads its payload only after this call. Returns true for an OK
    /// status and false only for the failed-test vendor status, which TestI2CEEPROM uses as its
    /// result; any other status throws AISGException.
    /// </summary>
    private bool ThrowExceptionIfBadVendorCommandStatus()
    {
        //Drop the Vendor Tag
        ReadByte();
        //Drop the VendorID
        ReadByte();
        // Two more header bytes are skipped, so four bytes in all come before the status byte, and
        // none of them is checked.
        ReadByte();
        ReadByte();
        // The status byte is the fifth byte of the reply.
        var status = (VendorCommandStatus)ReadByte();

        // Any status other than OK takes this path, not just the ERROR value 255.
        if (status != VendorCommandStatus.AISG_VENDOR_CMD_STATUS_OK)
        {
            // The vendor status byte is present only after a failed status; on success the next
            // byte is already payload.
            var vendorStatus = (VendorStatus)ReadByte();
            if (vendorStatus == VendorStatus.AISG_VENDOR_TEST_FAILED)
                return false;

            // A byte with no named enum member shows as its number in the message, because enum
            // formatting falls back to the numeric value.
            throw new AISGException($"Vendor command failed: Status = {status}, Error = {vendorStatus}");
        }

        // The read position now sits at the first payload byte.
        return true;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Sends the vendor enable code followed by vendor ID 0x01, then waits for a reply that carries
    /// only the vendor status.
    /// </summary>
    public void EnableVendorCommands()
    {
        // The outer lock is held across writing and waiting, so a second command from this class
        // cannot start before this reply has been consumed.
        lock (_CommandLock)
        {
            // The inner lock covers only writing the frame and arming the reply state, and it is
            // released before the wait.
            lock (_MessageLock)
            {
                // Clears any _Error left by an earlier exchange before the new request goes out.
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_ENABLE);
                WriteByte(0x01); // Vendor ID
                WriteVendorCommandEnd();
                // Every vendor command expects a reply with the VendorCommand ID, whatever the
                // command byte inside it.
                _ResponseID = (byte)AISG11Command.VendorCommand;
                // The event is reset after _ResponseID is set and before the message lock is
                // released, so a signal left over from an earlier exchange cannot end the wait
                // below.
                _CommandEvent.Reset();
            }

            try
            {
                // WaitOne returns false when CMD_TIMEOUT passes without a signal; the timeout
                // exception is thrown inside the try so the finally still runs.
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                // The received-error check comes before any reply byte is read.
                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                // Runs on success, on timeout and on every thrown error, so _MessageEvent is
                // signalled once per exchange however it ends.
                _MessageEvent.Set();
            }
        }
    } // EnableVendorCommands

    /// <summary>
    /// Same exchange as EnableVendorCommands, but with the disable code 0.
    /// </summary>
    public void DisableVendorCommands()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_DISABLE);
                // The vendor ID byte is sent here as well, right after the command code.
                WriteByte(0x01); // Vendor ID
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // DisableVendorCommands

    /// <summary>
    /// Reads ten bytes from EEPROM address 0 and chooses the header class from the leading 16-bit
    /// structure version. Version 0x0100 carries only the version, 0x0200 and 0x0201 add one 32-bit
    /// ID, 0x0300 adds two, and any other version gives null.
    /// </summary>
    public ITMAConfigHeader GetConfigurationHeader()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_EEPROM_READ);
                // The address is sent low byte first; 0x0000 is the start of the EEPROM, where
                // this method expects the header.
                WriteByte(0x00); //Low byte of the EEPROM address.
                WriteByte(0x00); //High byte of the EEPROM address.
                // Ten bytes cover the largest known header, which is the version word plus two
                // 32-bit IDs for version 0x0300.
                WriteByte(10); //Length in bytes
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                // The read position is just past the vendor header, so this word is EEPROM bytes 0
                // and 1.
                var structureVersion = ReadUInt16();
                switch (structureVersion)
                {
                    case 0x0100:
                        return new TMAConfigHeader100() { StructureVersion = structureVersion };

                    case 0x0200:
                    case 0x0201:
                        var header20x = new TMAConfigHeader20x() { StructureVersion = structureVersion };
                        // A 32-bit ID arrives as its low word followed by its high word.
                        header20x.PersonalityFormatID = ReadUInt16();
                        // The high word is cast to uint before the shift so it lands in bits 16 to
                        // 31; words 0x5678 then 0x1234 give 0x12345678.
                        header20x.PersonalityFormatID |= (uint)ReadUInt16() << 16;
                        return header20x;

                    case 0x0300:
                        var header300 = new TMAConfigHeader300() { StructureVersion = structureVersion };
                        header300.PersonalityFormatID = ReadUInt16();
                        header300.PersonalityFormatID |= (uint)ReadUInt16() << 16;
                        // The second 32-bit ID uses the same low-then-high word order and appears
                        // only in version 0x0300.
                        header300.BootloaderFormatID = ReadUInt16();
                        header300.BootloaderFormatID |= (uint)ReadUInt16() << 16;
                        return header300;

                    default:
                        // Unknown versions return null without reading the rest, so callers must
                        // handle a null header.
                        return null;
                }
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetConfigurationHeader

    /// <summary>
    /// Reads one of the channels 0 to 12 and widens the 16-bit reading to int, so both signed and
    /// unsigned values fit.
    /// </summary>
    public int ReadAnalogValue(byte analogValue)
    {
        if (analogValue > 12)
            throw new ArgumentOutOfRangeException(nameof(analogValue), "The analog value must be between 0 and 12.");

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_READ_ANALOGUE_VALUE);
                // The channel index is the only payload byte after the command code.
                WriteByte(analogValue);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                // Channel 0 is read as signed, so raw 0xFFF6 gives -10; every other channel is
                // unsigned, and the same bytes give 65526.
                if (analogValue == 0)
                    return ReadInt16();

                return ReadUInt16();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // ReadAnalogValue

    /// <summary>
    /// Sends the whole ASCII encoding of the string after the command code, with no length check
    /// made here.
    /// </summary>
    public void SetSerialNumber(string baseSerialNumber)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_SERIAL_NUMBER);
                // Encoding.ASCII replaces any character outside ASCII with '?', one byte per
                // character.
                var bytes = System.Text.Encoding.ASCII.GetBytes(baseSerialNumber);
                for (var i = 0; i < bytes.Length; i++)
                    WriteByte(bytes[i]);

                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetSerialNumber

    public void SetModelNumber(string modelNumber)
    {
        // Length counts UTF-16 characters; ASCII encodes each as one byte, so 1 to 15 bytes are
        // sent.
        if ((modelNumber == null) || (modelNumber.Length > 15) || (modelNumber.Length == 0))
            throw new ArgumentOutOfRangeException(nameof(modelNumber),
                "The model number must be between 1 and 15 characters long.");

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_MODEL_NUMBER);
                var bytes = System.Text.Encoding.ASCII.GetBytes(modelNumber);
                for (var i = 0; i < bytes.Length; i++)
                    WriteByte(bytes[i]);

                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetModelNumber

    public void SetHardwareVersion(string hardwareVersion)
    {
        // Accepts 1 to 7 characters, which become 1 to 7 ASCII bytes on the wire.
        if ((hardwareVersion == null) || (hardwareVersion.Length > 7) || (hardwareVersion.Length == 0))
            throw new ArgumentOutOfRangeException(nameof(hardwareVersion),
                "The hardware version must be between 1 and 7 characters long.");

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_HARDWARE_VERSION);
                var bytes = System.Text.Encoding.ASCII.GetBytes(hardwareVersion);
                for (var i = 0; i < bytes.Length; i++)
                    WriteByte(bytes[i]);

                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetHardwareVersion

    public void SetVendorCode(string vendorCode)
    {
        // Exactly two characters are required, so exactly two bytes follow the command code.
        if ((vendorCode == null) || (vendorCode.Length != 2))
            throw new ArgumentOutOfRangeException(nameof(vendorCode), "The vendor code must be 2 characters.");
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_VENDOR_CODE);
                var bytes = System.Text.Encoding.ASCII.GetBytes(vendorCode);
                for (var i = 0; i < bytes.Length; i++)
                    WriteByte(bytes[i]);

                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetVendorCode

    public void SetLNACount(byte lnaCount)
    {
        // Accepts 0 to 6, sent as a single byte after the command code.
        if (lnaCount > 6)
            throw new ArgumentOutOfRangeException(nameof(lnaCount), "The LNA count must be 6 or less.");

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_COUNT);
                var bytes = new byte[] { lnaCount };
                for (var i = 0; i < bytes.Length; i++)
                    WriteByte(bytes[i]);

                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetLNACount

    /// <summary>
    /// Sends the receive and transmit frequency limits as four 16-bit words in tenths of a MHz, in
    /// the order rx min, rx max, tx min, tx max.
    /// </summary>
    public void SetLNAFrequencyBand(byte subunit, double rxFmin_MHz, double rxFmax_MHz, double txFmin_MHz,
        double txFmax_MHz)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_FREQUENCY_BAND);
                // The value is multiplied by 10 and truncated, so 1710.45 MHz becomes 17104
                // (1710.4 MHz); limits up to 6553.5 MHz fit in a word.
                var rxFmin = (ushort)(rxFmin_MHz * 10);
                var rxFmax = (ushort)(rxFmax_MHz * 10);
                var txFmin = (ushort)(txFmin_MHz * 10);
                var txFmax = (ushort)(txFmax_MHz * 10);
                // Word order on the wire follows these four writes.
                WriteUInt16(rxFmin);
                WriteUInt16(rxFmax);
                WriteUInt16(txFmin);
                WriteUInt16(txFmax);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetLNAFrequencyBand

    public void SetAttenuatorVoltage(byte subunit, ushort voltage_mV)
    {
        // Accepts 0 to 5000 mV and sends it as one word under the set-gain-compensation code;
        // GetGainCalData reads it back with the matching get code.
        if (voltage_mV > 5000)
            throw new ArgumentOutOfRangeException(nameof(voltage_mV),
                "The attenuator voltage must be between 0 and 5000 millivolts.");

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_COMPENSATION);
                WriteUInt16(voltage_mV);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetAttenuatorVoltage

    public void SetTempSlope(byte subunit, double slope)
    {
        // The slope is scaled by 1000 and by 1024, then truncated to a signed 16-bit value before
        // any lock is taken. A slope of 0.02 becomes 20480, and only slopes whose magnitude stays
        // below about 0.032 fit in a short.
        var slope2 = (short)(slope * 1000 * 1024);
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                // Sent as a signed word, so a negative slope keeps its sign.
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_SLOPE);
                WriteInt16(slope2);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetTempSlope

    /// <summary>
    /// Reads the attenuator voltage and temperature stored with the gain compensation; the request
    /// has no payload beyond the command code.
    /// </summary>
    public TMAGainCalData GetGainCalData(byte subunit)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_GET_GAIN_COMPENSATION);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                // Object initializers run in written order, so the voltage word is read before the
                // temperature word. The temperature is signed and counted in half degrees Celsius:
                // raw 45 gives 22.5 °C and raw -10 gives -5.0 °C.
                var cal = new TMAGainCalData
                {
                    AttenuatorVoltage_mV = ReadUInt16(),
                    Temperature_degC = ReadInt16() / 2.0
                };
                return cal;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetGainCalData

    public void SetGainProperties(byte subunit, double fetFailOffset_dB, double bypassGain_dB)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_PROPERTIES);
                // Both values are sent in quarter-dB steps and truncated to a byte: 2.75 dB
                // becomes 11, and 2.6 dB becomes 10 (10.4 truncated).
                WriteByte((byte)(fetFailOffset_dB * 4));
                WriteByte((byte)(bypassGain_dB * 4));
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetGainProperties

    public void SetGainRange(byte subunit, double min_dB, double max_dB, double resolution_dB)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_RANGE);
                // Minimum and maximum gain are sent in quarter-dB steps, like SetGainProperties.
                WriteByte((byte)(min_dB * 4));
                WriteByte((byte)(max_dB * 4));
                // The resolution is sent in sixteenths of a dB: 0.25 dB becomes 4, and 0.1 dB
                // becomes 1 (1.6 truncated).
                WriteByte((byte)(resolution_dB * 16));
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetGainRange

    /// <summary>
    /// The payload after the command code is 14 bytes: eight single-byte fields in parameter order,
    /// then three 16-bit values.
    /// </summary>
    public void SetLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent,
        byte twoFET_FailCurrent, byte hysteresis, byte oneFET_FailRetries, byte twoFET_FailRetries, byte _spare,
        ushort oneFET_FailTimeout, ushort twoFET_FailTimeout, ushort lna_SwitchOnDelay)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // Each 16-bit value is split low byte first before writing starts, so 300 (0x012C)
                // goes out as 0x2C then 0x01; the write order below fixes the layout the device
                // reads.
                var oneFET_FailTimeoutLow = (byte)oneFET_FailTimeout;
                var oneFET_FailTimeoutHigh = (byte)(oneFET_FailTimeout >> 8);
                var twoFET_FailTimeoutLow = (byte)twoFET_FailTimeout;
                var twoFET_FailTimeoutHigh = (byte)(twoFET_FailTimeout >> 8);
                var lna_SwitchOnDelayLow = (byte)lna_SwitchOnDelay;
                var lna_SwitchOnDelayHigh = (byte)(lna_SwitchOnDelay >> 8);
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_BOARD_DATA);
                WriteByte(over_Current);
                WriteByte(normal_Current);
                WriteByte(oneFET_FailCurrent);
                WriteByte(twoFET_FailCurrent);
                WriteByte(hysteresis);
                WriteByte(oneFET_FailRetries);
                WriteByte(twoFET_FailRetries);
                WriteByte(_spare);
                WriteByte(oneFET_FailTimeoutLow);
                WriteByte(oneFET_FailTimeoutHigh);
                WriteByte(twoFET_FailTimeoutLow);
                WriteByte(twoFET_FailTimeoutHigh);
                WriteByte(lna_SwitchOnDelayLow);
                WriteByte(lna_SwitchOnDelayHigh);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetLNABoardData

    /// <summary>
    /// Sends only the first five fields of the SetLNABoardData layout, in the same order, under the
    /// AISG2 current-monitor code.
    /// </summary>
    public void SetIndividualLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent,
        byte twoFET_FailCurrent, byte hysteresis)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                // This command code is the one member of VendorCommand with the AISG2 prefix.
                WriteByte((byte)VendorCommand.AISG2_VENDOR_CMD_SET_LNA_CURRENT_MONITOR_DATA);
                WriteByte(over_Current);
                WriteByte(normal_Current);
                WriteByte(oneFET_FailCurrent);
                WriteByte(twoFET_FailCurrent);
                WriteByte(hysteresis);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetIndividualLNABoardData

    public void SetLNASubunitMap(byte subunitCount, byte[] lnaSubunit)
    {
    } // SetLNASubunitMap

    public byte[] GetLNASubunitMap()
    {
        return Array.Empty<byte>();
    } // GetLNASubunitMap

    /// <summary>
    /// Reads length bytes starting at a 16-bit EEPROM offset. The result array is made before the
    /// locks are taken, so a length of 0 still runs the exchange and returns an empty array.
    /// </summary>
    public byte[] ReadEEPROM(ushort offSet, byte length)
    {
        var reply = new byte[length];

        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // The offset is split low byte first, the same order GetConfigurationHeader uses:
                // 0x1234 goes out as 0x34 then 0x12.
                var offSetLow = (byte)(offSet & 0xFF);
                var offSetHigh = (byte)((offSet >> 8) & 0xFF);
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_EEPROM_READ);
                WriteByte(offSetLow);
                WriteByte(offSetHigh);
                WriteByte(length);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                // Copies the requested number of payload bytes, in order, from the position after
                // the vendor header.
                for (var i = 0; i < length; ++i)
                    reply[i] = ReadByte();

                return reply;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // ReadEEPROM

    /// <summary>
    /// Treats every byte left after the vendor header as the part number, so the reply sets its
    /// length, and decodes those bytes as ASCII.
    /// </summary>
    public string GetFirmwarePartNumber()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_GET_FIRMWARE_PART_NUMBER);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                // BytesRemaining is read once before the loop, so the array size and the loop
                // count agree.
                var bytesRemaining = BytesRemaining;
                var stream = new byte[bytesRemaining];
                for (var i = 0; i < bytesRemaining; i++)
                    stream[i] = ReadByte();
                return System.Text.Encoding.ASCII.GetString(stream);
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetFirmwarePartNumber

    public void SetBoardPartNumber(string boardPartNumber)
    {
        // Only a string of exactly BOARD_PART_NUMBER_LENGTH characters is sent. Any other length
        // throws ArgumentOutOfRangeException, and a null argument throws NullReferenceException
        // from the Length access.
        if (boardPartNumber.Length == BOARD_PART_NUMBER_LENGTH)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_BOARD_PART_NUMBER);
                    var stream = boardPartNumber.ToCharArray();
                    // Casting each char to byte keeps only its low 8 bits, unlike the ASCII
                    // encoding the other setters use; 'é' (U+00E9) goes out as 0xE9 instead of
                    // '?'.
                    for (var i = 0; i < BOARD_PART_NUMBER_LENGTH; ++i) WriteByte((byte)stream[i]);

                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG11Command.VendorCommand;
                    _CommandEvent.Reset();
                }

                try
                {
                    if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                        throw CommandTimeout();

                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        else
        {
            throw new ArgumentOutOfRangeException("BoardPartNumber",
                $"The board part number must be {BOARD_PART_NUMBER_LENGTH} long.");
        }
    } // SetBoardPartNumber

    /// <summary>
    /// Same reply handling as GetFirmwarePartNumber, with the get-board-part-number code.
    /// </summary>
    public string GetBoardPartNumber()
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_GET_BOARD_PART_NUMBER);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ThrowExceptionIfBadVendorCommandStatus();

                var bytesRemaining = BytesRemaining;
                var stream = new byte[bytesRemaining];
                for (var i = 0; i < bytesRemaining; i++)
                    stream[i] = ReadByte();
                return System.Text.Encoding.ASCII.GetString(stream);
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetBoardPartNumber

    /// <summary>
    /// Accepts addresses 0 to 7. Returns true for an OK status and false when the device reports
    /// the failed-test vendor status, and throws for any other vendor status.
    /// </summary>
    public bool TestI2CEEPROM(byte eepromAddress)
    {
        if (eepromAddress > 7)
            throw new ArgumentOutOfRangeException(nameof(eepromAddress), "The eeprom address must be between 0 and 7");

        bool success;
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                WriteVendorCommandBegin();
                WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_TEST_I2C_EEPROM);
                WriteByte(eepromAddress);
                WriteVendorCommandEnd();
                _ResponseID = (byte)AISG11Command.VendorCommand;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                // The bool from the status check is the test result itself, with no payload byte
                // read.
                success = ThrowExceptionIfBadVendorCommandStatus();
                return success;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // TestI2CEEPROM

    public void SetGain(byte subunit, double gain_dB)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // Uses a plain AISG 1.1 message with ID 0x42 instead of a vendor frame, so the
                // reply is judged by its return code.
                WriteMessageBegin(0x42);
                // Gain is sent in quarter-dB steps, rounded to the nearest step: 10.1 dB gives
                // 40.4 and becomes 40. Math.Round's default round-half-to-even rule sends 10.125
                // dB (40.5) as 40 and 10.375 dB (41.5) as 42.
                var gainValue = (byte)Math.Round(gain_dB / 0.25, 0);
                WriteByte(gainValue);
                WriteMessageEnd();
                _ResponseID = 0x42; // SetGain(0x42) - return code received.
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                // The reply starts with the command ID and device type, which are skipped
                // unchecked, followed by the return code.
                ReadByte(); // Command ID
                ReadByte(); // Device Type
                var bReturncode = ReadByte(); // Return Code
                ThrowExceptionIfBadReturnCode(bReturncode);
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetGain

    public double GetGain(byte subunit)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // Message 0x43 has no payload; the reply adds one value byte after the return
                // code.
                WriteMessageBegin(0x43);
                WriteMessageEnd();
                _ResponseID = 0x43; // GetValue(0x43) - return code and value received.
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ReadByte(); // Command ID
                ReadByte(); // Device Type
                var bReturncode = ReadByte(); // Return Code
                ThrowExceptionIfBadReturnCode(bReturncode);
                // The value byte counts quarter dB, so 48 gives 12.0 dB.
                return ReadByte() * 0.25;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetGain

    /// <summary>
    /// Like SetGain, the subunit is not sent: an AISG 1.1 TMA answers for its one subunit.
    /// </summary>
    public void SetDeviceData(byte subunit, AISGDeviceDataField field, byte[] data)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // The field ID byte comes first, then the data bytes exactly as given, with no
                // length prefix.
                WriteMessageBegin((byte)AISG11Command.SetDeviceData);
                WriteByte((byte)field);
                for (int i = 0; i < data.Length; i++)
                    WriteByte(data[i]);
                WriteMessageEnd();
                _ResponseID = (byte)AISG11Command.SetDeviceData;
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ReadByte(); // Command ID
                ReadByte(); // Device Type
                ThrowExceptionIfBadReturnCode(ReadByte());
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetDeviceData

    /// <summary>
    /// Returns every byte after the return code as the field's data, which may be an empty array.
    /// </summary>
    public byte[] GetDeviceData(byte subunit, AISGDeviceDataField field)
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
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ReadByte(); // Command ID
                ReadByte(); // Device Type
                // The return code must pass before any data byte is read.
                ThrowExceptionIfBadReturnCode(ReadByte());
                // The field data is the rest of the reply.
                var data = new byte[BytesRemaining];
                for (int i = 0; i < data.Length; i++)
                    data[i] = ReadByte();
                return data;
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetDeviceData

    /// <summary>
    /// AISG 1.1 has no layer-2 reset exchange; the device is reset by its reset procedure.
    /// </summary>
    public void XID_Reset()
    {
        // Passes the request on to ResetSoftware from the base node.
        ResetSoftware();
    } // XID_Reset

    public void SetMode(byte subunit, AISGTMAMode mode)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // Message 0x40 carries the mode enum's byte value as its only payload.
                WriteMessageBegin(0x40);
                var currentModeByte = (byte)mode;
                WriteByte(currentModeByte);
                WriteMessageEnd();
                _ResponseID = 0x40; // SetMode(0x40) - return code received.
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();

                ReadByte(); // Command ID
                ReadByte(); // Device Type
                var bReturncode = ReadByte(); // Return Code
                ThrowExceptionIfBadReturnCode(bReturncode);
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // SetMode

    public AISGTMAMode GetMode(byte subunit)
    {
        lock (_CommandLock)
        {
            lock (_MessageLock)
            {
                _Error = null;
                // Message 0x41 has no payload; the reply adds one mode byte after the return code.
                WriteMessageBegin(0x41);
                WriteMessageEnd();
                _ResponseID = 0x41; // GetMode(0x41) - return code and value received.
                _CommandEvent.Reset();
            }

            try
            {
                if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
                    throw CommandTimeout();

                ThrowExceptionIfErrorReceived();
                ReadByte(); // Command ID
                ReadByte(); // Device Type
                var bReturncode = ReadByte(); // Return Code
                ThrowExceptionIfBadReturnCode(bReturncode);
                // Casting a byte to an enum succeeds even when no member has that value, so
                // callers can receive an unnamed mode.
                return (AISGTMAMode)ReadByte();
            }
            finally
            {
                _MessageEvent.Set();
            }
        }
    } // GetMode

    #endregion

    #region enums

    /// <summary>
    /// Byte codes written right after WriteVendorCommandBegin to choose the vendor operation; the
    /// gaps between groups are part of the numbering.
    /// </summary>
    public enum VendorCommand : byte
    {
        AISG_VENDOR_CMD_DISABLE = 0,
        AISG_VENDOR_CMD_ENABLE = 1,
        AISG_VENDOR_CMD_EEPROM_READ = 2,
        AISG_VENDOR_CMD_EEPROM_WRITE_ROW = 3,
        AISG_VENDOR_CMD_READ_ANALOGUE_VALUE = 4,
        AISG_VENDOR_CMD_SET_SERIAL_NUMBER = 5,
        AISG_VENDOR_CMD_SET_MODEL_NUMBER = 6,
        AISG_VENDOR_CMD_SET_HARDWARE_VERSION = 7,
        AISG_VENDOR_CMD_SET_VENDOR_CODE = 8,
        AISG_VENDOR_CMD_SET_LNA_COUNT = 9,
        AISG_VENDOR_CMD_SET_LNA_FREQUENCY_BAND = 32,
        AISG_VENDOR_CMD_SET_FET_FAULT_LEVELS = 33,
        AISG_VENDOR_CMD_SET_GAIN_SLOPE = 48,
        AISG_VENDOR_CMD_SET_GAIN_COMPENSATION = 49,
        AISG_VENDOR_CMD_GET_GAIN_COMPENSATION = 50,
        AISG_VENDOR_CMD_SET_GAIN_PROPERTIES = 51,
        AISG_VENDOR_CMD_GET_GAIN_PROPERTIES = 52,
        AISG_VENDOR_CMD_SET_GAIN_RANGE = 53,
        AISG_VENDOR_CMD_SET_LNA_BOARD_DATA = 54,
        AISG_VENDOR_CMD_GET_FIRMWARE_PART_NUMBER = 55,
        AISG_VENDOR_CMD_SET_BOARD_PART_NUMBER = 56,
        AISG_VENDOR_CMD_GET_BOARD_PART_NUMBER = 57,
        AISG2_VENDOR_CMD_SET_LNA_CURRENT_MONITOR_DATA = 58,
        AISG_VENDOR_CMD_TEST_I2C_EEPROM = 64,
    }

    /// <summary>
    /// Status byte read by ThrowExceptionIfBadVendorCommandStatus, where only 0 counts as success.
    /// </summary>
    public enum VendorCommandStatus : byte
    {
        AISG_VENDOR_CMD_STATUS_OK = 0,
        AISG_VENDOR_CMD_STATUS_ERROR = 255,
    }

    /// <summary>
    /// Error byte that follows a failed status; AISG_VENDOR_TEST_FAILED becomes a false result, and
    /// every other value becomes an AISGException.
    /// </summary>
    public enum VendorStatus : byte
    {
        AISG_VENDOR_ERROR_UNKNOWN_ERROR = 0,
        AISG_VENDOR_ERROR_DISABLED = 1,
        AISG_VENDOR_ERROR_UNKNOWN_COMMAND = 2,
        AISG_VENDOR_ERROR_BAD_FORMAT = 3,
        AISG_VENDOR_ERROR_OUT_OF_RANGE = 4,
        AISG_VENDOR_ERROR_BUSY = 5,
        AISG_VENDOR_NOT_IMPLEMENTED = 6,
        AISG_VENDOR_TEST_FAILED = 7,
    }

    #endregion
}
