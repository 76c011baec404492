/*
 * Two orientations, Portrait implicitly 0 and Landscape implicitly 1.
 */
namespace Gardezo.UnifyApi
{
    public enum Orientation
    {
        Portrait,
        Landscape
    }
}
