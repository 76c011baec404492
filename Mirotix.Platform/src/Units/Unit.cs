/*
 * Units for displayed values: power, ratio, length, frequency, angle, complex parts and time.
 */
namespace Mirotix.Platform.Units
{
  public enum Unit
  {
    dBc,
    dBm,
    mW,
    W,
    dB,
    VSWR,
    Mag,
    m,
    ft,
    Hz,
    kHz,
    MHz,
    GHz,
    deg,
    rad,
    Real,
    Imaginary,
    ms,
    s,
    min
  }
}
