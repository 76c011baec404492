namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// How a mode sweeps: one or all traces, once or continuously; TraceHold keeps the last sweep.
    /// </summary>
    public enum Trigger
    {
        SelectedSingle,
        SelectedContinuous,
        AllSingle,
        AllContinuous,
        Continuous,
        TraceHold,
        AutoRepeat,
        Run
    }
}
