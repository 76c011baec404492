namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Local oscillators of the receiver.
    /// </summary>
    public enum LocalOscillator
    {
        LocalOsc1,
        LocalOsc2
    }
}
