namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// State of a transometer calibration run.
    /// </summary>
    public enum TransometerCalState
    {
        Stopped,
        Syncing,
        VerifyingSync,
        Calibrating
    }
}
