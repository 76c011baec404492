namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Battery charging current mode; the last three are set by CaaManager from the USB adapter it finds.
    /// </summary>
    public enum ChargingMode
    {
        Unknown,
        Off,
        Low,
        Standard,
        High,
        Basic,
        UnknownPeripheral,
        LostUsbDebugAdapter
    }
}
