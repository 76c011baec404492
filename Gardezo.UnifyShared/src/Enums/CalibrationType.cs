namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The kinds of calibration a trace can use.
    /// </summary>
    public enum CalibrationType
    {
        None,
        OSL,
        DTP,
        DTPSweep,
        Transmission,
        ChannelPower,
        TRANSOMETER,
        BANDWIDTH,
        PimPal
    }
}
