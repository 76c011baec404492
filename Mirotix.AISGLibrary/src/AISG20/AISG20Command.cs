namespace Mirotix.AISG.Library.AISG20
{
    /// <summary>
    /// Defines the AISG 2.0 command values. Passed to the device encapsulated in the I-Frame.
    /// </summary>
    public enum AISG20Command : byte
    {
        /// <summary>
        /// Performs a software reset. System will reboot.
        /// </summary>
        ResetSoftware = 0x03,

        /// <summary>
        /// Gets any device info.
        /// </summary>
        GetInfo = 0x05,

        /// <summary>
        /// Performs a RET self test.
        /// </summary>
        RETSelfTest = 0x0A,

        /// <summary>
        /// Calibrates an antenna. Calibration procedure starts only in case of proper RET_TiltM value.
        /// </summary>
        RETCalibrate = 0x31,

        /// <summary>
        /// Tells an antenna that it must maintain a new tilt angle. TiltM value is stored in EEPROM.
        /// </summary>
        RETSetTilt = 0x33,

        /// <summary>
        /// Tells an antenna to report the required tilt.
        /// </summary>
        RETGetTilt = 0x34,

        /// <summary>
        /// Writes to the device data area of the EEPROM.
        /// </summary>
        RETSetDeviceData = 0x0E,

        /// <summary>
        /// Reads the device data area of the EEPROM.
        /// </summary>
        RETGetDeviceData = 0x0F,

        /// <summary>
        /// Reads the specified number of bytes from the user storage memory at a given offset.
        /// </summary>
        ReadUserData = 0x10,

        /// <summary>
        /// Writes the specified number of bytes in the user storage memory beginning at a
        /// given offset. The user storage memory is a 32 byte section.
        /// </summary>
        WriteUserData = 0x11,

        /// <summary>
        /// Starts downloading application software, with an optional NOP before any payload.
        /// </summary>
        DownloadStart = 0x40,

        /// <summary>
        /// Application image is downloaded in 1 kilobyte blocks.
        /// </summary>
        DownloadApplication = 0x41,

        /// <summary>
        /// Application image download has completed. The EOT character is sent with the
        /// X/L/E fields.
        /// </summary>
        DownloadEnd = 0x42,

        /// <summary>
        /// Used for proprietary extensions to the AISG commands. Allows non-standard commands to be passed.
        /// </summary>
        /// <remarks>The AISG commands are placed inside the vendor command followed by the AISG command.
        /// When the vendor command is received by the RET/TMA, the 'vendor extensions' are removed and
        /// the AISG command passed on as a standard AISG command.</remarks>
        VendorCommand = 0x90,

        /// <summary>
        /// Sets the attenuation mode of each TMA idependantly.
        /// </summary>
        TMASetMode = 0x70,

        /// <summary>
        /// Returns the attenuation mode of each TMA amplifier.
        /// </summary>
        TMAGetMode = 0x71,

        /// <summary>
        /// Sets the attenuation of each TMA idependantly.
        /// </summary>
        TMASetGain = 0x72,

        /// <summary>
        /// Returns the actual attenuation in dB as determined empirically for each TMA.
        /// </summary>
        TMAGetGain = 0x73,

        /// <summary>
        /// Used to write to the device data area of each TMA.
        /// </summary>
        TMASetDeviceData = 0x74,

        /// <summary>
        /// Used to read from the device data area of each TMA.
        /// </summary>
        TMAGetDeviceData = 0x75,

        /// <summary>
        /// gets the number of RET subunits in this device
        /// </summary>
        TMAGetNumberOfSubunits = 0x79,

        /// <summary>
        /// Similar to the RET Set Tilt command, but used on a multi-antenna RET device.
        /// </summary>
        MultiAntennaRETSetTilt = 0x81,

        /// <summary>
        /// Similar to the RET Get Tilt command, but used on a multi-antenna RET device.
        /// </summary>
        MultiAntennaRETGetTilt = 0x82,

        /// <summary>
        /// Similar to the RET Set Device Data command, but used on a multi-antenna RET
        /// device.
        /// </summary>
        MultiAntennaRETSetDeviceData = 0x83,

        /// <summary>
        /// Similar to the RET Get Device Data command, but used on a multi-antenna RET
        /// device.
        /// </summary>
        MultiAntennaRETGetDeviceData = 0x84,

        /// <summary>
        /// used to find the number of antennas that can be manipulated by this RET. if an
        /// address in the commands above is greater than the number of antennas in the RET,
        /// then an error is generated
        /// </summary>
        MultiAntennaRETGetNumAntennas = 0x88
    }
}
