/*
 * Phase calibration maps raw phase readings to degrees by interpolating stored calibration points,
 * optionally shifted by temperature polynomials, and the whole set round-trips through the
 * platform Serializer. IwaPhaseCalPoint fixes the wire format of one point. IwaPhaseData writes
 * the date, the calibration temperature, both coefficient lists and the point list in that order,
 * and Deserialize must read them back in the same order. GetCalibratedPoint needs at least two
 * points and returns a phase wrapped into [0, 360).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using static Gardezo.Platform.Serializer;
using Gardezo.Platform.Collections;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// A calibration point whose Raw and Calibrated values are written with fixed precisions
    /// whatever queue is passed in; Temperature is not written, so it does not survive a round
    /// trip.
    /// </summary>
    public class IwaPhaseCalPoint : CalPoint
    {
        public override byte[] Serialize(Queue<Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            // Raw keeps one decimal place and Calibrated two; Deserialize must use the same
            // precisions in the same order or every later field is misread.
            bytes.AddRange(Serializer.Serialize(Raw, Precision.Signed_32bit_1DP));
            bytes.AddRange(Serializer.Serialize(Calibrated, Precision.Signed_32bit_2DP));

            return bytes.ToArray();
        }

        public override void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            Raw = Serializer.Deserialize<double>(bytes, ref index, Precision.Signed_32bit_1DP);
            Calibrated = Serializer.Deserialize<double>(bytes, ref index, Precision.Signed_32bit_2DP);
        }
    }

    public partial class IwaPhaseData : ICalibrationData, ISerializable
    {
        /**************************************************************************/
        #region Constants

        private Precision[] m_temperatureCoefficientPrecisions = new Precision[]
        {
            Precision.Nanos,
            Precision.Nanos,
            Precision.Nanos,
            Precision.Nanos
        };

        #endregion
        /**************************************************************************/
        #region Public Properties

        public DateTime CalibrationDate { get; set; }
        public double CalibrationTemperature_C { get; set; }
        /// <summary>
        /// Polynomial coefficients in temperature: entry i multiplies T to the power i, as summed
        /// in GetCalibratedPoint.
        /// </summary>
        public SerializableList<double> SlopeTemperatureCoefficients { get; set; }
        public SerializableList<double> InterceptTemperatureCoefficients { get; set; }
        /// <summary>
        /// Points keep insertion order, and the temperature-compensated path in GetCalibratedPoint
        /// reads only the first two.
        /// </summary>
        public SerializableList<IwaPhaseCalPoint> Data { get; private set; }

        /**************************************************************************/
        public bool IsValid { get { return Data.Count >= 2; } }

        #endregion
        /**************************************************************************/
        #region Public Functions

        /**************************************************************************/
        public void AddPoint(double phase_deg, double raw, double temperature_C)
        {
            // Appends with no sorting or duplicate check, so the order of calls decides which
            // points count as the first two.
            Data.Add(new IwaPhaseCalPoint() { Calibrated = phase_deg, Raw = raw, Temperature = temperature_C });
        }

        /**************************************************************************/
        public double GetCalibratedPoint(double raw, double? temperature)
        {
            // Fewer than two points cannot define a line, so 0 is returned instead.
            if (Data == null || Data.Count < 2) { return 0; }

            double calibratedPhase = 0;
            // Without a temperature or either coefficient list, the reading is interpolated over
            // all stored points with no compensation.
            if (temperature == null || SlopeTemperatureCoefficients == null || InterceptTemperatureCoefficients == null)
            {
                calibratedPhase = CaaFactoryCalibration.GetValueFromPoints<IwaPhaseCalPoint>(CalPoint.Property.Calibrated, CalPoint.Property.Raw, raw, Data).GetValueOrDefault();
            }
            else
            {
                double baseSlope = 0;
                double newSlope = 0;
                for (int i = 0; i < SlopeTemperatureCoefficients.Count; i++)
                {
                    baseSlope += Math.Pow(CalibrationTemperature_C, i) * SlopeTemperatureCoefficients[i];
                    newSlope += Math.Pow(temperature.Value, i) * SlopeTemperatureCoefficients[i];
                }
                // Only the change since calibration counts: with coefficients [a0, a1],
                // calibration at 25 °C and a reading at 35 °C, the base is a0 + 25·a1 and the new
                // value a0 + 35·a1, so newSlope ends up as 10·a1.
                newSlope -= baseSlope;
                double baseIntercept = 0;
                double newIntercept = 0;
                for (int i = 0; i < InterceptTemperatureCoefficients.Count; i++)
                {
                    baseIntercept += Math.Pow(CalibrationTemperature_C, i) * InterceptTemperatureCoefficients[i];
                    newIntercept += Math.Pow(temperature.Value, i) * InterceptTemperatureCoefficients[i];
                }
                // The intercept change is found the same way and is applied below as an offset in
                // degrees of calibrated phase.
                newIntercept -= baseIntercept;
                // Convert the data to something compatible with the CaaFactoryCalibration.GetValueFromPoints function
                double rawCalSlope = (Data[1].Raw - Data[0].Raw) / (Data[1].Calibrated - Data[0].Calibrated);
                // The first two points give raw as a straight line in calibrated phase: raw =
                // rawCalSlope · calibrated + rawCalIntercept.
                double rawCalIntercept = Data[0].Raw - (rawCalSlope * Data[0].Calibrated);
                double thisSlope = rawCalSlope + newSlope;
                // The slope change is added to the raw-per-degree slope, and subtracting
                // newIntercept · rawCalSlope shifts the line along the calibrated axis, so with no
                // slope change a given raw reading maps to a phase newIntercept degrees higher.
                double thisInt = rawCalIntercept - newIntercept * rawCalSlope;
                List<IwaPhaseCalPoint> correctedPoints = new List<IwaPhaseCalPoint>()
                {
                    new IwaPhaseCalPoint()
                    {
                        // Both corrected points keep their original calibrated phases and get the
                        // raw values the shifted line predicts, so GetValueFromPoints can
                        // interpolate them like ordinary data.
                        Raw = (Data[0].Calibrated * thisSlope + thisInt),
                        Calibrated = Data[0].Calibrated,
                        Temperature = temperature
                    },
                    new IwaPhaseCalPoint()
                    {
                        Raw = (Data[1].Calibrated * thisSlope + thisInt),
                        Calibrated = Data[1].Calibrated,
                        Temperature = temperature
                    }
                };
                // GetValueOrDefault turns a missing result into 0 before wrapping.
                calibratedPhase = CaaFactoryCalibration.GetValueFromPoints<IwaPhaseCalPoint>(CalPoint.Property.Calibrated, CalPoint.Property.Raw, raw, correctedPoints).GetValueOrDefault();
            }

            return WrapPhase(calibratedPhase);
        }

        /**************************************************************************/
        private static double WrapPhase(double phase_deg)
        {
            // The C# remainder keeps the sign of the dividend: 725 gives 5, while -30 stays -30
            // and the next line lifts it to 330.
            double wrappedPhase = phase_deg % 360.0;
            if (wrappedPhase < 0) wrappedPhase += 360.0;
            return wrappedPhase;
        }

        /**************************************************************************/
        /// <summary>
        /// Converts this object into a sequence of bytes used to store this object in memory.
        /// Derrived ISerializable class's can use this sequence to store this object to disk.
        /// </summary>
        /// <param name="precision">
        /// A queue of accuracies presented in the order that the data is presented. 
        /// Listed in assending order from the first variable to the last at each level.
        /// Ignored by ISerializable class objects.
        /// </param>
        public byte[] Serialize(Queue<Precision> precision)
        {
            // The precision argument is ignored; the field order written here is the format
            // Deserialize reads back.
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize(CalibrationDate));
            bytes.AddRange(Serializer.Serialize(CalibrationTemperature_C, Precision.Millionths));
            bytes.AddRange(Serializer.Serialize(SlopeTemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));
            bytes.AddRange(Serializer.Serialize(InterceptTemperatureCoefficients, new Queue<Precision>(m_temperatureCoefficientPrecisions)));
            bytes.AddRange(Serializer.Serialize(Data, IwaPhaseCalPoint.DefaultSerializedPrecision));

            return bytes.ToArray();
        }
        
        /**************************************************************************/
        /// <summary>
        /// Converts a sequence of bytes representing a serialized object into an instance of that object.
        /// </summary>
        /// <param name="bytes">A sequence containing at least a serification of this object</param>
        /// <param name="index">The position in the list where the serification of this object begins.
        /// Will be set to the position in the sequence of the first byte following the serification.</param>
        public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version)
        {
            CalibrationDate = Serializer.Deserialize<DateTime>(bytes, ref index);
            CalibrationTemperature_C = Serializer.Deserialize<double>(bytes, ref index, Precision.Millionths);
            // Older data held a single sorted coefficient list; it is read only to move index past
            // it and is then discarded, leaving both coefficient lists unchanged, so when they are
            // null GetCalibratedPoint takes the uncompensated path.
            if (version < IwaFactoryCalibration.VERSION_9)
            {
                SerializableSortedList<double, double> old_TemperatureCoefficients = Serializer.Deserialize<SerializableSortedList<double, double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions)); 
                // no longer used
            }
            else
            {
                SlopeTemperatureCoefficients = Serializer.Deserialize<SerializableList<double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));
                InterceptTemperatureCoefficients = Serializer.Deserialize<SerializableList<double>>(bytes, ref index, new Queue<Precision>(m_temperatureCoefficientPrecisions));
            }
            // Data is replaced as a whole rather than merged with points already held.
            Data = Serializer.Deserialize<SerializableList<IwaPhaseCalPoint>>(bytes, ref index, IwaPhaseCalPoint.DefaultSerializedPrecision);
        }
        #endregion
        /**************************************************************************/
    }
}
