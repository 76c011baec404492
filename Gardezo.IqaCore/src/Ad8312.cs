// Abstract: Analog Devices AD8312 RF detection chip configuration

namespace Gardezo.IqaCore
{
    /// <summary>
    /// Detector transfer characteristics
    /// </summary>
    public class Ad8312
    {
        /// <summary>
        /// Detector output voltage rises by this many millivolts for each dB of input power.
        /// </summary>
        public const double Slope_mV_per_dB = 19.47;
        public const double Intercept_dBm = -52.4;
    }
}
