/*
 * Enumerations of measurement kinds, and whether power is measured as CW or modulated.
 */
namespace Mirotix.Platform
{
  public enum MeasurementType
  {
    DTF,
    ReturnLoss,
    CableLoss,
    Spectrum,
    Transmission,
    PIM,
    SweptPIM,
    DTP
  }
  
  public enum PowerMeasurementType
  {
    CW,
    Modulated
  }
}
