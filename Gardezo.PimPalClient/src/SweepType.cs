/*
 * Sweep kinds as plain enum values, not flags, so a result carries exactly one.
 */
namespace Gardezo.PimPalClient
{
    public enum SweepType
    {
        NoiseFloor,
        ResidualPim,
        StandardPim,
        Dtf,
        DtpCal,
        Dtp,
        RtfPimBandpass,
        RtfRlBandpass,
        AnalyserBandpass,
        StandardRl,
        RxNoise,
        RxNoiseOpenCircuit
    }
}
