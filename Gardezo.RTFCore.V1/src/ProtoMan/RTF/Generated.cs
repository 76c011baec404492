/*
 * Byte-valued protocol enumerations for output power, synthesizer selection, synthesizer mode,
 * reset causes and alarm causes. Each reset and each alarm value is a distinct bit, so several can
 * be combined in one byte.
 */
namespace ProtoMan.RTF
{
    public enum OutputPower : byte
    {
        Neg4 = 0x00,
        Neg1 = 0x01,
        Pos2 = 0x02,
        Pos5 = 0x03
    }
    public enum Synth : byte
    {
        Rx = 0x00,
        RL = 0x01
    }
    public enum SynthMode : byte
    {
        Off = 0x00,
        RfDisabled = 0x01,
        RfEnabled = 0x02
    }
    public enum ResetFlags : byte
    {
        BrownOutReset = 0x01,
        WDTTimedOut = 0x02,
        SWReset = 0x04,
        ExternalReset = 0x08,
        IllegalOpReset = 0x10,
        TrapReset = 0x20
    }
    public enum AlarmFlags : byte
    {
        IQA12vLow = 0x01,
        IQA12vHigh = 0x02,
        SwitchFail = 0x04
    }
}
