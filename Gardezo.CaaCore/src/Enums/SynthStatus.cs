namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer lock state.
    /// </summary>
    public enum SynthStatus
    {
        Unlocked,
        Locked
    }
}
