/*
 * Kinds of limit: minimum, maximum, ripple or tolerance.
 */
namespace Gardezo.Report.Version2
{
    public enum LimitType
    {
        Minimum,
        Maximum,
        Ripple,
        Tolerance
    }
}
