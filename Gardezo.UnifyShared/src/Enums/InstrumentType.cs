namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The kinds of instrument a trace, mode or device belongs to.
    /// </summary>
    public enum InstrumentType
    {
        None,
        IPA,
        IVA,
        IWA,
        Distance2Fault
    }
}
