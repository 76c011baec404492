namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// What a synthesizer does during a sweep.
    /// </summary>
    public enum SynthOperation
    {
        Nc,
        Enabled,
        Frequency,
        AutoStep,
        Mimic,
        Source,
        Receive,
        Loopback
    }
}
