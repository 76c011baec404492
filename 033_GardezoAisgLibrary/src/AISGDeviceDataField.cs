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

        // The names the AISG 2.0 RET and TMA field-width tables use for the same fields (their
        // widths 15, 17, 2, 6, 5, 32, 32, 2, 2 are those of the fields above, in this order).

        AssemblyIndentification = AntennaModelNumber,
        StockOfferingCode = AntennaSerialNumber,
        ClockFrequencyStability = AntennaFrequencyBand,
        FirmwareVersion = InstallationDate,
        PortNumber = InstallerID,
        ModelIdentification = BaseStationID,
        ProgrammingIdentification = SectorID,
        MaximumPowerClass = AntennaBearing,
        Reserved = InstalledMechanicalTilt,

        AISG_MANUFACTURER_ID = AntennaModelNumber,
        AISG_UNIT_HARDWARE_IDENTIFICATION = AntennaSerialNumber,
        AISG_HARDWARE_VERSION = AntennaFrequencyBand,
        AISG_ANT_RCU_RET_COMBINATION_DATA = InstallationDate,
        AISG_ANT_RCU_RET_COMBINATION_LENGTHS = InstallerID,
        AISG_ANT_RCU_RET_COMBINATION_NAMES = BaseStationID,
        AISG_RET_EEPROM_ADDRESS_TMA = SectorID,
        AISG_RET_CONTROL_BITS_TMA = AntennaBearing,
        AISG_MAX_RET_POWER_CURRENT_TMA = InstalledMechanicalTilt
    }
}
