/*
 * Holds receiver calibration points per LO injection side and frequency, each frequency holding a
 * list of CalPoint values with raw, calibrated, attenuation, error and temperature readings.
 * Points are added one at a time with AddPoint; lookups compensate a raw reading for temperature
 * against the calibration temperature, then map it to a calibrated value through
 * CaaFactoryCalibration over that side's data. Subclasses supply the byte serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;
using static Gardezo.Platform.Serializer;

using Gardezo.CaaCommon;

namespace Gardezo.CaaCore.Calibration;

[Serializable, Preserve(AllMembers = true)]
public abstract partial class CaaReceiverData : ICalibrationData, ISerializable
{
    protected Precision[] m_temperatureCoefficientPrecisions;

    public abstract byte[] Serialize(Queue<Precision> precision);
    public abstract void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version);

    /// <summary>
    /// Chains to the integer constructor with 0.
    /// </summary>
    public CaaReceiverData() : this(0)
    {
    }

    public double CalibrationTemperature_C { get; set; }
    public DateTime CalibrationDate { get; set; }

    /// <summary>
    /// Main calibration dataset based on injection side and frequency.
    /// </summary>
    public Dictionary<LoInjectionSide, SerializableSortedList<double, SerializableList<CalPoint>>> Data { get; protected set; }


    /// <summary>
    /// Coefficients GetCalibratedPoint passes to the temperature compensation.
    /// </summary>
    public SerializableSortedList<double, double> TemperatureCoefficients { get; set; }

    /// <summary>
    /// Checks the validity of calibrationdata. There must be at least 2 points in each injection mode for thie to be valid.
    /// </summary>
    public virtual bool IsValid => Data.All(x => x.Value.Count >= 2);

    public void AddPoint(LoInjectionSide injectionSide, double frequency_kHz, double power_dBm, double raw, double attenuation, double error, double temperature)
    {
        // Only injection sides already present as keys in Data are accepted; others throw.
        if (!Data.TryGetValue(injectionSide, out var dataSortedList))
        {
            throw new ArgumentException($"Unsupported injection side: {injectionSide}.", nameof(injectionSide));
        }

        // Adding a second point at the same frequency appends to that frequency's list instead of
        // replacing the first.
        if (!dataSortedList.TryGetValue(frequency_kHz, out var dataList))
        {
            dataList = new SerializableList<CalPoint>();
            dataSortedList.Add(frequency_kHz, dataList);
        }
        dataList.Add(new CalPoint
        {
            Raw = raw,
            Calibrated = power_dBm,
            Attenuation = attenuation,
            Error = error,
            Temperature = temperature,
        });
    }

    /// <summary>
    /// Uses this object's own temperature coefficients.
    /// </summary>
    public double GetCalibratedPoint(LoInjectionSide injectionSide, double frequency_kHz, double raw, double? temperature)
    {
        return GetCalibratedPointWithTemperatureCoeffcients(injectionSide, TemperatureCoefficients, frequency_kHz, raw, temperature);
    }

    public virtual double GetCalibratedPointWithTemperatureCoeffcients(LoInjectionSide injectionSide, SerializableSortedList<double, double> temperatureCoefficients, double frequency_kHz, double raw, double? temperature)
    {
        if (Data.TryGetValue(injectionSide, out var sortedListFrequency))
        {
            // The raw reading is compensated from the given temperature toward
            // CalibrationTemperature_C before it is mapped, and a null temperature is passed
            // through as is.
            raw = CaaFactoryCalibration.TemperatureCompensation(CalibrationTemperature_C, temperatureCoefficients, frequency_kHz, raw, temperature);
            // An injection side missing from Data, or no value from the lookup, yields 0.
            return CaaFactoryCalibration.GetValueFromData(CalPoint.Property.Calibrated, CalPoint.Property.Raw, raw, frequency_kHz, sortedListFrequency) ?? 0;
        }
        return 0;
    }
}
