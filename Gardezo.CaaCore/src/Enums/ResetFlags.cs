namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Cause of the last processor reset.
    /// </summary>
    public enum ResetFlags
    {
        BrownOutReset,
        WDTTimedOut,
        SWReset,
        ExternalReset,
        IllegalOpReset,
        TrapReset
    }
}
