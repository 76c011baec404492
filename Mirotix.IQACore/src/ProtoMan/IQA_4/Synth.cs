/*
 * Byte codes 0 to 3 for Tx1, Tx2, RxLO1 and RxLO2.
 */
namespace ProtoMan.IQA_4
{
    public enum Synth : byte
    {
        Tx1 = 0,
        Tx2 = 1,
        RxLO1 = 2,
        RxLO2 = 3
    }
}
