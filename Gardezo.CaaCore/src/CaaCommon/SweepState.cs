namespace Gardezo.CaaCommon
{
    /// <summary>
    /// State of the sweep engine of an analyser.
    /// </summary>
    public enum SweepState
    {
        Idle,
        Sweeping,
        DataReady,
        Error
    }
}
