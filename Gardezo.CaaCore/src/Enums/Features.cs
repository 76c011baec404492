namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Feature bits programmed into the instrument. Each name is also a member of the portal's
    /// Feature list, which the device model maps them to by name.
    /// </summary>
    [Flags]
    public enum Features : uint
    {
        ChannelPower = 0x01,
        Transmission = 0x02,
        PimFinder = 0x04,
        BasicAcquisition = 0x08
    }
}
