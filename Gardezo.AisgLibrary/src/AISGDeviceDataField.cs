/*
 * Maps device data field names to the one-byte codes that stand for them; because the enum is
 * backed by byte, each member converts to a single byte.
 */
namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// Byte codes of device data fields. The numbering has gaps, so code must not assume the values
    /// are contiguous.
    /// </summary>
    public enum AISGDeviceDataField : byte
    {
        AntennaModelNumber = 0x01,

        AntennaSerialNumber = 0x02,

        AntennaFrequencyBand = 0x03,

        MaximumElectricalTilt = 0x06,

        MinimumElectricalTilt = 0x07,

        ReceiveFrequencyBand = 0x14,

        TransmitFrequencyBand = 0x15,

        MaximumSupportedGain = 0x16,

        MinimumSupportedGain = 0x17,

        GainResolution = 0x18,

        InstallationDate = 0x21,

        InstallerID = 0x22,

        BaseStationID = 0x23,

        SectorID = 0x24,

        AntennaBearing = 0x25,

        InstalledMechanicalTilt = 0x26,

        /// <summary>
        /// Members from here on have no explicit value, so each is one more than the member before
        /// it: this one is 0x27, and Reserved is 0x2F.
        /// </summary>
        AssemblyIndentification,
        StockOfferingCode,
        ClockFrequencyStability,
        FirmwareVersion,
        PortNumber,
        ModelIdentification,
        ProgrammingIdentification,
        MaximumPowerClass,
        Reserved,

        /// <summary>
        /// The implicit run continues after Reserved, so this member is 0x30 and the last is 0x38.
        /// Inserting a member anywhere above shifts every later code.
        /// </summary>
        AISG_MANUFACTURER_ID,
        AISG_UNIT_HARDWARE_IDENTIFICATION,
        AISG_HARDWARE_VERSION,
        AISG_ANT_RCU_RET_COMBINATION_DATA,
        AISG_ANT_RCU_RET_COMBINATION_LENGTHS,
        AISG_ANT_RCU_RET_COMBINATION_NAMES,
        AISG_RET_EEPROM_ADDRESS_TMA,
        AISG_RET_CONTROL_BITS_TMA,
        AISG_MAX_RET_POWER_CURRENT_TMA
    }
}
