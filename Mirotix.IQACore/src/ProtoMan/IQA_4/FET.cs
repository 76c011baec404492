/*
 * Gives each FET a byte code, from PreAmp as 0 to AmpE as 4.
 */
namespace ProtoMan.IQA_4
{
    public enum FET : byte
    {
        PreAmp = 0,
        AmpB = 1,
        AmpC = 2,
        AmpD = 3,
        AmpE = 4
    }
}
