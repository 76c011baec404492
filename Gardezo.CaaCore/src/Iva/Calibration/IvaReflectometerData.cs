/*
 * Stores six-port reflectometer calibration constants for each LO injection side, keyed by
 * frequency in kHz, and turns four detector powers into a reflection coefficient or a forward
 * power. AddPoint computes and stores measured constants. The reflection, diagnostics and
 * forward-power methods all get their constants through GetConstants, which interpolates across
 * the stored frequencies and remembers each result in m_cache. Serialize and Deserialize must
 * write and read fields in the same order; Deserialize fills in defaults for older format versions
 * and then rebuilds the cache and ForwardPowerAvailable from the loaded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Gardezo.Platform;
using static Gardezo.Platform.Serializer;
using Gardezo.Platform.Calibration;
using Gardezo.CaaCommon;
using System.IO;
using Gardezo.Platform.Collections;
using Gardezo.CaaCore.Calibration;

namespace Gardezo.CaaCore.Iva.Calibration
{
    [Serializable]
    [PreserveAttribute(AllMembers = true)]
    public partial class IvaReflectometerData : ICalibrationData, ISerializable
    {
        /// <summary>
        /// Interpolated constants for each side, keyed by the exact requested frequency. Entries
        /// stay here until ClearCache runs.
        /// </summary>
        private Dictionary<LoInjectionSide, SortedList<double, SixPortConstants>> m_cache;
        /// <summary>
        /// Precision list for the constants lists. Each use wraps it in a new Queue, so every list
        /// starts again from the first entry.
        /// </summary>
        private Precision[] m_dataPrecisions;
        private Precision[] m_temperatureCoefficientPrecisions;

        public bool ForwardPowerAvailable { get; set; }
        public DateTime CalibrationDate { get; set; }
        public double CalibrationTemperature_C { get; set; }
        public double ForwardPowerCalibrationTemperature { get; set; }

        
        public Dictionary<LoInjectionSide, SerializableSortedList<double, SixPortConstants>> Data { get; }

        /// <summary>
        /// key: frequency_kHz
        /// value: coefficient [celcius] (temperature coefficient value = the change in temperature [C] required to generate a 1 kHz shift in frequency)
        /// </summary>
        public SerializableSortedList<double, double> TemperatureCoefficients { get; set; }

        public bool AddPoint(double frequency_kHz, Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> calibrationMeasurements, LoInjectionSide loInjectionSide)
        {
            SixPortConstants c;
            return AddPoint(frequency_kHz, calibrationMeasurements, loInjectionSide, out c);
        }

        /// <summary>
        /// Any existing entry at the same frequency is replaced. When the computed constants are
        /// NaN, the method returns false and leaves Data unchanged, but the NaN constants are still
        /// passed out through c.
        /// </summary>
        public bool AddPoint(double frequency_kHz, Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> calibrationMeasurements, LoInjectionSide loInjectionSide, out SixPortConstants c)
        {
            c = SixPortUtilities.CalculateConstants(calibrationMeasurements);
            if (SixPortConstants.IsNaN(c))
            {
                return false;
            }

            // m_cache is not updated here. A frequency that was already interpolated keeps
            // returning its cached constants until ClearCache is called.
            Data[loInjectionSide][frequency_kHz] = c;
            return true;
        }

        public ComplexNumber GetReflectionCoefficient(double frequency_kHz, double[] powers_dBm, LoInjectionSide loInjectionSide)
        {
            // Only the first four powers are used, so powers_dBm must hold at least four values.
            SixPortMeasurement m = new SixPortMeasurement(powers_dBm[0], powers_dBm[1], powers_dBm[2], powers_dBm[3]);
            SixPortConstants c = GetConstants(frequency_kHz, loInjectionSide);
            return SixPortUtilities.GetReflectionCoefficient(m, c);
        }

        public Tuple<ComplexNumber, SixPortConstants, SixPortUtilities.QCircle[]> GetReflectionCoefficientAndDiagnostics(double frequency_kHz, double[] powers_dBm, LoInjectionSide loInjectionSide)
        {
            SixPortMeasurement m = new SixPortMeasurement(powers_dBm[0], powers_dBm[1], powers_dBm[2], powers_dBm[3]);
            SixPortConstants c = GetConstants(frequency_kHz, loInjectionSide);
            ComplexNumber gamma = SixPortUtilities.GetReflectionCoefficient(m, c);
            SixPortUtilities.QCircle[] Qs = SixPortUtilities.GetQCircles(m, c);
            return new Tuple<ComplexNumber, SixPortConstants, SixPortUtilities.QCircle[]>(gamma, c, Qs);
        }

        public void Clear()
        {
            Data[LoInjectionSide.High].Clear();
            Data[LoInjectionSide.Low].Clear();

            ClearCache();
        }

        public void ClearCache()
        {
            m_cache[LoInjectionSide.High].Clear();
            m_cache[LoInjectionSide.Low].Clear();
        }

        /// <summary>
        /// True when every side has at least one point. An empty Data dictionary also counts as
        /// valid.
        /// </summary>
        public bool IsValid => Data.All(x => x.Value.Count > 0);

        public double GetForwardPower_dBm(double frequency_kHz, LoInjectionSide loInjectionSide, double[] powers_dBm)
        {
            if (!ForwardPowerAvailable)
            {
                throw new InvalidDataException("Forward power calibration is not available.");
            }

            SixPortConstants c = GetConstants(frequency_kHz, loInjectionSide);
            // Refuses to compute when no constants can be obtained for this frequency and side.
            if (c is null)
            {
                throw new InvalidDataException(string.Format("Cannot interpolate for {0} kHz on {1} side", frequency_kHz, loInjectionSide));
            }

            // This second constants lookup is served from m_cache, which the GetConstants call
            // above has just filled.
            ComplexNumber gamma = GetReflectionCoefficient(frequency_kHz, powers_dBm, loInjectionSide);
            double[] Pn = new double[4];
            for (var n = 0; n < 4; n++)
            {
                // Converts dBm to linear power, for example 0 dBm becomes 1 and 10 dBm becomes 10.
                Pn[n] = Math.Pow(10, powers_dBm[n] / 10);
            }

            double equationPart2 = ComplexMath.Norm(1 + c.A[3] * gamma); //|1 + A4s * (1 / As) * (A_refl / A@logdetector)|^2  NOTE: the (1 / As) * (A_refl / A@logdetector) is already applied to A4s
            double sum = Pn[3] / equationPart2;
            for (var n = 0; n < 3; n++)
            {
                equationPart2 = c.q[n] * ComplexMath.Norm(1 + c.A[n] * gamma); //|1 + Asn * (1 / As) * (A_refl / A@logdetector) |^2  NOTE: the (1 / As) * (A_refl / A@logdetector) is already applied to A4s
                sum += Pn[n] / equationPart2;
            }
            // The sum of the weighted linear powers is scaled by Kpwr and converted back to dB. A
            // non-positive product gives NaN or negative infinity.
            return 10 * Math.Log10(c.Kpwr * sum);
        }

        /// <summary>
        /// Returns only a constant measured at exactly this frequency, with no interpolation or
        /// caching. It returns null when the frequency is not stored.
        /// </summary>
        public SixPortConstants GetMeasuredConstants(double frequency_kHz, LoInjectionSide loInjectionSide)
        {
            Data[loInjectionSide].TryGetValue(frequency_kHz, out var constants);
            return constants;
        }

        private SixPortConstants GetConstants(double frequency_kHz, LoInjectionSide loInjectionSide)
        {
            SixPortConstants c;
            if (m_cache[loInjectionSide].TryGetValue(frequency_kHz, out c))
            {
                return c;
            }

            c = SixPortUtilities.Interpolate(frequency_kHz, Data[loInjectionSide].Keys, Data[loInjectionSide].Values);
            // The result is cached even when it is null.
            m_cache[loInjectionSide][frequency_kHz] = c;

            // This cache grows without limit and can cause memory issues over a long period.
            if (m_cache[loInjectionSide].Count > 100000 && (m_cache[loInjectionSide].Count % 1000) == 0)
            {
                // The warning first appears at 101000 entries and then repeats at every further
                // multiple of 1000.
                Console.WriteLine($"[IvaReflectometerData] WARNING: CACHE SIZE EXCEEDING {m_cache[loInjectionSide].Count}. MUST CLEAR!");
            }

            return c;
        }

        #region Serialization
        /// <summary>
        /// The precision argument is not read; the stored precision arrays are used instead.
        /// </summary>
        public byte[] Serialize(Queue<Precision> precision)
        {
            var bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize(CalibrationDate));
            bytes.AddRange(Serializer.Serialize(CalibrationTemperature_C, Precision.Signed_32bit_3DP));
            bytes.AddRange(Serializer.Serialize(ForwardPowerCalibrationTemperature, Precision.Signed_32bit_3DP));
            bytes.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));
            // TemperatureCoefficients is written twice. Deserialize reads both copies so the index
            // ends up at the constants data.
            bytes.AddRange(Serializer.Serialize(TemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.High], new Queue<Precision>(m_dataPrecisions)));
            bytes.AddRange(Serializer.Serialize(Data[LoInjectionSide.Low], new Queue<Precision>(m_dataPrecisions)));
            return bytes.ToArray();
        }

        public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            CalibrationDate = Serializer.Deserialize<DateTime>(bytes, ref index);

            // Defaults are set first, so files older than VERSION_3 use 28.0 °C for both
            // temperatures.
            CalibrationTemperature_C = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
            ForwardPowerCalibrationTemperature = CaaFactoryCalibration.DEFAULT_TEMPERATURE;
            if (version >= IvaFactoryCalibration.VERSION_3)
            {
                CalibrationTemperature_C = Serializer.Deserialize<double>(bytes, ref index, Precision.Signed_32bit_3DP);
                ForwardPowerCalibrationTemperature = Serializer.Deserialize<double>(bytes, ref index, Precision.Signed_32bit_3DP);
            }
            if (version >= IvaFactoryCalibration.VERSION_5)
            {
                TemperatureCoefficients = Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));
                // Reads and discards the second copy written by Serialize.
                Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));
            }
            else
            {
                TemperatureCoefficients.Clear();
                // A list with a single entry makes CaaFactoryCalibration.TemperatureCompensation
                // use that one coefficient at every frequency.
                TemperatureCoefficients.Add(0, IvaFactoryCalibration.FORWARD_POWER_DEFAULT_TEMPERATURE_COEFFICIENT); // The value recommended in Nov 2016.
            }

            // High is read before Low, matching the write order. Data is replaced, and m_cache is
            // cleared afterwards.
            Data[LoInjectionSide.High] = Serializer.Deserialize<SerializableSortedList<double, SixPortConstants>>(bytes, ref index, new Queue<Precision>(m_dataPrecisions), version);
            Data[LoInjectionSide.Low] = Serializer.Deserialize<SerializableSortedList<double, SixPortConstants>>(bytes, ref index, new Queue<Precision>(m_dataPrecisions), version);
            // Cached interpolations were built from the previous Data, so the cache is cleared
            // here.
            ClearCache();

            // Change in 3.4 data format: Set ForwardPowerAvailable to true
            //                            if any of the Kpwr constants are non zero.
            ForwardPowerAvailable = Data.SelectMany(x => x.Value.Values).Any(c => c.Kpwr != 0.0);
        }
        #endregion
    }
}
