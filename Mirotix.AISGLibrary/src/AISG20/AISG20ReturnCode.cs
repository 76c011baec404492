using System.ComponentModel;

namespace Mirotix.AISG.Library.AISG20
{
    /// <summary>
    /// Defines the AISG 2.0 return code values. Returned in the response frame.
    /// </summary>
    public enum AISG20ReturnCode : byte
    {
        /// <summary>
        /// The command was successful.
        /// </summary>
        OK = 0x00,

        /// <summary>
        /// The RET motor rotated in the wrong direction. This alarm cannot be cleared.
        /// </summary>
        /// <remarks>This code only applies to physical RET devices.</remarks>
        [Description("")]
        ACTUATOR_DETECTION_FAIL = 0x01,

        /// <summary>
        /// The RET has been obstructed from moving freely. This flag remains active until
        /// the obstruction is removed and the antenna is calibrated.
        /// </summary>
        /// <remarks>This code only applies to physical RET devices.</remarks>
        ALARM_ACTUATOR_JAM_PERMANENT = 0x02,

        /// <summary>
        /// The RET has been obstructed from moving. This alarm can be cleared through
        /// ClearAlarm is available.
        /// </summary>
        /// <remarks>This code only applies to physical RET devices.</remarks>
        ALARM_ACTUATOR_JAM_TEMPORARY = 0x03,

        /// <summary>
        /// Use when the block number sent is out of sequence. First block sent must be
        /// numbered x'01'. Blocks are ordered sequentially, beginning with x'01', wrapping
        /// back to x'01' after x'FF'. Data portion must be 254 bytes. Only applies to
        /// WriteMemory and SendConfigData
        /// </summary>
        BLOCK_NUM_SEQ_ERROR = 0x04,

        /// <summary>
        /// The current command is busy and could not be executed. Most likely the device
        /// is performing basic routines, such as performing a self test or calibrating. In
        /// this case, it is busy and cannot execute another command whilst currently processing
        /// another.
        /// </summary>
        BUSY = 0x05,

        /// <summary>
        /// The checksum value in a received message does not match the calculated checksum.
        /// </summary>
        /// <remarks>This code only applies to raw serial protocol, not HDLC.</remarks>
        CHECKSUM_ERROR = 0x06,

        /// <summary>
        /// Use this code for the following conditions:<br/>
        /// a) Payload data received in the wrong frame.<br/>
        /// b) Unnecessary payload data received.<br/>
        /// c) Invalid contiguity flags received.<br/>
        /// d) Invalid checksumshort received.<br/>
        /// </summary>
        COMMAND_SEQ_ERROR = 0x07,

        /// <summary>
        /// Invalid data was sent in a message.
        /// </summary>
        DATA_ERROR = 0x08,

        /// <summary>
        /// The addressed device is disabled.
        /// </summary>
        DEVICE_DISABLED = 0x09,

        /// <summary>
        /// EEPROM failure detected in device.
        /// </summary>
        ALARM_EEPROM_ERROR = 0x0A,

        /// <summary>
        /// The command was rejected by the device and no return code was specified.
        /// </summary>
        FAIL = 0x0B,

        /// <summary>
        /// Failure to erase Flash portion of device, for internal use only.
        /// </summary>
        ALARM_FLASH_ERASE_ERROR = 0x0C,

        /// <summary>
        /// Failure to write Flash portion of device, for internal use only.
        /// </summary>
        ALARM_FLASH_ERROR = 0x0D,

        /// <summary>
        /// The application device is not calibrated.
        /// </summary>
        /// <remarks>This code only applies to physical RET devices.</remarks>
        ALARM_NOT_CALIBRATED = 0x0E,

        /// <summary>
        /// The application device does not have a valid electrical tilt scaling profile.
        /// </summary>
        /// <remarks>This code only applies to RET devices.</remarks>
        ALARM_NOT_SCALED = 0x0F,

        /// <summary>
        /// Problem has been identified in the hardware but is not covered by any other error
        /// code.
        /// </summary>
        ALARM_OTHER_HW_ERROR = 0x11,

        /// <summary>
        /// Problem has been identified in the software but is not covered by any other error
        /// code.
        /// </summary>
        ALARM_OTHER_SW_ERROR = 0x12,

