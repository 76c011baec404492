/*
 * Enumerations naming calibration standards: open, short and load, plus five numbered standards.
 */
namespace Gardezo.Platform.Calibration
{
  public enum OslStandard
  {
    Open,
    Short,
    Load
  }

  public enum FiveCalStandard
  {
    Standard_1,
    Standard_2,
    Standard_3,
    Standard_4,
    Standard_5
  }
}
