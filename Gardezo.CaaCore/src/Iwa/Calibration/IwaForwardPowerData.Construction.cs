using System.Collections.Generic;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// An empty forward power calibration: no power levels, no temperature coefficients, and the
    /// default calibration temperature.
    /// </summary>
    public partial class IwaForwardPowerData
    {
        public IwaForwardPowerData()
        {
            Data = new Dictionary<SynthPower, SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>>>();
            TemperatureCoefficients = new SerializableSortedList<double, double>();
            CalibrationTemperature_C = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
        }
    }
}
