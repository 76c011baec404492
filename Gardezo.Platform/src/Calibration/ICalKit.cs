/*
 * Calibration-kit contract giving the complex reflection coefficient of standard T at a frequency
 * in kHz.
 */
namespace Gardezo.Platform.Calibration
{
  public interface ICalKit<T>
  {
    ComplexNumber GetReflectionCoefficient(T standard, double frequency_kHz);
  }
}
