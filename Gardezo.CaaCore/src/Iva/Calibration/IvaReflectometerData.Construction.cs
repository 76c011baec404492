/*
 * Builds an empty iVA reflectometer calibration. It creates one empty six-port table for each LO
 * injection side, High and Low, plus an empty cache keyed by the same sides.
 */
using System.Collections.Generic;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;
using static Gardezo.Platform.Serializer;

namespace Gardezo.CaaCore.Iva.Calibration
{
    /// <summary>
    /// An empty reflectometer calibration: one six-port table per LO injection side, no
    /// temperature coefficients, and the default calibration temperature.
    /// </summary>
    public partial class IvaReflectometerData
    {
        public IvaReflectometerData()
        {
            // Both sides are present from the start, so lookups by side find an empty table rather
            // than a missing key.
            Data = new Dictionary<LoInjectionSide, SerializableSortedList<double, SixPortConstants>>
            {
                [LoInjectionSide.High] = new SerializableSortedList<double, SixPortConstants>(),
                [LoInjectionSide.Low] = new SerializableSortedList<double, SixPortConstants>(),
            };
            // The cache uses plain SortedList and has one entry for each side in Data.
            m_cache = new Dictionary<LoInjectionSide, SortedList<double, SixPortConstants>>
            {
                [LoInjectionSide.High] = new SortedList<double, SixPortConstants>(),
                [LoInjectionSide.Low] = new SortedList<double, SixPortConstants>(),
            };
            // Frequency keys, then the constants of each point.
            m_dataPrecisions = new[] { Precision.Double, Precision.Double };
            m_temperatureCoefficientPrecisions = new[] { Precision.Double, Precision.Double };
            // Left empty: this calibration has no temperature coefficients.
            TemperatureCoefficients = new SerializableSortedList<double, double>();
            CalibrationTemperature_C = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
            // Both calibration temperatures start at the shared factory default.
            ForwardPowerCalibrationTemperature = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
        }
    }
}
