namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The stages of an ACE calibration of an RTF.
    /// </summary>
    public enum AceRtfCalibratorState
    {
        NoRtfAssigned,
        AnalyserCalibrationDue,
        RtfOpenCircuit,
        RtfSweeps,
        IpaSweepsRequired,
        IpaSweepsNotRequired,
        Analysing,
        ReadyToQuote,
        Quoting,
        Quoted,
        Programming,
        ReadyToApply,
        ApplyFailed
    }
}
