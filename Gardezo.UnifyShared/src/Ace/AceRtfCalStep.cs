namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The sweeps of an ACE calibration of an RTF.
    /// </summary>
    public enum AceRtfCalStep
    {
        RtfOpenCircuit,
        RtfSweep1,
        RtfSweep2,
        RtfSweep3,
        RtfSweep4,
        IpaSweep1,
        IpaSweep2,
        Apply
    }
}
