namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Which ports the ADC samples during a sweep.
    /// </summary>
    public enum AdcMode
    {
        AllPorts,
        AttnPort,
        Port3,
        Port4,
        Port5,
        Port6
    }
}
