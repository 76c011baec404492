using Gardezo.Platform.Collections;
using static Gardezo.Platform.Serializer;

namespace Gardezo.CaaCore.Calibration;

/// <summary>
/// Construction of receiver calibration data with its default temperature coefficient: one
/// coefficient at key 0 kHz, which the temperature compensation applies at every frequency.
/// </summary>
public abstract partial class CaaReceiverData
{
    protected CaaReceiverData(double temperatureCoefficient)
    {
        m_temperatureCoefficientPrecisions = new[] { Precision.Double, Precision.Double };
        CalibrationTemperature_C = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
        TemperatureCoefficients = new SerializableSortedList<double, double> { { 0.0, temperatureCoefficient } };
    }
}
