/*
 * Names four limit kinds: minimum, maximum, tolerance and ripple.
 */
namespace Gardezo.Platform.Plots;

public enum LimitType
{
    Minimum,
    Maximum,
    Tolerance,
    Ripple
}
