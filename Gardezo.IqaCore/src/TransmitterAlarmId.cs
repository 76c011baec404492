/*
 * Transmitter alarms as bits of a 64-bit mask, so one value can carry any mix of them; most groups
 * repeat once per amplifier stage in FET order, at a position worked out from the stage's FET
 * index.
 */
namespace Gardezo.IqaCore;

using System;

[Flags]
public enum TransmitterAlarmId : UInt64
{
    /// <summary>
    /// Zero means no alarm; the 64-bit base type is needed because the highest flag sits at bit 62.
    /// </summary>
    None = 0x0000_0000_0000_0000,

    OverCurrent = 0x0000_0000_0000_0001,
    FanFail     = 0x0000_0000_0000_0002,

    /// <summary>
    /// Low, High and Cutoff use the lower three bits of one nibble per stage, starting at bit 4 ×
    /// FET index, so AmpB (index 1) starts at bit 4, which is 0x10.
    /// </summary>
    Ids2LowPreAmp    = 0x0000_0000_0000_0001,
    Ids2HighPreAmp   = 0x0000_0000_0000_0002,
    Ids2CutoffPreAmp = 0x0000_0000_0000_0004,

    Ids2LowAmpB    = 0x0000_0000_0000_0010,
    Ids2HighAmpB   = 0x0000_0000_0000_0020,
    Ids2CutoffAmpB = 0x0000_0000_0000_0040,

    Ids2LowAmpC    = 0x0000_0000_0000_0100,
    Ids2HighAmpC   = 0x0000_0000_0000_0200,
    Ids2CutoffAmpC = 0x0000_0000_0000_0400,

    Ids2LowAmpD    = 0x0000_0000_0000_1000,
    Ids2HighAmpD   = 0x0000_0000_0000_2000,
    Ids2CutoffAmpD = 0x0000_0000_0000_4000,

    Ids2LowAmpE    = 0x0000_0000_0001_0000,
    Ids2HighAmpE   = 0x0000_0000_0002_0000,
    Ids2CutoffAmpE = 0x0000_0000_0004_0000,

    Overheat      = 0x0000_0000_8000_0000,
    I2cFault      = 0x0000_0000_4000_0000,
    InterlockOpen = 0x0000_0000_1000_0000,

    /// <summary>
    /// The RfOn Ids1/Ids2 pairs take two bits per stage at bit 32 + 2 × FET index, so AmpD (index
    /// 3) gets bit 38, which is 0x40_0000_0000.
    /// </summary>
    RfOnIds1PreAmp = 0x0000_0001_0000_0000,
    RfOnIds2PreAmp = 0x0000_0002_0000_0000,

    RfOnIds1AmpB = 0x0000_0004_0000_0000,
    RfOnIds2AmpB = 0x0000_0008_0000_0000,

    RfOnIds1AmpC = 0x0000_0010_0000_0000,
    RfOnIds2AmpC = 0x0000_0020_0000_0000,

    RfOnIds1AmpD = 0x0000_0040_0000_0000,
    RfOnIds2AmpD = 0x0000_0080_0000_0000,

    RfOnIds1AmpE = 0x0000_0100_0000_0000,
    RfOnIds2AmpE = 0x0000_0200_0000_0000,

    /// <summary>
    /// The RfOff pairs follow the same two-bit layout from bit 48, so AmpE (index 4) lands on bit
    /// 56.
    /// </summary>
    RfOffIds1PreAmp = 0x0001_0000_0000_0000,
    RfOffIds2PreAmp = 0x0002_0000_0000_0000,

    RfOffIds1AmpB = 0x0004_0000_0000_0000,
    RfOffIds2AmpB = 0x0008_0000_0000_0000,

    RfOffIds1AmpC = 0x0010_0000_0000_0000,
    RfOffIds2AmpC = 0x0020_0000_0000_0000,

    RfOffIds1AmpD = 0x0040_0000_0000_0000,
    RfOffIds2AmpD = 0x0080_0000_0000_0000,

    RfOffIds1AmpE = 0x0100_0000_0000_0000,
    RfOffIds2AmpE = 0x0200_0000_0000_0000,

    /// <summary>
    /// These three stage-independent pre-amp flags use bits 60 to 62.
    /// </summary>
    PreAmpLevel  = 0x1000_0000_0000_0000,
    PreAmp1Bias = 0x2000_0000_0000_0000,
    PreAmp2Bias = 0x4000_0000_0000_0000,
}
