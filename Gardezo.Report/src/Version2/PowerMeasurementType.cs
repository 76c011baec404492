/*
 * Power measurement modes: CW or modulated.
 */
namespace Gardezo.Report.Version2
{
    public enum PowerMeasurementType
    {
        CW,
        Modulated
    }
}
