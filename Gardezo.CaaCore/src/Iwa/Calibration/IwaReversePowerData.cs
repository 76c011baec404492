using System;
using System.Collections.Generic;
using System.Linq;

using Gardezo.Platform;
using static Gardezo.Platform.Serializer;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// Reverse power calibration tables per LO injection side, each keyed by frequency in kHz.
    /// </summary>
    [Serializable]
    [PreserveAttribute(AllMembers = true)]
    public class IwaReversePowerData : CaaReceiverData
    {
        /**************************************************/
        public IwaReversePowerData()
            : base()
        {
            // Both sides are created up front because Serialize and Deserialize index Low and High
            // directly and would fail on a missing key.
            this.Data = new Dictionary<LoInjectionSide, SerializableSortedList<double, SerializableList<CalPoint>>>()
            {
                { LoInjectionSide.Low, new SerializableSortedList<double, SerializableList<CalPoint>>() },
                { LoInjectionSide.High, new SerializableSortedList<double, SerializableList<CalPoint>>() }
            };
        }


        /**************************************************************************/
        /// <summary>
        /// Gets the calibrated reverse power at a given frequency. Calibrated power is interpolated between calibration points.
        /// If the frequeny is outside of the calibrated range, 0 is returned.
        /// </summary>
        /// <param name="injectionSide">Selects the calibration data for the given injection side</param>
        /// <param name="frequency_kHz">The frequency, in kHz</param>
        /// <param name="raw">The raw measured value</param>
        /// <param name="temperature">The current temperature, in degrees C</param>
        /// <returns>Calibrated reverse power at the given freqeuncy, in dBm. (returns 0 if the frequency is not found in the data.)</returns>
        public override double GetCalibratedPointWithTemperatureCoeffcients(LoInjectionSide injectionSide, SerializableSortedList<double, double> temperatureCoefficients, double frequency_kHz, double raw, double? temperature)
        {
            SerializableSortedList<double, SerializableList<CalPoint>> reversePowerData;
            // An injection side absent from Data returns 0, the same as an out-of-range frequency.
            if (Data.TryGetValue(injectionSide, out reversePowerData))
            {
                double? calibratedPwr = CaaFactoryCalibration.GetValueFromData<CalPoint>(CalPoint.Property.Calibrated, CalPoint.Property.Raw, raw, frequency_kHz, reversePowerData);
                // A failed interpolation reports 0 dBm rather than an error.
                if (!calibratedPwr.HasValue) { return 0; }

                // Uses the supplied coefficients, not necessarily TemperatureCoefficients, so
                // callers can override compensation.
                double temperatureCompensatedCalibratedPwr = CaaFactoryCalibration.TemperatureCompensation(CalibrationTemperature_C, temperatureCoefficients, frequency_kHz, calibratedPwr.Value, temperature);
                return temperatureCompensatedCalibratedPwr;
            }

            return 0;
        }

        /**************************************************/
        /// <summary>
        /// Converts this object into a sequence of bytes used to store this object in memory.
        /// Derrived ISerializable class's can use this sequence to store this object to disk.
        /// </summary>
        /// <param name="precision">
        /// A queue of accuracies presented in the order that the data is presented. 
        /// Listed in assending order from the first variable to the last at each level.
        /// Ignored by ISerializable class objects.
        /// </param>
        public override byte[] Serialize(Queue<Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize(CalibrationDate));
            bytes.AddRange(Serializer.Serialize(CalibrationTemperature_C, Precision.Millionths));
            bytes.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));
            // Low is always written before High, with no side marker; the reader depends on that
            // order.
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.Low], CalPoint.DefaultSerializedPrecision));
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.High], CalPoint.DefaultSerializedPrecision));

            return bytes.ToArray();
        }

        /**************************************************/
        /// <summary>
        /// Converts a sequence of bytes representing a serialized object into an instance of that object.
        /// </summary>
        /// <param name="bytes">A sequence containing at least a serification of this object</param>
        /// <param name="index">The position in the list where the serification of this object begins.
        /// Will be set to the position in the sequence of the first byte following the serification.</param>
        /// <param name="precision">
        /// A queue of accuracies presented in the order that the data is to be presented.
        /// Ignored by ISerializable class objects.
        /// </param>
        public override void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            CalibrationDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalibrationTemperature_C = Serializer.Deserialize<double>(bytes, ref index, Precision.Millionths);
            TemperatureCoefficients = Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));
            // Replaces the tables created in the constructor, so both sides always exist after
            // reading.
            Data[LoInjectionSide.Low] = Serializer.Deserialize<SerializableSortedList<double, SerializableList<CalPoint>>>(bytes, ref index, CalPoint.DefaultSerializedPrecision);
            Data[LoInjectionSide.High] = Serializer.Deserialize<SerializableSortedList<double, SerializableList<CalPoint>>>(bytes, ref index, CalPoint.DefaultSerializedPrecision);
        }
    }

}
