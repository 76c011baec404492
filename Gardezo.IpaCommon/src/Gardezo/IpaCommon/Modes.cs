/*
 * Enumerations for measurement modes. ModeId is what SetMode takes and what keys
 * GetAllMeasurements. ModeConfigurationResultType lists configuration outcomes, including RTF
 * range and sweep-point errors. The remaining enums give DTP states, DTP trace kinds and window
 * functions.
 */
namespace Gardezo.IpaCommon
{
    public enum ModeId
    {
        Manual,
        Time,
        Rx,
        Pim,
        Dtp,
        Sleep,
        ReturnLoss,
        Spectrum,
        Dtf,
        CableLoss,
        PimPal,
        RtfCalibration
    }

    public enum ModeConfigurationResultType
    {
        Succeeded,
        Invalid,
        Failed,
        RtfRangeError,
        NotEnoughSweepPoints,
        RtfVelocityFactorError
    }

    public enum DtpState
    {
        Disconnected,
        NotConfigured,
        Ready,
        Calibration,
        RlCheck,
        RlSweep,
        PimSweep
    }

    public enum DtpTraceType
    {
        PimStandard,
        RlStandard,
        PimEnhanced,
        RlEnhanced
    }

    public enum WindowFunction
    {
        Rectangular,
        Hann,
        Hamming,
        Blackman
    }
}
