using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Gardezo.Platform;
using Gardezo.Platform.Collections;
using static Gardezo.Platform.Serializer;

namespace Gardezo.CaaCore.Calibration
{
    [Serializable]
    public abstract class CaaFactoryCalibration : ICalibrationData
    {
        /// <summary>
        /// Used as the calibration temperature when a file predates stored temperatures.
        /// </summary>
        internal const double DEFAULT_TEMPERATURE = 28.0;

        int m_calibrationEventId = -1;
        private DateTime m_calDate = default;
        private DateTime m_dueDate = default;

        // -----------------------------------------------------
        // abstract methods or virtual functions to be overridden

        protected abstract uint FileId { get; }
        protected abstract int MinimumSupportedVersion { get; }
        protected abstract int LatestVersion { get; }
        public abstract bool IsValid { get; }
        protected abstract byte[] Serialize();
        protected abstract void Deserialize(byte[] bytes, ref int index, int version);

        public int CalibrationEventId
        {
            get => m_calibrationEventId;
            set => m_calibrationEventId = value;
        }

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public CaaFactoryCalibration()
        {
            // Both dates start at the current UTC time, so they are never Unspecified and satisfy
            // the setter rule.
            DueDate = DateTime.UtcNow;
            CalDate = DateTime.UtcNow;
            Loaded = false;
        }

        /// <summary>
        /// Fired when a calibration file is loaded.
        /// </summary>
        public event CalibrationUpdatedHandler CalibrationUpdated;

        /// <summary>
        /// True if a calibration file has been opened into this data structure.
        /// </summary>
        public bool Loaded { get; private set; }

        /// <summary>
        /// The date the unit was last calibrated and brought to specification.  Kind must be specified.
        /// </summary>
        public DateTime CalDate
        {
            get => m_calDate;
            set
            {
                // An Unspecified kind cannot be converted to UTC reliably, so it is rejected.
                // Local values are converted, so the stored date is always UTC.
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                }
                else
                {
                    m_calDate = value.ToUniversalTime();
                }
            }
        }

