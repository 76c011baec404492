/*
 * Lists the label kinds for report fields, covering setup values such as frequencies and
 * setpoints, limits, comments and measurement.
 */
namespace Gardezo.Report.Version2
{
    public enum Label
    {
        Time,
        Location,
        Devices,
        ToneFrequencies,
        PowerSetpoints,
        Band,
        ReceiveFrequency,
        Product,
        NumberOfPoints,
        Step,
        Distance,
        VelocityFactor,
        Window,
        CableLoss,
        Limits,
        Peak,
        Comment,
        ChannelPower,
        Attenuator,
        Offset,
        Measurement
    }
}
