namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer frequency algorithm.
    /// </summary>
    public enum SynthAlgorithm
    {
        Standard,
        MaxPhase
    }
}
