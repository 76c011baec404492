namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Instrument alarms, one at a time (the protocol byte is split into a list by CaaInfo).
    /// </summary>
    public enum AlarmFlags
    {
        ChargeFault,
        ShutDownButtonPress,
        ShutDownLowBattery,
        ShutDownNoInteraction,
        OverTemperature,
        FatalError,
        BankUndervoltageFault,
        ForwardPowerOutOfRange
    }
}
