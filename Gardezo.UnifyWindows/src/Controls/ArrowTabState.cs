namespace Gardezo.UnifyWindows.Controls
{
    /// <summary>
    /// Stage of an arrow tab: not reached yet, the current one, or passed.
    /// </summary>
    public enum ArrowTabState
    {
        Incomplete,
        InProgress,
        Complete
    }
}
