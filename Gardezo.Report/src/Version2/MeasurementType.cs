/*
 * Measured quantity kinds: loss/gain, power, phase or complex.
 */
namespace Gardezo.Report.Version2
{
    public enum MeasurementType
    {
        LossGain,
        Power,
        Phase,
        Complex
    }
}
