namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// ADC input channels of the iVA (ports) and iWA (power, phase).
    /// </summary>
    public enum AdcChannel
    {
        AttenPort,
        BatteryVoltage,
        OverPower,
        RLPort3,
        RLPort4,
        RLPort5,
        RLPort6,
        ForwardPower,
        ReversePower,
        Phase
    }
}
