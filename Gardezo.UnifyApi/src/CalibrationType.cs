/*
 * Four calibration kinds, implicitly numbered 0 to 3 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum CalibrationType
    {
        ChannelPower,
        DTP,
        OSL,
        Transmission
    }
}
