namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The stages of an ACE calibration of an iPA.
    /// </summary>
    public enum AceIpaCalibratorState
    {
        Ready,
        Idle,
        Calibrating,
        Quoting,
        Applying,
        ApplyFailed,
        VerificationFailed
    }
}
