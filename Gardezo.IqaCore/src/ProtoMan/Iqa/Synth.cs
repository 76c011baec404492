/*
 * Four byte-sized synthesizer identifiers, Tx1 = 0 through RxLO2 = 3.
 */
namespace Gardezo.IqaCore.ProtoMan.Iqa;

public enum Synth : byte
{
    Tx1,
    Tx2,
    RxLO1,
    RxLO2,
}
