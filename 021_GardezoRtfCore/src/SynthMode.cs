namespace Gardezo.RtfCore
{
    /// <summary>
    /// Values match the protocol SynthMode, so the two enums can be cast directly.
    /// </summary>
    public enum SynthMode : byte
    {
        Off = (byte)Protoman.Rtf.SynthMode.Off,
        Disabled = (byte)Protoman.Rtf.SynthMode.RfDisabled,
        Enabled = (byte)Protoman.Rtf.SynthMode.RfEnabled
    }
}
