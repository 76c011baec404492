/*
 * Three hold choices for Trace.HoldFunction; None is 0, the enum's default.
 */
namespace Gardezo.UnifyApi
{
    public enum HoldFunction
    {
        None,
        Min,
        Max
    }
}
