/*
 * Four limit kinds, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum LimitType
    {
        Minimum,
        Maximum,
        Tolerance,
        Ripple
    }
}
