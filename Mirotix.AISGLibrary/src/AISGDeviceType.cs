namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Define the different available device types supported by the AISG library.
    /// </summary>
    public enum AISGDeviceType
    {
        /// <summary>
        /// Unknown - a problem with a modem or RET.
        /// </summary>
        UNKNOWN = 0x00,

        /// <summary>
        /// Remote Electrical Tilt antenna.
        /// </summary>
        RemoteElecticalTiltUnit = 0x01,

        /// <summary>
        /// Tower Mounted Amplifier.
        /// </summary>
        TowerMountedAmplifier = 0x02,

        /// <summary>
        /// Antenna.
        /// </summary>
        Antenna = 0x03,

        /// <summary>
        /// Tower Mounted Booster.
        /// </summary>
        TowerMountedBooster = 0x04,

        /// <summary>
        /// Multi-antenna Remote Electrical Tilt unit.
        /// </summary>
        MultiAntennaRemoteElecticalTiltUnit = 0x11
    }
}
