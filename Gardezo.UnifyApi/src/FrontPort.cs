/*
 * Two front ports, Port1 implicitly 0 and Port2 implicitly 1.
 */
namespace Gardezo.UnifyApi
{
    public enum FrontPort
    {
        Port1,
        Port2
    }
}
