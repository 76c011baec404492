/*
 * Kinds of quantity, such as power or phase; default(UnitCategory) is Complex.
 */
namespace Gardezo.Platform.Units;

public enum UnitCategory
{
    Complex,
    Power,
    Loss,
    Phase,
    Distance,
    Frequency,
    Real,
    Imaginary,
    Time,
    Unitless,
    Voltage,
    Current,
}
