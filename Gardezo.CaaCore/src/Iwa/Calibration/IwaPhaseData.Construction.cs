using Gardezo.CaaCore.Calibration;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// An empty phase calibration: no points, no temperature coefficients, and the default
    /// calibration temperature.
    /// </summary>
    public partial class IwaPhaseData
    {
        public IwaPhaseData()
        {
            Data = new SerializableList<IwaPhaseCalPoint>();
            SlopeTemperatureCoefficients = new SerializableList<double>();
            InterceptTemperatureCoefficients = new SerializableList<double>();
            CalibrationTemperature_C = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
        }
    }
}
