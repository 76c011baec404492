namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer output mode.
    /// </summary>
    public enum SynthMode
    {
        Off,
        RfDisabled,
        RfEnabled
    }
}
