/*
 * Defines the byte-sized codes exchanged with the instrument. DebugData casts received bytes
 * straight to InstrumentState, ADC_Mode and LOInjectionSide, and writes them back as bytes. Each
 * member's value is therefore its wire code.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    // Wire enums of the protocol: each crosses the link as one byte. The shared LO injection side
    // keeps the numbering of CaaCommon.LoInjectionSide, which callers cast to directly.

    public enum ChargingMode : byte
    {
        /// <summary>
        /// Members without explicit values number from zero in declaration order, so Unknown is 0
        /// and High is 3. Inserting or reordering members changes what each byte means on the wire.
        /// </summary>
        Unknown,
        Low,
        Standard,
        High
    }

    public enum MeasurementMode : byte
    {
        Idle,
        FrequencySweep,
        TimeSweep,
        Transometer,
        Stimulus,
        Calibration,
        Sync,
        Load,
        SimpleSweep
    }

    public enum SweepState : byte
    {
        Idle,
        Sweeping,
        DataReady,
        Error
    }

    public enum SweepError : byte
    {
        None,
        SynthUnlocked,
        Timeout,
        Overflow
    }

    public enum SynthMode : byte
    {
        Off,
        RfDisabled,
        RfEnabled
    }

    public enum SynthPower : byte
    {
        Neg4,
        Neg1,
        Pos2,
        Pos5
    }

    public enum SynthAlgorithm : byte
    {
        Standard,
        MaxPhase
    }

    public enum SynthStatus : byte
    {
        Unlocked,
        Locked
    }

    public enum SynthOperation : byte
    {
        Nc,
        Enabled,
        Frequency,
        AutoStep,
        Mimic,
        Source,
        Receive,
        Loopback
    }

    public enum LOInjectionSide : byte
    {
        LowSide,
        HighSide
    }

    public enum PowerMode : byte
    {
        Normal,
        LowPower,
        Sleep
    }

    public enum MemorySection : byte
    {
        Bootloader,
        IVTJump,
        BootData,
        Program,
        Calibration,
        Configuration
    }

    public enum CommunicationMode : byte
    {
        Standard,
        Passthrough,
        iWRAPUpdate,
        iWRAPEcho,
        BtLeEcho
    }

    [Flags]
    public enum ResetFlags : byte
    {
        /// <summary>
        /// Each value is a single bit, and bits combine with OR: a byte of 0x05 reads as
        /// BrownOutReset plus SWReset. Bits 0x40 and 0x80 have no name but stay in the value.
        /// </summary>
        BrownOutReset = 0x01,
        WDTTimedOut = 0x02,
        SWReset = 0x04,
        ExternalReset = 0x08,
        IllegalOpReset = 0x10,
        TrapReset = 0x20
    }

    [Flags]
    public enum AlarmFlags : byte
    {
        /// <summary>
        /// Bits combine as in ResetFlags; 0x20 through 0x80 are unnamed.
        /// </summary>
        ChargeFault = 0x01,
        ShutDownButtonPress = 0x02,
        ShutDownLowBattery = 0x04,
        ShutDownNoInteraction = 0x08,
        OverTemperature = 0x10
    }

    public enum ADC_Channel : byte
    {
        BatteryVoltage,
        ForwardPower,
        ReversePower,
        Phase
    }

    public enum ADC_Mode : byte
    {
        /// <summary>
        /// Only code 0 is named. DebugData still accepts any other byte as an unnamed ADC_Mode.
        /// </summary>
        AllPorts
    }

    public enum Synth : byte
    {
        Stimulus,
        LocalOsc1,
        LocalOsc2
    }

    public enum InstrumentState : byte
    {
        /// <summary>
        /// DebugData reads this as the first byte of its record.
        /// </summary>
        Idle,
        ReturnLoss,
        ReturnLossCal,
        PhaseDetectorCal
    }

    public enum LocalOscillator : byte
    {
        LocalOsc1,
        LocalOsc2
    }

    public enum SynthDriver : byte
    {
        ADF4350,
        ADF4351,
        ADF4356,
        ADF5356
    }

    public enum SynthOutputChannel : byte
    {
        RfOutA,
        RfOutB
    }

    public enum FilterBankSixWaySwitch : byte
    {
        A,
        B,
        C,
        D,
        E,
        F,
        /// <summary>
        /// Off takes code 6, after positions A to F at codes 0 to 5.
        /// </summary>
        Off
    }

    public enum FilterBankEightWaySwitch : byte
    {
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H
    }

    public enum StimSynthAmplifier : byte
    {
        Off,
        Low,
        High
    }

    public enum Lo1SynthAmplifier : byte
    {
        Off,
        Low,
        High
    }

}
