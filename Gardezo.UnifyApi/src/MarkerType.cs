/*
 * Five marker kinds, implicitly numbered 0 to 4 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum MarkerType
    {
        Value,
        Peak,
        Valley,
        Absolute,
        Offset
    }
}
