/*
 * AISG 1.1 return codes and command codes, declared as byte-backed enums so that each member
 * converts to and from exactly one byte value by a plain cast.
 */
namespace Gardezo.AisgLibrary.Aisg11
{
    /// <summary>
    /// Values run from 0x00 to 0x1E with no members for 0x10 and 0x18. Casting either of those
    /// bytes gives an unnamed value that prints as its number.
    /// </summary>
    public enum AISG11ReturnCode : byte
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
        ALARM_OTHER_HW_ERROR = 0x11,
        ALARM_OTHER_SW_ERROR = 0x12,
        OUT_OF_RANGE = 0x13,
        ALARM_POSITION_LOST = 0x14,
        ALARM_RAM_ERROR = 0x15,
        SEGMENT_NUM_SEQ_ERROR = 0x16,
        ALARM_UART_ERROR = 0x17,
        UNKNOWN_COMMAND = 0x19,
        ALARM_TMA_MINOR = 0x1A,
        ALARM_TMA_MAJOR = 0x1B,
        TMA_GAIN_OUT_OF_RANGE = 0x1C,
        READ_ONLY = 0x1D,
        UNKNOWN_PARAMETER = 0x1E
    }

    /// <summary>
    /// Members are grouped by function, not by value. ReadMemory (0x0B) and WriteMemory (0x0C) are
    /// listed after WriteUserData (0x11), and DownloadStart (0x2E) comes before StoreDataStart
    /// (0x20).
    /// </summary>
    public enum AISG11Command : byte
    {
        RESERVED = 0x01,
        GetDeviceType = 0x02,
        Reset = 0x03,
        GetErrorStatus = 0x04,
        GetInfo = 0x05,
        ClearAlarms = 0x06,
        Alarm = 0x07,
        EnableDevice = 0x08,
        DisableDeivce = 0x09,
        SelfTest = 0x0A,
        GetSupportedBitRates = 0x0D,
        SetDeviceData = 0x0E,
        GetDeviceData = 0x0F,
        ReadUserData = 0x10,
        WriteUserData = 0x11,
        ReadMemory = 0x0B,
        WriteMemory = 0x0C,
        DownloadStart = 0x2E,
        StoreDataStart = 0x20,
        StoreDataBlockSegment = 0x21,
        DownloadEnd = 0x22,
        Calibrate = 0x31,
        SendConfigData = 0x32,
        SetTilt = 0x33,
        GetTilt = 0x34,
        SetTMAMode = 0x40,
        GetTMAMode = 0x41,
        SetTMAGain = 0x42,
        GetTMAGain = 0x43,
        /// <summary>
        /// 0xFF is the largest value a byte-backed member can hold.
        /// </summary>
        VendorCommand = 0xFF
    }
}
