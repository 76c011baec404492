namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// Which extreme a held trace keeps per point.
    /// </summary>
    public enum TraceHoldFunction
    {
        Max,
        Min
    }
}
