/*
 * Byte-sized states Off = 0 to RFOn = 3, with the same names and numbers as the first four members
 * of Gardezo.IqaCore.TxState.
 */
namespace Gardezo.IqaCore.ProtoMan.Iqa;

public enum TxState : byte
{
    Off,
    Biasing,
    Biased,
    RFOn,
}
