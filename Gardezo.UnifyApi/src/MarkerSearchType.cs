/*
 * Three marker search modes, implicitly numbered 0 to 2 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum MarkerSearchType
    {
        EntireTrace,
        NearestToTarget,
        BetweenMarkers
    }
}
