namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Amplifier on the iWA LO1 path.
    /// </summary>
    public enum Lo1SynthAmplifier
    {
        Off,
        Low,
        High
    }
}
