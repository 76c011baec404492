namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizers of an analyser: the iVA has Stimulus and LocalOsc, the iWA Stimulus, LocalOsc1 and LocalOsc2.
    /// </summary>
    public enum SynthType
    {
        Stimulus,
        LocalOsc,
        LocalOsc1,
        LocalOsc2
    }
}
