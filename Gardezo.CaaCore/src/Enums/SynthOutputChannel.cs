namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer RF output.
    /// </summary>
    public enum SynthOutputChannel
    {
        RfOutA,
        RfOutB
    }
}
