/*
 * Four connection types, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum ConnectionType
    {
        USB,
        Bluetooth,
        WiFi,
        Simulation
    }
}