        /// <summary>
        /// A command was sent to the TMA amplifier with an out of range value. The limits
        /// are as follows:<br/>
        /// Electrical Tilt Angle (theta; degrees): -2 to 15.<br/>
        /// Electrical Tilt Phase (delta; degrees): 0 to 360.<br/>
        /// </summary>
        /// <remarks>NOTE: When the value of Theta is set to less than 0.0 degrees, the
        /// delta value is automatically increased by 180.0 degrees and the Theta value is
        /// set to the absolute value of the original Theta setting. This results in the
        /// same electrical tilt angle and is included in the above limits.</remarks>
        OUT_OF_RANGE = 0x13,

        /// <summary>
        /// The RET position is unknown. This alarm can be cleared at any time.
        /// </summary>
        /// <remarks>This code only applies to RET devices.</remarks>
        ALARM_POSITION_LOST = 0x14,

        /// <summary>
        /// RAM failure detected in device.
        /// </summary>
        ALARM_RAM_ERROR = 0x15,

        /// <summary>
        /// Use when the segment number sent is out of sequence. First segment sent must be
        /// numbered x'01'. Segments are ordered sequentially, beginning with x'01', wrapping
        /// back to 1 after x'FF'. Only applies to WriteMemory and SendConfigData.
        /// </summary>
        SEGMENT_NUM_SEQ_ERROR = 0x16,

        /// <summary>
        /// The UART detects a framing error or the receipt of a break character.
        /// </summary>
        ALARM_UART_ERROR = 0x17,

        /// <summary>
        /// Unknown AISG command received.
        /// </summary>
        UNKNOWN_COMMAND = 0x19,

        /// <summary>
        /// TMA minor alarm due to supply voltage, current, LNA gain or temperature. This
        /// alarm can be cleared by issuing ClearAlarms.
        /// </summary>
        ALARM_TMA_MINOR = 0x1A,

        /// <summary>
        /// TMA major alarm due to supply voltage, current, LNA gain or temperature. This
        /// alarm can be cleared by issuing ClearAlarms.
        /// </summary>
        ALARM_TMA_MAJOR = 0x1B,

        /// <summary>
        /// The gain response of the TMA due to changes in the attenuator and/or temperature
        /// is out of the TMA's supported range.
        /// </summary>
        TMA_GAIN_OUT_OF_RANGE = 0x1C,

        /// <summary>
        /// The parameter being set by the command is flagged in device memory as read only
        /// and cannot be altered via AISG.
        /// </summary>
        READ_ONLY = 0x1D,

        /// <summary>
        /// The parameter being read by the command is flagged in device memory as unavailable
        /// and cannot be read via AISG.
        /// </summary>
        UNKNOWN_PARAMETER = 0x1E,

        // 0x1F is Unused

        /// <summary>
        /// The requested software is missing.
        /// </summary>
        /// <remarks>This return code is only applicable for TMAs.</remarks>
        SOFTWARE_MISSING = 0x21,

        // 0x22 is Unused
        // 0x23 is Unused

        /// <summary>
        /// The format of the request was incorrect or the information was malformed.
        /// </summary>
        FORMAT_ERROR = 0x24,


        /// <summary>
        /// The requested procedure is not supported in this version or combination of devices.
        /// </summary>
        UNSUPPORTED_PROCEDURE = 0x25,

        /// <summary>
        /// Procedure could not be performed with the specified sequence. Example: self-test
        /// is only allowed on a non-initialised RET. If a command is received for a RET
        /// that does not expect the command yet then this return code is returned.
        /// </summary>
        INVALID_PROCEDURE_SEQUENCE = 0x26,

        /// <summary>
        /// Indicates that movement of the RET could have easily interfered with other
        /// antenna RETs in the system. Example: In shared reflector RETs, they rotate around
        /// a shared pivot. If any movement by one RET can cause another RET to interfere
        /// mechanically they include this return code. This return code is returned only
        /// for the RETs whose navigation has been rejected. Also note that the receipt of
        /// this return code implies that the requested RET did not move at all. For those
        /// systems that include multiple levels of interference it would be possible to
        /// receive the more specific ACTUATOR_JAM_PERMANENT or ACTUATOR_JAM_TEMPORARY
        /// return codes.
        /// </summary>
        ACTUATOR_INTERFERENCE = 0x27
    }
}
