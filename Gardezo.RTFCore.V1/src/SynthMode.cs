/*
 * Public synthesizer modes whose byte values come directly from the protocol's synthesizer modes.
 */
namespace Gardezo.RTFCore
{
    using ProtoMan.RTF;

    public enum SynthMode : byte
    {
        Off = (byte)global::ProtoMan.RTF.SynthMode.Off,
        Disabled = (byte)global::ProtoMan.RTF.SynthMode.RfDisabled,
        Enabled = (byte)global::ProtoMan.RTF.SynthMode.RfEnabled
    }
}
