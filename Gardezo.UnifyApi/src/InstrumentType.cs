/*
 * Two instrument types for Trace.InstrumentType, implicitly numbered 0 and 1.
 */
namespace Gardezo.UnifyApi
{
    public enum InstrumentType
    {
        IPA,
        IVA,
    }
}
