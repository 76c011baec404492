namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the different device data attributes available for use in GetDeviceData
    /// and SetDeviceData calls on IRETNode and IRETMANode.
    /// </summary>
    public enum AISGDeviceDataField : byte
    {
        /// <summary>
        /// The device's model number.
        /// </summary>
        AntennaModelNumber = 0x01,

        /// <summary>
        /// The device's serial number.
        /// </summary>
        AntennaSerialNumber = 0x02,

        /// <summary>
        /// An index as to the antenna's operating frequency band.
        /// </summary>
        AntennaFrequencyBand = 0x03,

        /// <summary>
        /// The device's maximum support electrical tilt angle.
        /// </summary>
        /// <remarks>Only used on RETs.</remarks>
        MaximumElectricalTilt = 0x06,

        /// <summary>
        /// The device's minimum support electrical tilt angle.
        /// </summary>
        /// <remarks>Only used on RETs.</remarks>
        MinimumElectricalTilt = 0x07,

        /// <summary>
        /// An index as to the antenna's receive frquency band.
        /// </summary>
        ReceiveFrequencyBand = 0x14,

        /// <summary>
        /// An index as to the antenna's transmit frquency band.
        /// </summary>
        TransmitFrequencyBand = 0x15,

        /// <summary>
        /// The device's maximum supported gain.
        /// </summary>
        MaximumSupportedGain = 0x16,

        /// <summary>
        /// The device's minimum supported gain.
        /// </summary>
        MinimumSupportedGain = 0x17,

        /// <summary>
        /// The device's supported gain resolution.
        /// </summary>
        GainResolution = 0x18,

        /// <summary>
        /// The date on which device was installed.
        /// </summary>
        InstallationDate = 0x21,

        /// <summary>
        /// The ID of the installing engineer.
        /// </summary>
        InstallerID = 0x22,

        /// <summary>
        /// The base station's ID.
        /// </summary>
        BaseStationID = 0x23,

        /// <summary>
        /// The ID of the installation sector.
        /// </summary>
        SectorID = 0x24,

        /// <summary>
        /// The device's bearing.
        /// </summary>
        AntennaBearing = 0x25,

        /// <summary>
        /// The device's mechanical tilt.
        /// </summary>
        InstalledMechanicalTilt = 0x26
    }
}
