/*
 * Four device states, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum DeviceState
    {
        Disconnecting,
        Disconnected,
        Connecting,
        Connected
    }
}
