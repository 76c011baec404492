/*
 * Two power measurement kinds; with no explicit values, CW is 0 and Modulated 1.
 */
namespace Gardezo.Platform.Plots;

public enum PowerMeasurementType
{
    CW,
    Modulated
}
