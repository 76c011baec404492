using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using static Gardezo.Platform.Serializer;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// Forward power calibration tables keyed by synthesizer level, then by frequency in kHz; each
    /// frequency holds a list of raw-to-dBm points.
    /// </summary>
    [Serializable]
    [PreserveAttribute(AllMembers = true)]
    public partial class IwaForwardPowerData : ICalibrationData, ISerializable
    {
        /**************************************************************************/
        #region Constants

        protected  Precision[] m_temperatureCoefficientPrecisions = new Precision[]
        {
            Precision.Nanos,
            Precision.Nanos,
            Precision.Nanos,
            Precision.Nanos
        };

        #endregion
        /**************************************************************************/
        #region Public Properties

        public double CalibrationTemperature_C { get; set; }
        public DateTime CalibrationDate { get; set; }
        /// <summary>
        /// Has no initializer here, so it must be assigned before AddPoint, lookup or Deserialize,
        /// which all use it directly.
        /// </summary>
        public Dictionary<SynthPower, SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>>> Data { get; protected set; }
        public SerializableSortedList<double, double> TemperatureCoefficients { get; set; }

        /**************************************************************************/
        public bool IsValid { get { return Data.Count >= 2; } }

        #endregion
        /**************************************************************************/
        #region Public Functions

        /**************************************************************************/
        public void AddPoint(SynthPower synthPower, double frequency_kHz, double power_dBm, double raw, double attenuation, double error, double temperature)
        {
            // Creates the per-level table and the per-frequency list on first use, so points for a
            // new level or frequency can be added in any order.
            SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>> forwardPowerData;
            if (!Data.TryGetValue(synthPower, out forwardPowerData))
            {
                forwardPowerData = new SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>>();
                Data.Add(synthPower, forwardPowerData);
            }

            SerializableList<IwaForwardPowerCalPoint> data;
            if (!forwardPowerData.TryGetValue(frequency_kHz, out data))
            {
                data = new SerializableList<IwaForwardPowerCalPoint>();
                forwardPowerData.Add(frequency_kHz, data);
            }

            // Points at the same level and frequency accumulate in insertion order; a duplicate
            // raw value is appended, not replaced.
            data.Add(new IwaForwardPowerCalPoint() { Raw = raw, Calibrated = power_dBm, Attenuation = attenuation, Error = error, Temperature = temperature });
        }

        /**************************************************************************/
        /// <summary>
        /// Gets the calibrated forward power at a given frequency. Calibrated power is interpolated between calibration points.
        /// If the frequeny is outside of the calibrated range, 0 is returned.
        /// </summary>
        /// <param name="synthPower">Selects the calibration data for the given Synth power</param>
        /// <param name="frequency_kHz">The frequency, in kHz</param>
        /// <param name="raw">The raw measured value</param>
        /// <param name="temperature">The current temperature, in degrees C</param>
        /// <returns>Calibrated power at the given freqeuncy, in dBm. (returns 0 if the frequency is not found in the data.)</returns>
        public double GetCalibratedPoint(SynthPower synthPower, double frequency_kHz, double raw, double? temperature)
        {
            return GetCalibratedPointWithTemperatureCoeffcients(synthPower, TemperatureCoefficients, frequency_kHz, raw, temperature);
        }

        /**************************************************************************/
        /// <summary>
        /// Gets the calibrated forward power at a given frequency. Calibrated power is interpolated between calibration points.
        /// If the frequeny is outside of the calibrated range, 0 is returned.
        /// </summary>
        /// <param name="synthPower">Selects the calibration data for the given Synth power</param>
        /// <param name="frequency_kHz">The frequency, in kHz</param>
        /// <param name="raw">The raw measured value</param>
        /// <param name="temperature">The current temperature, in degrees C</param>
        /// <returns>Calibrated power at the given freqeuncy, in dBm. (returns 0 if the frequency is not found in the data.)</returns>
        public double GetCalibratedPointWithTemperatureCoeffcients(SynthPower synthPower, SerializableSortedList<double, double> temperatureCoefficients, double frequency_kHz, double raw, double? temperature)
        {
            SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>> forwardPowerData;
            // An unknown synthesizer level gives 0, the same value as a frequency outside the
            // table, so callers cannot tell the two apart.
            if (Data.TryGetValue(synthPower, out forwardPowerData))
            {
                double? calibratedPwr = CaaFactoryCalibration.GetValueFromData<IwaForwardPowerCalPoint>(CalPoint.Property.Calibrated, CalPoint.Property.Raw, raw, frequency_kHz, forwardPowerData);
                // A missing interpolation result also maps to 0 dBm, which is a valid power, not a
                // sentinel.
                if (!calibratedPwr.HasValue) { return 0; }

                // Compensation uses the passed coefficients rather than TemperatureCoefficients,
                // letting callers try alternative coefficients against the same tables.
                double temperatureCompensatedCalibratedPwr = CaaFactoryCalibration.TemperatureCompensation(CalibrationTemperature_C, temperatureCoefficients, frequency_kHz, calibratedPwr.Value, temperature);
                return temperatureCompensatedCalibratedPwr;
            }

            return 0;
        }

        /**************************************************************************/
        /// <summary>
        /// Converts this object into a sequence of bytes used to store this object in memory.
        /// Derived ISerializable classes can use this sequence to store this object to disk.
        /// </summary>
        /// <param name="precision">
        /// A queue of accuracies presented in the order that the data is presented. 
        /// Listed in assending order from the first variable to the last at each level.
        /// Ignored by ISerializable class objects.
        /// </param>
        public byte[] Serialize(Queue<Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            // Field order here must match Deserialize exactly; the format carries no field tags.
            bytes.AddRange(Serializer.Serialize(CalibrationDate));
            bytes.AddRange(Serializer.Serialize(CalibrationTemperature_C, Precision.Millionths));
            bytes.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));

            // The level count is written first so the reader knows how many key and table pairs
            // follow.
            bytes.AddRange(Serializer.Serialize(Data.Count));
            foreach(KeyValuePair<SynthPower, SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>>> pair in Data)
            {
                // Levels are stored as a single byte, so SynthPower values must fit in 0 to 255.
                bytes.AddRange(Serializer.Serialize((byte) pair.Key));
                bytes.AddRange(Serializer.Serialize(pair.Value, IwaForwardPowerCalPoint.DefaultSerializedPrecision));
            }
            return bytes.ToArray();
        }

        /**************************************************************************/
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
        public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            CalibrationDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalibrationTemperature_C = Serializer.Deserialize<double>(bytes, ref index, Precision.Millionths);
            TemperatureCoefficients = Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));

            int count = Serializer.Deserialize<int>(bytes, ref index);
            for (int i = 0; i < count; i++)
            {
                SynthPower synthPower = (SynthPower) Serializer.Deserialize<byte>(bytes, ref index);
                // Indexer assignment lets a repeated level in the stream overwrite an earlier one
                // instead of throwing.
                Data[synthPower] = Serializer.Deserialize<SerializableSortedList<double, SerializableList<IwaForwardPowerCalPoint>>>(bytes, ref index, IwaForwardPowerCalPoint.DefaultSerializedPrecision);
            }
        }

        #endregion
        /**************************************************************************/
    }
}
