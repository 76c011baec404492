/*
 * Byte codes for the two transmitters: Tx1 is 0 and Tx2 is 1.
 */
namespace ProtoMan.IQA_4
{
    public enum Tx : byte
    {
        Tx1 = 0,
        Tx2 = 1
    }
}
