/*
 * Controls a tower mounted amplifier over an AISG link. Each public method sends one request
 * frame, blocks until the matching reply arrives or AISG20Node.CMD_TIMEOUT passes, and then
 * decodes that reply. Factory settings, EEPROM access and calibration go as vendor commands framed
 * by WriteVendorCommandBegin/End and answered under the vendor response ID, where four skipped
 * bytes and a status byte come before any payload. Gain, mode, device data and configuration go as
 * standard TMA messages, whose replies carry length bytes and a return code. Every exchange holds
 * _CommandLock throughout, writes the frame and arms _ResponseID and _CommandEvent under
 * _MessageLock, and sets _MessageEvent in a finally block once the reply has been read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using Gardezo.AisgLibrary.Internal;

namespace Gardezo.AisgLibrary.Aisg20
{
    /// <summary>
    /// The device type is fixed to TowerMountedAmplifier in both constructors. Framing, the byte
    /// readers and writers, the locks, the events and the timeout all come from AISG20Node.
    /// </summary>
    public class AISG20TMA : AISG20Node, ITMANode
    {
        /// <summary>
        /// Fixed byte lengths of the device data fields. SetDeviceData pads or cuts data to these
        /// sizes.
        /// </summary>
        private readonly Dictionary<AISGDeviceDataField, short> _FieldLength = new Dictionary<AISGDeviceDataField, short>() { 
                { AISGDeviceDataField.AISG_MANUFACTURER_ID                , 15 }, 
                { AISGDeviceDataField.AISG_UNIT_HARDWARE_IDENTIFICATION   , 17 },
                { AISGDeviceDataField.AISG_HARDWARE_VERSION               , 2  },
                { AISGDeviceDataField.AISG_ANT_RCU_RET_COMBINATION_DATA   , 6  },
                { AISGDeviceDataField.AISG_ANT_RCU_RET_COMBINATION_LENGTHS, 5  },
                { AISGDeviceDataField.AISG_ANT_RCU_RET_COMBINATION_NAMES  , 32 },
                { AISGDeviceDataField.AISG_RET_EEPROM_ADDRESS_TMA         , 32 },
                { AISGDeviceDataField.AISG_RET_CONTROL_BITS_TMA           , 2  },
                { AISGDeviceDataField.AISG_MAX_RET_POWER_CURRENT_TMA      , 2  }
        };

        /// <summary>
        /// Builds the node from a raw unique identifier and a bus address, passing the TMA device
        /// type to the base.
        /// </summary>
        public AISG20TMA(AISGLog log, byte[] uniqueIdentifier, byte address) : base(log, uniqueIdentifier, AISGDeviceType.TowerMountedAmplifier, address)
        {
        }

        /// <summary>
        /// Builds the node from a vendor code and a serial number instead of a raw identifier. Both
        /// are handed to the base unchanged, together with the TMA device type.
        /// </summary>
        public AISG20TMA(AISGLog log, string vendorCode, string serialNumber, byte address) : base(log, vendorCode, serialNumber, AISGDeviceType.TowerMountedAmplifier, address)
        {
        }

        #region Vendor commands

        /// <summary>
        /// Skips the four echo bytes of a vendor reply and then checks the status byte. It returns
        /// false only when a failed status comes with a test-failed error, so the memory test can
        /// report a plain failure. Any other failed status throws.
        /// </summary>
        private bool ThrowExceptionIfBadVendorCommandStatus()
        {
            // The four bytes before the status are read and dropped. Their values are never
            // compared against the request that was sent.
            ReadByte();
            ReadByte();
            ReadByte();
            ReadByte();
            // On success no error byte follows, so the next read starts at the reply payload.
            VendorCommandStatus VendorCmdStatus = (VendorCommandStatus)ReadByte();
            // Any status byte other than 0x00 counts as a failure, not only 0xFF.
            if (VendorCmdStatus != VendorCommandStatus.AISG_VENDOR_CMD_STATUS_OK)
            {
                // The error byte is read only on the failure path. On success the reader stays at
                // the payload, which the calling method then reads.
                VendorStatus Status = (VendorStatus)ReadByte();
                if (Status == VendorStatus.AISG_VENDOR_TEST_FAILED)
                {
                    // Returning here leaves the reader just past the error byte. TestI2CEEPROM is
                    // the only caller in this class that uses the result.
                    return false;
                }
                // An error byte with no named VendorStatus member still casts, and ToString then
                // prints it as a plain number in the message.
                throw new AISGException(string.Format("Vendor command failed: Status = {0}, Error = {1}",
                    VendorCmdStatus.ToString(), Status.ToString()));
            }
            return true;
        }

        /// <summary>
        /// Serves as the exact length required by SetBoardPartNumber, as the count of bytes it
        /// sends, and as the number shown in its error text.
        /// </summary>
        private static int BOARD_PART_NUMBER_LENGTH = 7;
        /// <summary>
        /// Each code is written as the first byte after WriteVendorCommandBegin. The byte after it
        /// depends on the method: a fixed 0x00 or 0x01, or the subunit number.
        /// </summary>
        public enum VendorCommand : byte
        {
            AISG_VENDOR_CMD_DISABLE = 0x00,
            AISG_VENDOR_CMD_ENABLE = 0x01,
            AISG_VENDOR_CMD_EEPROM_READ = 0x02,
            AISG_VENDOR_CMD_EEPROM_WRITE_ROW = 0x03,
            AISG_VENDOR_CMD_READ_ANALOGUE_VALUE = 0x04,
            AISG_VENDOR_CMD_SET_SERIAL_NUMBER = 0x05,
            AISG_VENDOR_CMD_SET_MODEL_NUMBER = 0x06,
            AISG_VENDOR_CMD_SET_HARDWARE_VERSION = 0x07,
            AISG_VENDOR_CMD_SET_VENDOR_CODE = 0x08,
            AISG_VENDOR_CMD_SET_LNA_COUNT = 0x09,
            AISG_VENDOR_CMD_SET_LNA_FREQUENCY_BAND = 0x20,
            AISG_VENDOR_CMD_SET_FET_FAULT_LEVELS = 0x21,
            AISG_VENDOR_CMD_SET_GAIN_SLOPE = 0x30,
            AISG_VENDOR_CMD_SET_GAIN_COMPENSATION = 0x31,
            AISG_VENDOR_CMD_GET_GAIN_COMPENSATION = 0x32,
            AISG_VENDOR_CMD_SET_GAIN_PROPERTIES = 0x33,
            AISG_VENDOR_CMD_GET_GAIN_PROPERTIES = 0x34,
            AISG_VENDOR_CMD_SET_GAIN_RANGE = 0x35,
            AISG_VENDOR_CMD_SET_LNA_BOARD_DATA = 0x36,
            AISG_VENDOR_CMD_GET_FIRMWARE_PART_NUMBER = 0x37,
            AISG_VENDOR_CMD_SET_BOARD_PART_NUMBER = 0x38,
            AISG_VENDOR_CMD_GET_BOARD_PART_NUMBER = 0x39,
            /// <summary>
            /// The three AISG2 codes are sent by SetIndividualLNABoardData, SetLNASubunitMap and
            /// GetLNASubunitMap.
            /// </summary>
            AISG2_VENDOR_CMD_SET_LNA_CURRENT_MONITOR_DATA = 0x3A,
            AISG2_VENDOR_CMD_SET_LNA_SUBUNIT_MAP = 0x3B,
            AISG2_VENDOR_CMD_GET_LNA_SUBUNIT_MAP = 0x3C,
            /// <summary>
            /// Sent by TestI2CEEPROM. It is the only vendor request here whose failure can come
            /// back as false instead of an exception.
            /// </summary>
            AISG_VENDOR_CMD_TEST_I2C_EEPROM = 0x40,
        }

        /// <summary>
        /// Only the OK value is tested by name. Every other byte takes the failure path in
        /// ThrowExceptionIfBadVendorCommandStatus.
        /// </summary>
        public enum VendorCommandStatus : byte
        {
            AISG_VENDOR_CMD_STATUS_OK = 0x00,
            AISG_VENDOR_CMD_STATUS_ERROR = 0xFF
        }

        /// <summary>
        /// This error byte follows a non-OK status. Only AISG_VENDOR_TEST_FAILED is handled without
        /// throwing.
        /// </summary>
        public enum VendorStatus : byte
        {
            AISG_VENDOR_ERROR_UNKNOWN_ERROR = 0x00,
            AISG_VENDOR_ERROR_DISABLED = 0x01,
            AISG_VENDOR_ERROR_UNKNOWN_COMMAND = 0x02,
            AISG_VENDOR_ERROR_BAD_FORMAT = 0x03,
            AISG_VENDOR_ERROR_OUT_OF_RANGE = 0x04,
            AISG_VENDOR_ERROR_BUSY = 0x05,
            AISG_VENDOR_NOT_IMPLEMENTED = 0x06,
            AISG_VENDOR_TEST_FAILED = 0x07,
        }
        #endregion

        /// <summary>
        /// Opens the vendor command set, which the factory commands below need.
        /// </summary>
        public void EnableVendorCommands()
        {
            // Every method here takes _CommandLock first and then _MessageLock. New methods should
            // keep that order so two threads cannot each hold one lock while waiting for the
            // other.
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    // Cleared inside the message lock before the request is written, so an error
                    // seen after the wait belongs to this exchange.
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_ENABLE);
                    // The enable request carries the single byte 0x01 after the code. The reply
                    // carries nothing after the status.
                    WriteByte(0x01);
                    WriteVendorCommandEnd();
                    // Vendor replies come under the vendor response ID. The ID is set before the
                    // event is reset so the reply gets matched.
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    // WaitOne returns false when CMD_TIMEOUT passes without the event being set.
                    // The timeout exception then still passes through the finally block below.
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    // The received error is checked first, so no reply byte is read when an error
                    // came back. The vendor status is checked next, and it moves the reader past
                    // the echo and status bytes.
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    // Releases the receive side to take the next message, even when this call
                    // throws.
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Follows the same exchange as EnableVendorCommands, with the DISABLE code and a 0x01
        /// byte.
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
                    WriteByte(0x01);
                    WriteVendorCommandEnd();
                    // Vendor replies are matched by the shared vendor response ID, not by the
                    // vendor command code. Only one vendor request can be outstanding, which the
                    // command lock ensures.
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads the first 10 bytes of EEPROM through a vendor read. It returns a header object
        /// whose concrete type depends on the leading version word.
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
                    // These bytes follow ReadEEPROM's layout: 0x00, then the offset low and high
                    // bytes, then the length. Here the offset is 0.
                    WriteByte(0x00);
                    WriteByte(0x00);
                    WriteByte(0x00);
                    WriteByte(0x0A);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();

                    // The first word picks the header layout. Every known layout uses 10 bytes in
                    // total, which matches the length asked for above. An unknown version returns
                    // null.
                    UInt16 StructureVersion = ReadUInt16();
                    // The same 10-byte reply is split differently for each version. A new version
                    // needs its own case that reads all 10 bytes.
                    switch (StructureVersion)
                    {
                        case 0x0100:
                            // Only StructureVersion is set on the 1.00 object.
                            TMAConfigHeader100 LegacyPersonalityTable = new TMAConfigHeader100();
                            LegacyPersonalityTable.StructureVersion = StructureVersion;
                            // Version 1.00 has no fields to fill, but the remaining 8 bytes are
                            // still read to use up the reply.
                            ReadUInt16();
                            ReadUInt16();
                            ReadUInt16();
                            ReadUInt16();
                            return LegacyPersonalityTable;
                        // Versions 2.00 and 2.01 share one layout and one result type.
                        // StructureVersion keeps the exact value that was read.
                        case 0x0200:
                        case 0x0201:
                            TMAConfigHeader20x PersonalityTable = new TMAConfigHeader20x();
                            PersonalityTable.StructureVersion = StructureVersion;
                            // A worked example: a first word of 0x1234 and a second word of 0x0001
                            // combine to 0x00011234.
                            PersonalityTable.PersonalityFormatID = ReadUInt16();
                            // The format ID comes as two words, low word first.
                            PersonalityTable.PersonalityFormatID |= ((UInt32)ReadUInt16() << 16);
                            PersonalityTable.CurrentPersonality = ReadByte();
                            // One byte and one word after CurrentPersonality are read and dropped.
                            // The total is 2 + 4 + 1 + 1 + 2 = 10 bytes.
                            ReadByte();
                            ReadUInt16();
                            return PersonalityTable;
                        // Version 3.00 replaces the personality byte with a second 32-bit ID, read
                        // low word first in the same way: 2 + 4 + 4 = 10 bytes.
                        case 0x0300:
                            TMAConfigHeader300 PersonalityBootloaderTable = new TMAConfigHeader300();
                            PersonalityBootloaderTable.StructureVersion = StructureVersion;
                            PersonalityBootloaderTable.PersonalityFormatID = ReadUInt16();
                            PersonalityBootloaderTable.PersonalityFormatID |= ((UInt32)ReadUInt16() << 16);
                            PersonalityBootloaderTable.BootloaderFormatID = ReadUInt16();
                            PersonalityBootloaderTable.BootloaderFormatID |= ((UInt32)ReadUInt16() << 16);
                            return PersonalityBootloaderTable;
                        default:
                            // Only the version word has been read at this point. Callers must
                            // check for null before using the header.
                            return null;
                    }
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns the raw ADC count for one channel index, with no scaling to physical units.
        /// </summary>
        public int ReadAnalogValue(byte analogValue)
        {
            // Index 0 is temperature and comes signed. Indexes 1 to 12 come unsigned.
            if (analogValue > 12)
            {
                throw new ArgumentOutOfRangeException("analogValue", "The analog value must be between 0 and 12.");
            }
            // The range check runs before any lock is taken, so a bad index never starts an
            // exchange.
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_READ_ANALOGUE_VALUE);
                    // After the code come 0x01 and then the channel index.
                    WriteByte(0x01);
                    WriteByte(analogValue);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    // The signed read keeps a negative temperature. For example, the raw bits
                    // 0xFFF0 read as -16 on channel 0, but the same bits would read as 65520 on
                    // any other channel.
                    if (analogValue == 0)
                    {
                        // 12-bit signed ADC temperature value
                        return ReadInt16();
                    }
                    else
                    {
                        // 10-bit unsigned ADC value
                        return ReadUInt16();
                    }    
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends the serial number as ASCII bytes after 0x01. An empty string sends the frame with
        /// no serial bytes at all.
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
                    WriteByte(0x01);
                    // The length of the serial is not checked here. Every ASCII byte goes out as
                    // given, and characters outside ASCII turn into '?'.
                    byte[] serialNumberBytes = System.Text.Encoding.ASCII.GetBytes(baseSerialNumber);
                    // The reply is only checked for status, and nothing is read after it.
                    for (int i = 0; i < serialNumberBytes.Length; i++)
                    {
                        WriteByte(serialNumberBytes[i]);
                    }
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends the model number as ASCII bytes after 0x01. The check runs before any lock or
        /// write.
        /// </summary>
        public void SetModelNumber(string modelNumber)
        {
            // Model numbers longer than 15 characters or empty are refused before anything is
            // sent.
            if ((modelNumber == null) || (modelNumber.Length > 15) || (modelNumber.Length == 0))
            {
                throw new ArgumentOutOfRangeException("modelNumber", "The model number must be between 1 and 15 characters long.");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_MODEL_NUMBER);
                    WriteByte(0x01);
                    // The length check counts characters, and the ASCII encoding used here turns
                    // each one into a single byte, so 1 to 15 bytes go out.
                    byte[] modelNumberBytes = System.Text.Encoding.ASCII.GetBytes(modelNumber);
                    for (int i = 0; i < modelNumberBytes.Length; i++)
                    {
                        WriteByte(modelNumberBytes[i]);
                    }
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends the hardware version as 1 to 7 ASCII bytes after 0x01. Null, empty and longer
        /// strings are refused before anything is written.
        /// </summary>
        public void SetHardwareVersion(string hardwareVersion)
        {
            if ((hardwareVersion == null) || (hardwareVersion.Length > 7) || (hardwareVersion.Length == 0))
            {
                throw new ArgumentOutOfRangeException("hardwareVersion", "The hardware version must be between 1 and 7 characters long.");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_HARDWARE_VERSION);
                    WriteByte(0x01);
                    // Characters outside ASCII are sent as '?', as in the other string setters.
                    byte[] hardwareNumberBytes = System.Text.Encoding.ASCII.GetBytes(hardwareVersion);
                    for (int i = 0; i < hardwareNumberBytes.Length; i++)
                    {
                        WriteByte(hardwareNumberBytes[i]);
                    }
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends the vendor code as ASCII bytes after 0x01. Any string whose length is not two is
        /// refused before locking.
        /// </summary>
        public void SetVendorCode(string vendorCode)
        {
            // Exactly two characters are needed, which gives two ASCII bytes.
            if ((vendorCode == null) || (vendorCode.Length != 2))
            {
                throw new ArgumentOutOfRangeException("vendorCode", "The vendor code must be 2 characters.");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_VENDOR_CODE);
                    WriteByte(0x01);
                    // Non-ASCII characters are sent as '?'.
                    byte[] vendorCodeBytes = System.Text.Encoding.ASCII.GetBytes(vendorCode);
                    for (int i = 0; i < vendorCodeBytes.Length; i++)
                    {
                        WriteByte(vendorCodeBytes[i]);
                    }
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Accepts 0 to 6. A zero count is allowed and is sent like any other value.
        /// </summary>
        public void SetLNACount(byte lnaCount)
        {
            if (lnaCount > 6)
            {
                throw new ArgumentOutOfRangeException("lnaCount", "The LNA count must be 6 or less.");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_COUNT);
                    WriteByte(0x01);
                    // The one-element array means exactly one count byte follows the 0x01.
                    byte[] lnaCountBytes = new byte[] { lnaCount };
                    for (int i = 0; i < lnaCountBytes.Length; i++)
                    {
                        WriteByte(lnaCountBytes[i]);
                    }
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sets the receive and transmit band edges of one subunit. The frequencies are not
        /// range-checked or ordered before they are sent.
        /// </summary>
        public void SetLNAFrequencyBand(byte subunit, double rxFmin_MHz, double rxFmax_MHz, double txFmin_MHz, double txFmax_MHz)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_FREQUENCY_BAND);
                    // Here the subunit number takes the slot that holds 0x01 in the earlier
                    // setters.
                    WriteByte(subunit);
                    // Frequencies go on the wire in tenths of a MHz. For example, 1710.5 MHz gives
                    // 17105. The cast cuts off finer digits and does not fit values above 6553.5
                    // MHz.
                    ushort _rxFmin_Tenths_MHz = (ushort)(rxFmin_MHz * 10);
                    ushort _rxFmax_Tenths_MHz = (ushort)(rxFmax_MHz * 10);
                    ushort _txFmin_Tenths_MHz = (ushort)(txFmin_MHz * 10);
                    ushort _txFmax_Tenths_MHz = (ushort)(txFmax_MHz * 10);
                    // The four words go out in a fixed order: receive min, receive max, transmit
                    // min, transmit max.
                    WriteUInt16(_rxFmin_Tenths_MHz);
                    WriteUInt16(_rxFmax_Tenths_MHz);
                    WriteUInt16(_txFmin_Tenths_MHz);
                    WriteUInt16(_txFmax_Tenths_MHz);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends an attenuator voltage under the SET_GAIN_COMPENSATION code. GetGainCalData reads
        /// it back in the same unit through GET_GAIN_COMPENSATION.
        /// </summary>
        public void SetAttenuatorVoltage(byte subunit, ushort voltage_mV)
        {
            // The voltage is limited to 5000 mV before sending. The device may limit it further.
            if (voltage_mV > 5000)
            {
                throw new ArgumentOutOfRangeException("voltage_mV", "The attenuator voltage must be between 0 and 5000 millivolts.");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_COMPENSATION);
                    WriteByte(subunit);
                    // Millivolts are sent unscaled, so 2500 mV goes out as the word 2500.
                    WriteUInt16(voltage_mV);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        public void SetTempSlope(byte subunit, double slope)
        {
            // The slope is sent per thousandth with 10 fraction bits. For example, 0.0005 gives
            // 0.5 * 1024 = 512. Values from about 0.032 and up do not fit in a short.
            short slope4p10 = (short)(slope * 1000 * 1024);
            // The slope is converted before any lock is taken. The cast cuts toward zero, so
            // 0.00049 gives 501.76, which is sent as 501.
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_SLOPE);
                    WriteByte(subunit);
                    // WriteInt16 keeps the sign, so a slope of -0.0005 goes out as -512.
                    WriteInt16(slope4p10);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads back the attenuator voltage together with the temperature the device reports for
        /// one subunit.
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
                    WriteByte(subunit);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    TMAGainCalData gainCalData = new TMAGainCalData();
                    // The voltage comes back in millivolts, the unit SetAttenuatorVoltage sends.
                    gainCalData.AttenuatorVoltage_mV = ReadUInt16();
                    // The temperature comes in half degrees. For example, a raw value of 51 reads
                    // as 25.5 °C.
                    gainCalData.Temperature_degC = (double)ReadInt16() / 2;
                    return gainCalData;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends two gain values for one subunit as single quarter-dB bytes.
        /// </summary>
        public void SetGainProperties(byte subunit, double fetFailOffset_dB, double bypassGain_dB)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_PROPERTIES);
                    // The cast cuts rather than rounds, so 2.6 dB gives 10.4 and is sent as 10. A
                    // byte holds values from 0 to 63.75 dB.
                    WriteByte(subunit);
                    // Fet failure offset dB is in 1/4 dB
                    WriteByte((byte)(fetFailOffset_dB * 4));
                    // Measured bypass gain dB is in 1/4 dB
                    WriteByte((byte)(bypassGain_dB * 4));
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        
        /// <summary>
        /// Sets the gain range of one subunit. For a zero resolution it sends two range commands
        /// with a SetGain between them.
        /// </summary>
        public void SetGainRange(byte subunit, double min_dB, double max_dB, double resolution_dB)
        {
            // A zero resolution first sets a 1 dB resolution and moves the gain to the minimum,
            // then sends the zero resolution. This order matters: the gain has to be set while a
            // coarse step is still in force.
            if (resolution_dB == 0)
            {
                // Set the gain range once with the real values, but then use a resolution of
                // 1 dB as a high resolution prevents setting some of the gains on the modem, e.g.
                // at a resolution of 0.0625 dB this means 0.0625, 0.3125, 0.5625, 0.8125 dB cannot
                // be set.
                TmpSetGainRange(subunit, min_dB, max_dB, 1.0);
                // Uses the 1 dB range sent just before. With the final resolution in force, some
                // gains are refused.
                SetGain(subunit, min_dB);
            }
            // Reached in both cases. For a zero resolution this is the second range command, and
            // it follows SetGain. This method holds no lock of its own, so another thread's
            // command can run between its steps.
            TmpSetGainRange(subunit, min_dB, max_dB, resolution_dB);
        }

        /// <summary>
        /// Sends one range command exactly as given. Unlike SetGainRange, it never adds the
        /// coarse-step and SetGain steps.
        /// </summary>
        public void TmpSetGainRange(byte subunit, double min_dB, double max_dB, double resolution_dB)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_GAIN_RANGE);
                    WriteByte(subunit);
                    // Min and max gain dB is in 1/4 dB
                    WriteByte((byte)(min_dB * 4));
                    // A worked example: min 0 dB and max 30 dB give 0 and 120. A resolution of
                    // 0.25 dB gives 4, and 1.0 dB gives 16, the coarse step SetGainRange uses.
                    // Each value is cut, not rounded, to a byte.
                    WriteByte((byte)(max_dB * 4));
                    // Resolution dB is in 1/16 dB
                    WriteByte((byte)(resolution_dB * 16));
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends the full current and fault settings for one LNA subunit in one vendor frame.
        /// </summary>
        public void SetLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent, byte twoFET_FailCurrent, byte hysteresis, byte oneFET_FailRetries, byte twoFET_FailRetries, byte _spare, UInt16 oneFET_FailTimeout, UInt16 twoFET_FailTimeout, UInt16 lna_SwitchOnDelay)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    // The 16-bit timeouts are sent low byte first.
                    byte oneFET_FailTimeout_Lo = (byte)oneFET_FailTimeout;
                    byte oneFET_FailTimeout_Hi = (byte)(oneFET_FailTimeout >> 8);
                    byte twoFET_FailTimeout_Lo = (byte)twoFET_FailTimeout;
                    byte twoFET_FailTimeout_Hi = (byte)(twoFET_FailTimeout >> 8);
                    byte lna_SwitchOnDelay_Lo = (byte)lna_SwitchOnDelay;
                    byte lna_SwitchOnDelay_Hi = (byte)(lna_SwitchOnDelay >> 8);
                    // The 16-bit values are split before the frame starts, and the bytes below
                    // follow in a fixed order that the device reads by position.
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_LNA_BOARD_DATA);
                    WriteByte(subunit);
                    WriteByte(over_Current);
                    WriteByte(normal_Current);
                    WriteByte(oneFET_FailCurrent);
                    WriteByte(twoFET_FailCurrent);
                    WriteByte(hysteresis);
                    WriteByte(oneFET_FailRetries);
                    WriteByte(twoFET_FailRetries);
                    // The spare byte is sent as given, so its slot keeps the later fields at their
                    // positions.
                    WriteByte(_spare);
                    // A worked example: a timeout of 1000 (0x03E8) goes out as 0xE8 followed by
                    // 0x03.
                    WriteByte(oneFET_FailTimeout_Lo);
                    WriteByte(oneFET_FailTimeout_Hi);
                    WriteByte(twoFET_FailTimeout_Lo);
                    WriteByte(twoFET_FailTimeout_Hi);
                    WriteByte(lna_SwitchOnDelay_Lo);
                    WriteByte(lna_SwitchOnDelay_Hi);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }  
        /// <summary>
        /// Sends only the five current-monitor bytes from SetLNABoardData's layout, under the AISG2
        /// code. The retries, timeouts and switch-on delay are left out.
        /// </summary>
        public void SetIndividualLNABoardData(byte subunit, byte over_Current, byte normal_Current, byte oneFET_FailCurrent, byte twoFET_FailCurrent, byte hysteresis)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG2_VENDOR_CMD_SET_LNA_CURRENT_MONITOR_DATA);
                    WriteByte(subunit);
                    WriteByte(over_Current);
                    WriteByte(normal_Current);
                    WriteByte(oneFET_FailCurrent);
                    WriteByte(twoFET_FailCurrent);
                    WriteByte(hysteresis);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Writes the LNA-to-subunit map. The count is sent as given and is not checked against the
        /// array.
        /// </summary>
        public void SetLNASubunitMap(byte subunitCount, byte[] lnaSubunit)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG2_VENDOR_CMD_SET_LNA_SUBUNIT_MAP);
                    // A fixed 0x00 comes first, then the count, then the map entries.
                    WriteByte(0x00);
                    WriteByte(subunitCount);
                    // Exactly eight entries are sent whatever the count is, so the array must hold
                    // at least 8 bytes.
                    WriteByte(lnaSubunit[0]);
                    WriteByte(lnaSubunit[1]);
                    WriteByte(lnaSubunit[2]);
                    WriteByte(lnaSubunit[3]);
                    WriteByte(lnaSubunit[4]);
                    WriteByte(lnaSubunit[5]);
                    WriteByte(lnaSubunit[6]);
                    WriteByte(lnaSubunit[7]);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns the map as raw bytes with no parsing of a count.
        /// </summary>
        public byte[] GetLNASubunitMap()
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG2_VENDOR_CMD_GET_LNA_SUBUNIT_MAP);
                    WriteByte(0x00);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    // The map length is whatever remains in the reply, so it can be empty.
                    int readBytes = (int)BytesRemaining;
                    byte[] map = new byte[readBytes];
                    for (int i = 0; i < readBytes; i++)
                    {
                        map[i] = ReadByte();
                    }
                    return map;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads a block of up to 255 bytes, since the length is one byte, starting at a 16-bit
        /// offset.
        /// </summary>
        public byte[] ReadEEPROM(ushort offSet, byte length)
        {
            // A length of zero still sends a request and returns an empty array.
            byte[] data = new byte[length];
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    // The offset is sent low byte first.
                    byte offSet_Lo = (byte)(offSet);
                    byte offSet_Hi = (byte)(offSet >> 8);
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_EEPROM_READ);
                    WriteByte(0x00);
                    WriteByte(offSet_Lo);
                    WriteByte(offSet_Hi);
                    WriteByte(length);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    // Exactly the requested number of bytes is read, not whatever remains in the
                    // reply.
                    for (int i = 0; i < length; i++)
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
        /// Returns false when the device reports a failed test. Other vendor errors throw.
        /// </summary>
        public bool TestI2CEEPROM(byte eepromAddress)
        {
            // This starting value is always overwritten by the status check before it is returned.
            bool TestI2CEEPROM = false;
            // Only chip addresses 0 to 7 are taken.
            if (eepromAddress > 7)
            {
                throw new ArgumentOutOfRangeException("eepromAddress", "The eeprom address must be between 0 and 7");
            }
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteVendorCommandBegin();
                    WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_TEST_I2C_EEPROM);
                    WriteByte(0x01);
                    WriteByte(eepromAddress);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    // True on an OK status and false on a test-failed error. Any other vendor
                    // error throws from the call.
                    TestI2CEEPROM = ThrowExceptionIfBadVendorCommandStatus();
                    return TestI2CEEPROM;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }
        /// <summary>
        /// Asks for the TMA configuration with a standard message, not a vendor command, and
        /// returns only its first payload byte.
        /// </summary>
        public uint GetNoOfSubunits()
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_INQUIRE_TMA_CONFIGURATION);
                    WriteMessageEnd();
                    // Standard messages are matched by their own command code, unlike vendor
                    // requests.
                    _ResponseID = AISGCommand.AISG_INQUIRE_TMA_CONFIGURATION;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    // The configuration reply has two length bytes before the return code. The
                    // gain and mode replies read three bytes here.
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    uint Reading;
                    // A single byte is widened to uint, so the result is 0 to 255. The rest of the
                    // reply, if any, is not read.
                    Reading = ReadByte();

                    return Reading;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns the firmware part number the device reports, as text.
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
                    WriteByte(0x00);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    // The text length comes from the reply, so an empty reply gives an empty
                    // string.
                    int readBytes = (int)BytesRemaining;
                    byte[] fwStr = new byte[readBytes];
                    for (int i = 0; i < readBytes; i++)
                    {
                        fwStr[i] = ReadByte();
                    }
                    // The whole rest of the reply is taken as ASCII text. Bytes above 127 read as
                    // '?'.
                    return System.Text.Encoding.ASCII.GetString(fwStr);
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sends a board part number of exactly BOARD_PART_NUMBER_LENGTH characters. The check runs
        /// before any lock is taken.
        /// </summary>
        public void SetBoardPartNumber(string boardPartNumber)
        {
            // Needs exactly seven characters. A null string throws a NullReferenceException.
            if (boardPartNumber.Length == BOARD_PART_NUMBER_LENGTH)
            {
                lock (_CommandLock)
                {
                    lock (_MessageLock)
                    {
                        _Error = null;
                        WriteVendorCommandBegin();
                        WriteByte((byte)VendorCommand.AISG_VENDOR_CMD_SET_BOARD_PART_NUMBER);
                        WriteByte(0x00);
                        char[] boardPartNumberChars = boardPartNumber.ToCharArray();
                        // The loop count is the constant, which the check above makes equal to the
                        // string's length.
                        for (int i = 0; i < BOARD_PART_NUMBER_LENGTH; i++)
                        {
                            // Each char is cut to its low byte, so only 8-bit text is sent as is.
                            WriteByte((byte)boardPartNumberChars[i]);
                        }
                        WriteVendorCommandEnd();
                        _ResponseID = (byte)AISG20Command.VendorCommand;
                        _CommandEvent.Reset();
                    }
                    try
                    {
                        if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                        {
                            throw CommandTimeout();
                        }
                        ThrowExceptionIfErrorReceived();
                        ThrowExceptionIfBadVendorCommandStatus();
                        return;
                    }
                    finally
                    {
                        _MessageEvent.Set();
                    }
                }
            }
            else
            {
                // The parameter name here is capitalised differently from the method's own
                // parameter.
                throw new ArgumentOutOfRangeException("BoardPartNumber", "The board part number must be " + BOARD_PART_NUMBER_LENGTH.ToString() + " long.");
            }
        }

        /// <summary>
        /// Same exchange as GetFirmwarePartNumber with the board part number code. A string written
        /// by SetBoardPartNumber would come back through this call.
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
                    WriteByte(0x00);
                    WriteVendorCommandEnd();
                    _ResponseID = (byte)AISG20Command.VendorCommand;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ThrowExceptionIfBadVendorCommandStatus();
                    int readBytes = (int)BytesRemaining;
                    byte[] boardPartNoStr = new byte[readBytes];
                    for (int i = 0; i < readBytes; i++)
                    {
                        boardPartNoStr[i] = ReadByte();
                    }
                    return System.Text.Encoding.ASCII.GetString(boardPartNoStr);
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sets the gain of one subunit with a standard TMA message, rounding to the nearest
        /// quarter dB. Range and resolution set earlier by SetGainRange can make the device refuse
        /// some values.
        /// </summary>
        public void SetGain(byte subunit, double gain_dB)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_SET_TMA_GAIN);
                    WriteByte(subunit);
                    // Rounds to the nearest quarter dB, for example 12.6 dB gives 50.4 and is sent
                    // as 50. The cast does not check values past 63.75 dB.
                    byte gainQuarters = (byte)Math.Round((gain_dB / 0.25), 0);
                    WriteByte(gainQuarters);
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_SET_TMA_GAIN;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    // These three bytes are skipped without checking. Only the return code that
                    // follows is tested.
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ReadByte(); // Length
                    // A non-success code throws here. The gain reply has nothing more to read.
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads the gain of one subunit as a multiple of 0.25 dB.
        /// </summary>
        public double GetGain(byte subunit)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_GET_TMA_GAIN);
                    WriteByte(subunit);
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_GET_TMA_GAIN;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    // A worked round trip: SetGain with 12.6 dB sends 50, and this method then
                    // returns 12.5.
                    double Gain;
                    // The reply byte counts quarters of a dB, so 50 reads as 12.5 dB.
                    Gain = 0.25 * ReadByte();

                    return Gain;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Sets the mode of one subunit. The reply is checked only for its return code.
        /// </summary>
        public void SetMode(byte subunit, AISGTMAMode mode)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_SET_TMA_MODE);
                    WriteByte(subunit);
                    // The enum's numeric value is sent as a single byte.
                    byte modeByte = (byte)mode;
                    WriteByte(modeByte);
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_SET_TMA_MODE;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads the mode of one subunit from the byte after the return code.
        /// </summary>
        public AISGTMAMode GetMode(byte subunit)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_GET_TMA_MODE);
                    WriteByte(subunit);
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_GET_TMA_MODE;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    AISGTMAMode Mode;
                    // Any byte casts to the enum, even one that matches no named AISGTMAMode
                    // value.
                    Mode = (AISGTMAMode)ReadByte();

                    return Mode;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Writes one device data field of one subunit. The data part of the frame is set to the
        /// field's table length.
        /// </summary>
        public void SetDeviceData(byte subunit, AISGDeviceDataField field, byte[] data)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_SET_TMA_DEVICE_DATA);
                    WriteByte(subunit);
                    // The field is written as its enum byte. Its length then comes from
                    // _FieldLength.
                    WriteByte((byte)field);
                    // Data shorter than the field's fixed length is padded with leading zero
                    // bytes, so the value ends up right-aligned. For example, 2 bytes for a
                    // 15-byte field send 13 zeros and then the 2 bytes.
                    if ((data.Length < this._FieldLength[field]))
                    {
                        for (int j = 0; (j <
                                    (this._FieldLength[field] - data.Length)); j++)
                        {
                            WriteByte(0);
                        }
                    }
                    // Data longer than the field's length is cut off after the first bytes that
                    // fit, so the frame never goes over the field's size. If a field has no entry
                    // in the length table, the lookup throws before anything is sent.
                    for (int i = 0;
                                (i < data.Length && i < this._FieldLength[field]); i++)
                    {
                        // A worked example: for AISG_HARDWARE_VERSION, with length 2, an array of
                        // 3 bytes sends its first 2 bytes, and an empty array sends 2 zero bytes.
                        WriteByte(data[i]);
                    }
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_SET_TMA_DEVICE_DATA;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ReadByte(); // Length
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    return;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

        /// <summary>
        /// Reads one device data field of one subunit. The size comes from the reply, not from
        /// _FieldLength.
        /// </summary>
        public byte[] GetDeviceData(byte subunit, AISGDeviceDataField field)
        {
            lock (_CommandLock)
            {
                lock (_MessageLock)
                {
                    _Error = null;
                    WriteMessageBegin(AISGCommand.AISG_GET_TMA_DEVICE_DATA);
                    WriteByte(subunit);
                    WriteByte((byte)field);
                    WriteMessageEnd();
                    _ResponseID = AISGCommand.AISG_GET_TMA_DEVICE_DATA;
                    _CommandEvent.Reset();
                }
                try
                {
                    if (_CommandEvent.WaitOne(AISG20Node.CMD_TIMEOUT) == false)
                    {
                        throw CommandTimeout();
                    }
                    ThrowExceptionIfErrorReceived();
                    UInt16 DataLength;
                    // The length arrives low byte first, so the bytes 0x11 and 0x00 give 17.
                    DataLength = ReadByte();
                    DataLength |=
                       (UInt16)(ReadByte() << 8);
                    // This is the subunit byte that the length field counts.
                    ReadByte();
                    // The length field counts the subunit byte and the return code byte, so each
                    // read of those two bytes takes one off. For example, a length of 17 leaves 15
                    // data bytes.
                    --DataLength;
                    ThrowExceptionIfBadReturnCode(ReadByte()); // RC
                    --DataLength;
                    // The returned array keeps any zero padding the device stored. None is
                    // stripped to undo SetDeviceData's right alignment.
                    byte[] Data = new byte[DataLength];
                    for (int i = 0; i < DataLength; i++)
                    {
                        Data[i] = ReadByte();
                    }
                    return Data;
                }
                finally
                {
                    _MessageEvent.Set();
                }
            }
        }

    }
}
