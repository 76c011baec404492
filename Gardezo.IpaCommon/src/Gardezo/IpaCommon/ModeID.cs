/*
 * Modes used for IPAData.Mode and as IPAMeasurementData.Measurements keys.
 */
using Gardezo.Platform;

namespace Gardezo.IpaCommon
{
    public enum ModeID
    {
        Manual,
        Time,
        Rx,
        PIM,
        DTP,
        Sleep,
        ReturnLoss,
        Spectrum,
        DTF,
        CableLoss,
        PimPal,
        RtfCalibration
    }
}
