/*
 * Eight measurement kinds for Trace.MeasurementType, implicitly numbered 0 to 7.
 */
namespace Gardezo.UnifyApi
{
    public enum MeasurementType
    {
        DTF,
        ReturnLoss,
        CableLoss,
        Spectrum,
        Transmission,
        PIM,
        DTP,
        PIMFinder,
    }
}
