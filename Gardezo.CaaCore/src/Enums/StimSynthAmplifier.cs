namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Amplifier on the iWA stimulus path.
    /// </summary>
    public enum StimSynthAmplifier
    {
        Off,
        Low,
        High
    }
}
