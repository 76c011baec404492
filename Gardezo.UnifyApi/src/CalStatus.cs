/*
 * Five calibration states, implicitly numbered 0 to 4 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum CalStatus
    {
        NotCalibrated,
        Calibrated,
        TempInvalid,
        TimeInvalid,
        Expired
    }
}
