namespace Gardezo.AisgLibrary.Aisg20
{
    /// <summary>
    /// Codes up to 0x1E keep the same values as in version 1.1, so a byte maps to the same meaning
    /// in either enum.
    /// </summary>
    public enum AISG20ReturnCode : byte
    {
        OK = 0x0,
        ACTUATOR_DETECTION_FAIL = 0x01,
        ALARM_ACTUATOR_JAM_PERMANENT = 0x02,
        ALARM_ACTUATOR_JAM_TEMPORARY = 0x03,
        BLOCK_NUM_SEQ_ERROR = 0x04,
        BUSY = 0x05,
        CHECKSUM_ERROR = 0x06,
        COMMAND_SEQ_ERROR = 0x07,
        DATA_ERROR = 0x08,
        DEVICE_DISABLED = 0x09,
        ALARM_EEPROM_ERROR = 0x0A,
        FAIL = 0x0B,
        ALARM_FLASH_ERASE_ERROR = 0x0C,
        ALARM_FLASH_ERROR = 0x0D,
        ALARM_NOT_CALIBRATED = 0x0E,
        ALARM_NOT_SCALED = 0x0F,
        //0x10 Reserved
        ALARM_OTHER_HW_ERROR = 0x11,
        ALARM_OTHER_SW_ERROR = 0x12,
        OUT_OF_RANGE = 0x13,
        ALARM_POSITION_LOST = 0x14,
        ALARM_RAM_ERROR = 0x15,
        SEGMENT_NUM_SEQ_ERROR = 0x16,
        ALARM_UART_ERROR = 0x17,
        //0x18 Reserved
        UNKNOWN_COMMAND = 0x19,
        ALARM_TMA_MINOR = 0x1A,
        ALARM_TMA_MAJOR = 0x1B,
        TMA_GAIN_OUT_OF_RANGE = 0x1C,
        READ_ONLY = 0x1D,
        UNKNOWN_PARAMETER = 0x1E,
        //0x1F - 0x20 Reserved
        SOFTWARE_MISSING = 0x21,
        //0x22 - 0x23 Reserved
        FORMAT_ERROR = 0x24,
        UNSUPPORTED_PROCEDURE = 0x25,
        INVALID_PROCEDURE_SEQUENCE = 0x26,
        ACTUATOR_INTERFERENCE = 0x27
        //0x29 - 0xFE Reserved
    }

    //The "Notes" that are applicable to AISG1.1 for many commands are NOT applicable in AISG2.0
    //since support for multi-antenna devices was introduced. A command that was previously a 
    //"Note" command may have an "M" version where the first argument is the antennaID. 
    //If there is no "M" version of the command then the note still applies.

    public enum AISG20Command : byte
    {
        //0x00 - 0x02 Reserved
        ResetSoftware = 0x03,
        //0x04 Reserved
        GetInfo = 0x05,
        //0x06 - 0x09 Reserved
        RETSelfTest = 0x0A,
        //0x0B - 0x0D Reserved
        RETCalibrate = 0x31,
        /// <summary>
        /// 0x32 shares its value with SendConfigData in version 1.1; decode command bytes with the
        /// enum for the node's protocol version.
        /// </summary>
        SetSoftMinMaxTilt = 0x32,
        RETSetTilt = 0x33,
        RETGetTilt = 0x34,
        RETSetDeviceData = 0x0E,
        RETGetDeviceData = 0x0F,
        ReadUserData = 0x10,
        WriteUserData = 0x11,

        /// <summary>
        /// Download commands moved to 0x40-0x42, so the version 1.1 values are not valid here.
        /// </summary>
        DownloadStart = 0x40,
        DownloadApplication = 0x41,
        DownloadEnd = 0x42,

        //0x43 - 0x44 Reserved
        VendorCommand = 0x90,
        //0x70 - 0x7F Reserved for TMA

        TMASetMode = 0x70,
        TMAGetMode = 0x71,
        TMASetGain = 0x72,
        TMAGetGain = 0x73,
        TMASetDeviceData = 0x74,
        TMAGetDeviceData = 0x75,
        //0x76 - 0x78 Reserved for TMA
        TMAGetNumberOfSubunits = 0x79,
        //0x7A - 0x7F Reserved

        //Multi-antenna RET - not supported by Control devices, which were implemented in one of the AISG2.0 revisions before rev 4316
        MultiAntennaRETSetTilt = 0x81,
        MultiAntennaRETGetTilt = 0x82,
        MultiAntennaRETSetDeviceData = 0x83,
        MultiAntennaRETGetDeviceData = 0x84,
        MultiAntennaRETGetNumAntennas = 0x88,
    }
}
