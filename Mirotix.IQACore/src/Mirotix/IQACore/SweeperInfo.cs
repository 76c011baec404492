/*
 * Defines enums naming IQA components, synthesizers, FETs and transmitter states, plus a bit-flag
 * alarm set for each subsystem. Each alarm enum is a [Flags] ulong where None is the empty set and
 * several alarms combine with bitwise OR.
 */
using System;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
    public enum Component
    {
        IQA,
        Transmitter,
        Receiver,
        Synth,
    }

    /// <summary>
    /// SynthID and FETID ordinals match the byte codes of ProtoMan.IQA_4.Synth and
    /// ProtoMan.IQA_4.FET.
    /// </summary>
    public enum SynthID { Tx1, Tx2, RxLO1, RxLO2 }
    public enum FETID { PreAmp, AmpB, AmpC, AmpD, AmpE }
    public enum TxState
    {
        Off,
        Biasing,
        Biased,
        RFOn,
        Muted,
        Idle
    }

    [Flags]
    public enum TransmitterAlarmID : ulong
    {
        None = 0,
        /// <summary>
        /// The low 32 bits give each FET a four-bit group at shift 4n, where n is its FETID
        /// ordinal: low, high and cutoff, with the fourth bit unassigned. For example, IDS2HighAmpC
        /// is 2 &lt;&lt; 8 = 512.
        /// </summary>
        IDS2LowPreAmp = 1,
        IDS2HighPreAmp = 2,
        IDS2CutoffPreAmp = 4,

        IDS2LowAmpB = 16,
        IDS2HighAmpB = 32,
        IDS2CutoffAmpB = 64,

        IDS2LowAmpC = 256,
        IDS2HighAmpC = 512,
        IDS2CutoffAmpC = 1024,

        IDS2LowAmpD = 4096,
        IDS2HighAmpD = 8192,
        IDS2CutoffAmpD = 16384,

        IDS2LowAmpE = 65536,
        IDS2HighAmpE = 131072,
        IDS2CutoffAmpE = 262144,

        /// <summary>
        /// Bits 31 and 30 hold faults that sit above the FET groups.
        /// </summary>
        Overheat = 0x80000000,
        I2CFault = 0x40000000,

        /// <summary>
        /// The ulong cast is required: an int 1 &lt;&lt; 32 wraps to 1 and would collide with
        /// IDS2LowPreAmp. From bit 32, IDS1 and IDS2 are paired per FET, with FET n at bit 32 + 2n;
        /// for example, RFOnIDS1AmpC is bit 36.
        /// </summary>
        RFOnIDS1PreAmp = (ulong)1 << 32,
        RFOnIDS2PreAmp = (ulong)2 << 32,
        RFOnIDS1AmpB   = (ulong)4 << 32,
        RFOnIDS2AmpB   = (ulong)8 << 32,        
        RFOnIDS1AmpC   = (ulong)16 << 32,
        RFOnIDS2AmpC   = (ulong)32 << 32,
        RFOnIDS1AmpD   = (ulong)64 << 32,
        RFOnIDS2AmpD   = (ulong)128 << 32,
        RFOnIDS1AmpE   = (ulong)256 << 32,
        RFOnIDS2AmpE   = (ulong)512 << 32,

        /// <summary>
        /// The same pairing repeats from bit 48 and ends at bit 57 with RFOffIDS2AmpE.
        /// </summary>
        RFOffIDS1PreAmp = (ulong)1 << 48,
        RFOffIDS2PreAmp = (ulong)2 << 48,
        RFOffIDS1AmpB = (ulong)4 << 48,
        RFOffIDS2AmpB = (ulong)8 << 48,
        RFOffIDS1AmpC = (ulong)16 << 48,
        RFOffIDS2AmpC = (ulong)32 << 48,
        RFOffIDS1AmpD = (ulong)64 << 48,
        RFOffIDS2AmpD = (ulong)128 << 48,
        RFOffIDS1AmpE = (ulong)256 << 48,
        RFOffIDS2AmpE = (ulong)512 << 48,
        /// <summary>
        /// These use bits 60 to 62. Bits 42 to 47, 58, 59 and 63 stay unassigned.
        /// </summary>
        PreAmpLevel = (ulong)1 << 60,
        PreAmp1Bias = (ulong)1 << 61,
        PreAmp2Bias = (ulong)1 << 62,
    }

    [Flags]
    public enum ReceiverAlarmID : ulong
    {
        None = 0,
        AttenuatorChanging = 1,
        Amp1ABias = 2,
        Amp1BBias = 4,
        Amp2ABias = 8,
        Amp2BBias = 16
    }

    [Flags]
    public enum SynthAlarmID : ulong
    {
        None = 0,
        BiasVoltage = 1,
        OutputVoltage = 2,
        LockVoltage = 4
    }

    [Flags]
    public enum IQAAlarmID : ulong
    {
        None = 0,
        /// <summary>
        /// Bits 0 to 6 name reset causes; higher bits name I2C and trap faults.
        /// </summary>
        PowerOnReset = 1,
        TrapConflictReset = 2,
        IllegalOpcodeReset = 4,
        ExternalReset = 8,
        SoftwareReset = 16,
        WatchdogTimeoutReset = 32,
        BrownOutReset = 64,
        I2CDead = 128,
        TrapErrorOscillatorFail = 0x100,
        TrapErrorAddress = 0x200,
        TrapErrorStack = 0x400,
        TrapErrorMath = 0x800,
        I2CError = 0x1000
    }

    [Flags]
    public enum RangerAlarmID : ulong
    {
        None = 0,
        IQA12vLow = 1,
        IQA12vHigh = 2,
        SwitchFail = 4,
        Temperature = 8
    }
}
