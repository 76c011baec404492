namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Receiver preamplifier in spectrum sweeps. Off is the low-sensitivity range and On the
    /// high-sensitivity one; the device model names them Low and High.
    /// </summary>
    public enum PreampMode
    {
        Off,
        On,
        Auto,
        Low = Off,
        High = On
    }
}
