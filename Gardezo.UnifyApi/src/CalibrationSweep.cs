/*
 * Names one calibration sweep and carries instruction text for it.
 */
namespace Gardezo.UnifyApi
{
    public class CalibrationSweep
    {
        public string Name { get; set; }
        public string Instructions { get; set; }
    }
}
