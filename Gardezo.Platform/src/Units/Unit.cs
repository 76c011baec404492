/*
 * Measurement units numbered by position, since no member has an explicit value; inserting a
 * member renumbers every later one.
 */
namespace Gardezo.Platform.Units;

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
    min,

    /// <summary>
    /// Unknown sits mid-list, so default(Unit) is dBc, not Unknown.
    /// </summary>
    Unknown,
    dBr,
    Microseconds,
    Nanoseconds,
    Dimensionless,
    dB_m,
    DBMHZ,
    CX,

    THz,
    mHz,
    kilometre,
    V,
    ratio,
    percentage,
    dBc_Hz,
    Z,
    RL,
    Power,
    Frequency,
    Absolute,
    Ph,
    degC
}
