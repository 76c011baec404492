namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// Where a report tag applies: the whole report, one mode, one trace or one port.
    /// </summary>
    public enum TagScope
    {
        Global,
        Mode,
        Trace,
        Port1,
        Port2
    }
}
