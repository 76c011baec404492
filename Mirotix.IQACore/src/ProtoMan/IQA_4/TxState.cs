/*
 * Byte states 0 to 3, without the Muted and Idle of Mirotix.IQACore.TxState.
 */
namespace ProtoMan.IQA_4
{
    public enum TxState : byte
    {
        Off,
        Biasing,
        Biased,
        RFOn
    }
}
