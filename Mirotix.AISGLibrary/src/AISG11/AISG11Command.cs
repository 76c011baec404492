namespace Mirotix.AISG.Library.AISG11
{
    /// <summary>
    /// Defines the AISG 1.1 command values. Passed to the device encapsulated in the I-Frame.
    /// </summary>
    public enum AISG11Command : byte
    {
        /// <summary>
        /// Reserved.
        /// </summary>
        RESERVED = 0x01,

        /// <summary>
        /// Returns the device's RET/TMA type as a device type enum.
        /// </summary>
        GetDeviceType = 0x02,

        /// <summary>
        /// Initiates a device reset.
        /// </summary>
        Reset = 0x03,

        /// <summary>
        /// Gets the error status reported by each of the devices subunits.
        /// </summary>
        GetErrorStatus = 0x04,

        /// <summary>
        /// Returns the device's firmware version information.
        /// </summary>
        GetInfo = 0x05,

        /// <summary>
        /// Clears any active alarms from the device.
        /// </summary>
        ClearAlarms = 0x06,

        /// <summary>
        /// Lists the RET alarms, as well as the TMA alarm LEDs status.
        /// </summary>
        Alarm = 0x07,

        /// <summary>
        /// Enables the operation of the device after it has been disabled.
        /// </summary>
        EnableDevice = 0x08,

        /// <summary>
        /// Disables the operation of the device.
        /// </summary>
        DisableDeivce = 0x09,

        /// <summary>
        /// Performs a self-test on the device.
        /// </summary>
        SelfTest = 0x0A,

        /// <summary>
        /// Reads memory from the device.
        /// </summary>
        ReadMemory = 0x0B,

        /// <summary>
        /// Writes memory to the device EEPROM.
        /// </summary>
        WriteMemory = 0x0C,

        /// <summary>
        /// Returns the supported RS-485 baud rates of the addressed device.
        /// </summary>
        GetSupportedBitRates = 0x0D,

        /// <summary>
        /// Sets the data in the device's EEPROM.
        /// </summary>
        SetDeviceData = 0x0E,

        /// <summary>
        /// Returns the data in the device's EEPROM.
        /// </summary>
        GetDeviceData = 0x0F,

        /// <summary>
        /// Copies data stored in the device's (optionally separate) EEPROM to the user memory
        /// space. This area is used when the device is in Mapped Check mode.
        /// </summary>
        /// <remarks>This function is only used for antennas.</remarks>
        ReadUserData = 0x10,

        /// <summary>
        /// Copies data stored in the device's (optionally separate) EEPROM to the device's 
        /// user memory space.
        /// </summary>
        /// <remarks>This function is only used for antennas.</remarks>
        WriteUserData = 0x11,

        /// <summary>
        /// Starts updating the software in the device, with an optional NOP before any payload.
        /// </summary>
        DownloadStart = 0x2E,

        /// <summary>
        /// Starts the store of data to the device, with an optional NOP before any payload.
        /// </summary>
        StoreDataStart = 0x20,

        /// <summary>
        /// Indicates the device is now about to receive a block of data.
        /// </summary>
        StoreDataBlockSegment = 0x21,

        /// <summary>
        /// As on DownloadStart, but ends with EOT and an optional checksumshort.
        /// </summary>
        DownloadEnd = 0x22,

        /// <summary>
        /// Performs device calibration using internal encoders for RET.
        /// </summary>
        Calibrate = 0x31,

        /// <summary>
        /// Similar to WriteUserData, but no constraints on data.
        /// </summary>
        SendConfigData = 0x32,

        /// <summary>
        /// Tells the addressed device (antenna) to maintain a specified tilt angle.
        /// </summary>
        SetTilt = 0x33,

        /// <summary>
        /// Returns all actual antenna tilt angles.
        /// </summary>
        GetTilt = 0x34,

        /// <summary>
        /// Sets the attenuation mode of a TMA amplifier.
        /// </summary>
        SetTMAMode = 0x40,

        /// <summary>
        /// Returns the attenuation mode of each TMA amplifier.
        /// </summary>
        GetTMAMode = 0x41,

        /// <summary>
        /// Unused.
        /// </summary>
        SetTMAGain = 0x42,

        /// <summary>
        /// Unused.
        /// </summary>
        GetTMAGain = 0x43,

        /// <summary>
        /// Used for proprietary extensions to the AISG commands. Allows non-standard commands to be passed.
        /// </summary>
        VendorCommand = 0xFF
    }
}
