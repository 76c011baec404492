/*
 * Byte-sized stage indexes, PreAmp = 0 to AmpE = 4, in the same order as the per-stage bit groups
 * of TransmitterAlarmId.
 */
namespace Gardezo.IqaCore.ProtoMan.Iqa;

public enum FET : byte
{
    PreAmp,
    AmpB,
    AmpC,
    AmpD,
    AmpE,
}
