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

        InstalledMechanicalTilt = 0x26
    }
}