        /// <summary>
        /// The date the unit must be calibrated to remain in compliance.  Kind must be specified.
        /// </summary>
        public DateTime DueDate
        {
            get => m_dueDate;
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                }
                else
                {
                    m_dueDate = value.ToUniversalTime();
                }
            }
        }

        /// <summary>
        /// Calculates the temperature compensated value from the existing data and the desired temperature with linear interpolation
        /// (or extrapolation) between calibrated frequency points in the === temperatureCoefficients === array argument.
        /// </summary>
        /// <param name="calibrationTemperature">the value of the temperature at the time of the factory calibration. Shall match the units used in temperature.</param>
        /// <param name="temperatureCoefficients">
        /// key: frequency_kHz
        /// value: temperature coefficient, i.e. the change in temperature [C] required to generate a 1 kHz shift in frequency
        /// </param>
        /// <param name="frequency_kHz">frequency at which the calibration data for uncompensatedValue was gathered</param>
        /// <param name="uncompensatedValue">calibration value before temperature compensation</param>
        /// <param name="temperature">live (at time of function call)  measure of temperature value in Celsius</param>
        /// <returns> the temperature compensated value. In the case where the ==== temperatureCoefficients ==== argument is null
        /// or empty the return value is identical to the ==== uncompensatedValue ==== argument value. </returns>
        internal static double TemperatureCompensation(
            double calibrationTemperature,
            SerializableSortedList<double, double> temperatureCoefficients,
            double frequency_kHz,
            double uncompensatedValue,
            double? temperature)
        {
            // With no live temperature or no coefficients, the value passes through unchanged.
            if (!temperature.HasValue || temperatureCoefficients == null || temperatureCoefficients.Count == 0)
            {
                return uncompensatedValue;
            }
            else
            {
                double temperatureCoefficient;
                // A single coefficient applies to every frequency, since interpolation needs two
                // points.
                if (temperatureCoefficients.Count == 1)
                {
                    temperatureCoefficient = temperatureCoefficients.First().Value;
                }
                else if (!temperatureCoefficients.TryGetValue(frequency_kHz, out temperatureCoefficient))
                {
                    // The frequency is not contained in the dict object ==> interpolate comepnsation between frequency samples, key values are contained in temperatureCoefficients.Keys
                    int i = 1;
                    // The search stops at Count - 1, so frequencies outside the keyed range
                    // extrapolate from the first or last pair. Keys 100 and 200 with values 50 and
                    // 60 give 70 at 300.
                    for (; i < temperatureCoefficients.Count - 1; i++)
                    {
                        if (temperatureCoefficients.Keys[i] > frequency_kHz)
                        {
                            break;
                        }
                    }
                    double x1 = temperatureCoefficients.Keys[i - 1];
                    double x2 = temperatureCoefficients.Keys[i];
                    double y1 = temperatureCoefficients[x1];
                    double y2 = temperatureCoefficients[x2];

                    temperatureCoefficient = (y1 + (y2 - y1) / (x2 - x1) * (frequency_kHz - x1));
                }
                // This is a linear shift from the calibration temperature. A coefficient of 60.5
                // and a 2 C rise add 121 to the value.
                return uncompensatedValue + temperatureCoefficient * (temperature.Value - calibrationTemperature);
            }
        }

        /// <summary>
        /// Returns a list of discrete values that represent outProperty at a given frequency.
        /// </summary>
        internal static double? GetValueFromData<T>(
            CalPoint.Property outProperty,
            CalPoint.Property inProperty,
            double inValue,
            double freq_kHz,
            SortedList<double, SerializableList<T>> data)
            where T : CalPoint, new()
        {
            // Returns null for missing data, so callers can tell "no calibration" apart from a
            // value of zero.
            if (data == null || data.Count == 0)
            {
                return null;
            }

            SerializableList<T> points;
            if (data.TryGetValue(freq_kHz, out points))
            {
                return GetValueFromPoints(outProperty, inProperty, inValue, points);
            }

            if (data.Count == 1)
            {
                return GetValueFromPoints(outProperty, inProperty, inValue, data.Values[0]);
            }

            // As in TemperatureCompensation, stopping at Count - 1 keeps upperBound a valid index,
            // so out-of-range frequencies are linearly extrapolated from the edge pair.
            int upperBound = 1;
            for (; upperBound < data.Count - 1; upperBound++)
            {
                if (data.Keys[upperBound] > freq_kHz)
                {
                    break;
                }
            }
            double freqLower_kHz = data.Keys[upperBound - 1];
            double freqUpper_kHz = data.Keys[upperBound];

            // Three cases:
            //  1. Units in list increase with frequency
            //  2. Units in list decrease with frequency
            //  3. Unit frequency values are constant (frequency independent)

            // Linear interpolation:
            double? loValue = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[upperBound - 1]);
            double? hiValue = GetValueFromPoints(outProperty, inProperty, inValue, data.Values[upperBound]);
            // If either bracketing frequency cannot supply a value, no interpolated result is
            // produced.
            if (loValue == null || hiValue == null)
            {
                return null;
            }
            else
            {
                double? delta = hiValue - loValue;
                double scale = freqUpper_kHz - freqLower_kHz;
                double? slope = delta == null ? (double?)null : delta / scale;
                double offset = freq_kHz - freqLower_kHz;
                double? offsetValue = slope == null ? (double?)null : slope * offset;
                // The result is the lower value plus the slope times the offset. With lo 10 at 100
                // kHz and hi 14 at 200 kHz, 150 kHz gives 12.
                return loValue + offsetValue;
            }
        }

        /// <summary>
        /// Returns a value that represents outProperty at a single frequency.
        /// </summary>
        internal static double? GetValueFromPoints<T>(
            CalPoint.Property outProperty,
            CalPoint.Property inProperty,
            double inValue,
            List<T> points)
            where T : CalPoint, new()
        {

            // An empty list yields null, and a single point is returned as-is for any input value.
            if (points.Count == 0)
            {
                return null;
            }
            else if (points.Count == 1)
            {
                return points[0].m_values[(int)outProperty];
            }

            int idxTopRange;
            int idxBtmRange;

            // The first point is compared with the last to pick the list direction. The branches
            // below assume the input property is monotonic in that direction.
            if (points.Last().m_values[(int)inProperty] < points[0].m_values[(int)inProperty])
            {
                // Some amps have a characteristic that  gain increases as frequency increases with one or more
                // frequency plateaus at specific frequency changepoints.Example.
                // Mini - Circ model ZHL - 5W - 2G - 6.
                // 2 - 4 GHz 43 dB gain
                // 4 - 5 GHz 44 dB gain
                // 5 - 6 GHz 44.5 dB gain
                // Point arrays are provided with the highest frequency first

                if (inValue >= points[0].m_values[(int)inProperty])
                {
                    // lowest frequency value provides the highest measured value
                    // example:  Lowest measured band edge amplitude = 40 dB, but required detector output is 40.2 dB
                    // snap cable loss cal to the lowest level point.  (41.5 cable loss becomes, by linear extrapolation, 41.5 - 0.2 i.e  41.3 dB
                    idxTopRange = 0;
                    // Top and bottom span the whole list here, so the end-to-end slope is used to
                    // extrapolate beyond the first point.
                    idxBtmRange = points.Count - 1;
                }
                else if (inValue <= points.Last().m_values[(int)inProperty])
                {
                    // highest frequency value provides the lowest measured value
                    // example:  Highest measured band edge amplitude = 39.8 dB, but required detector output is 40.2 dB
                    // snap cable loss cal to the highest level point.  (41.5 cable loss becomes, by linear extrapolation, 41.5 + 0.2 i.e  41.7 dB
                    idxTopRange = points.Count - 1;
                    idxBtmRange = 0;
                }
                else
                {
                    // Input value is within data range.   We can now use a linear search to get the 2 point bounds.
                    for (idxTopRange = 1; idxTopRange < points.Count; idxTopRange++)
                    {
                        // Descending list: stop at the first point below inValue. The bracket is
                        // then that point and the one before it.
                        if (inValue > points[idxTopRange].m_values[(int)inProperty])
                        {
                            break;
                        }
                    }
                    idxBtmRange = idxTopRange - 1;
                }
            }
            else
            {
                if (inValue <= points[0].m_values[(int)inProperty])
                {
                    // Snap cable loss to point at lowest frequency
                    idxTopRange = 0;
                    idxBtmRange = points.Count - 1;
                }
                else if (inValue >= points.Last().m_values[(int)inProperty])
                {
                    // Snap cable loss to point at highest frequency
                    idxTopRange = points.Count - 1;
                    idxBtmRange = 0;
                }
                else
                {
                    // Input value is within data range.   We can now use a linear search to get the 2 point bounds.
                    for (idxTopRange = 1; idxTopRange < points.Count; idxTopRange++)
                    {
                        if (inValue < points[idxTopRange].m_values[(int)inProperty])
                        {
                            break;
                        }
                    }
                    // Ascending list: the bracket is the first point above inValue and the one
                    // before it.
                    idxBtmRange = idxTopRange;
                    idxTopRange -= 1;
                }
            }

            // Linear interpolation:
            double scale = (double)points[idxBtmRange].m_values[(int)inProperty] - (double)points[idxTopRange].m_values[(int)inProperty];
            // Two points with equal input values would divide by zero, so the bottom point's
            // output is returned directly.
            if (scale == 0)
            {
                return points[idxBtmRange].m_values[(int)outProperty];
            }
            double loValue = (double)points[idxTopRange].m_values[(int)outProperty];
            double hiValue = (double)points[idxBtmRange].m_values[(int)outProperty];
            double offsetValue = loValue;
            // The slope runs from the top point to the bottom point. inValue is then measured from
            // the top point, which also covers extrapolation past either end.
            double slope = (hiValue - loValue) / scale;
            double? offset = inValue - points[idxTopRange].m_values[(int)inProperty];
            double? value_dB = offset == null ? (double?)null : slope * offset;
            return value_dB == null ? (double?)null : offsetValue + value_dB;
        }

        /// <summary>
        /// Saves this current calibration to a file specified by the fileName parameter.
        /// </summary>
        /// <param name="fileName">name of the file to save the calibration to.</param>
        public void Save(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName", "File name must not be null.");
            }
            // Creates any missing parent directories first, because File.Create does not.
            new FileInfo(fileName).Directory.Create();
            // An existing file is truncated and overwritten.
            using (var stream = File.Create(fileName))
            {
                Save(stream);
            }
        }


        /// <summary>
        /// Saves this current calibration to a specified stream.
        /// </summary>
        /// <param name="stream">stream to save the calibration to.</param>
        public void Save(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            // The file starts with a header of the file id and then LatestVersion, which Open
            // checks before reading the body. A save always writes the newest format.
            bytes.AddRange(Serializer.Serialize(FileId));
            bytes.AddRange(Serializer.Serialize(LatestVersion));
            bytes.AddRange(Serialize());

            stream.Write(bytes.ToArray(), 0, bytes.Count);
            stream.Flush();
        }

        /// <summary>
        /// Open and populate this class with data from the file name provided by the fileName parameter.
        /// </summary>
        /// <param name="fileName">cal file name</param>
        public void Open(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName", "File name must not be null.");
            }
            using (var stream = File.OpenRead(fileName))
            {
                Open(stream);
            }
        }

        /// <summary>
        /// Open and populate this class with the data read from the stream.
        /// </summary>
        /// <param name="stream">stream to read the calibration from.</param>
        public void Open(Stream stream)
        {
            // A MemoryStream is used directly, and any other stream is copied fully into memory
            // first. ToArray returns the whole buffer regardless of its position.
            var ms = stream as MemoryStream;
            if (ms == null)
            {
                ms = new MemoryStream();
                stream.CopyTo(ms);
            }

            byte[] bytes = ms.ToArray();
            int index = 0;
            uint calFileType = Serializer.Deserialize<uint>(bytes, ref index);
            // The version is read as uint but written from an int LatestVersion, so both fields
            // take the serializer's unsigned encoding.
            uint fileVersion = Serializer.Deserialize<uint>(bytes, ref index);

            // A wrong file id, or a version outside the supported range, is rejected before any
            // field is changed.
            if (fileVersion < MinimumSupportedVersion || fileVersion > LatestVersion || calFileType != FileId)
            {
                throw new InvalidDataException("Invalid calibration file format.");
            }
            Deserialize(bytes, ref index, (int)fileVersion);
            // The event fires before Loaded is set, so handlers still see Loaded as false on a
            // first load.
            FireCalibrationUpdated();
            Loaded = true;
        }

        protected void FireCalibrationUpdated()
        {
            if (CalibrationUpdated != null)
                CalibrationUpdated(this);
        }

        /// <summary>
        /// Prototype for the event fired when a calibration is loaded.
        /// </summary>
        /// <param name="sender">The calibration object the event was fired by.</param>
        public delegate void CalibrationUpdatedHandler(CaaFactoryCalibration sender);
    }
}
