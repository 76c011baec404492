/*
 * Numeric codes naming AISG device kinds; UNKNOWN is zero and None is -1.
 */
namespace Gardezo.AisgLibrary
{
    public enum AISGDeviceType
    {
        UNKNOWN = 0,

        RemoteElecticalTiltUnit = 0x1,

        TowerMountedAmplifier = 0x2,

        Antenna = 0x3,

        TowerMountedBooster = 0x4,

        MultiAntennaRemoteElecticalTiltUnit = 0x11,
        None = -1
    }
}
