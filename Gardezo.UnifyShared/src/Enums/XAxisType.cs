namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// What a trace's x axis shows.
    /// </summary>
    public enum XAxisType
    {
        Frequency,
        Distance,
        Time
    }
}
