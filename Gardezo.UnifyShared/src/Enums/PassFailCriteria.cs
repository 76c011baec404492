namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The limit that a new test's pass/fail check uses.
    /// </summary>
    public enum PassFailCriteria
    {
        None,
        MaxLimit,
        MinLimit,
        ToleranceLimit
    }
}
