using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Gardezo.CaaCommon;
using System.IO;
using System.Globalization;
using Gardezo.Platform;
using static Gardezo.Platform.Serializer;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Collections;


namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// Container class for reference plane calibration data.  Offers methods to add points to data, 
    /// return reflection coefficient from data, and serialize/deserialize data from files.
    /// </summary>
    public partial class CaaReferencePlaneData : ICalibrationData, ISerializable
    {
        #region Member variables
        private Dictionary<LoInjectionSide, SortedList<double, RefCalConstants>> m_cache;

        private const int TEMP_TOLERANCE_C = 8;
        private const int TEMP_HYSTERESIS_C = 6;
        private const int TIME_INVALID_H = 12;
        private const int TIME_EXPIRED_H = 36;


        private const int Version = 1;

        #endregion

        #region Common constructors

        public CaaReferencePlaneData()
        {
            Status = CalStatus.Nonexistent;
            Data = new Dictionary<LoInjectionSide, SerializableSortedList<double, RefCalConstants>>
            {
                [LoInjectionSide.LO_BELOW_RF] = new SerializableSortedList<double, RefCalConstants>(),
                [LoInjectionSide.LO_ABOVE_RF] = new SerializableSortedList<double, RefCalConstants>(),
            };
            m_cache = new Dictionary<LoInjectionSide, SortedList<double, RefCalConstants>>
            {
                [LoInjectionSide.LO_BELOW_RF] = new SortedList<double, RefCalConstants>(),
                [LoInjectionSide.LO_ABOVE_RF] = new SortedList<double, RefCalConstants>(),
            };
        }
        #endregion

        /// <summary>
        /// Stores frequency dependent reference plane cal constants.
        /// </summary>
        public Dictionary<LoInjectionSide, SerializableSortedList<double, RefCalConstants>> Data
        {
            get;
            private set;
        }

        public event EventHandler<ChangeEventArgs<CalStatus>> StatusChanged;

        /// <summary>
        /// Adds calibrated standard data for a particular frequency to the reference plane data structure.
        /// </summary>
        /// <param name="frequency_kHz">Frequency to add data for.</param>
        /// <param name="rhoStd">Dictionary of OSL standards, mapped to their calibrated reflection coefficients at frequency_kHz.</param>
        /// <param name="rhom">Dictionary of OSL standards, mapped to their measured reflection coefficients at frequency_kHz.</param>
        /// <param name="loInjectionSide">Whether the LO frequency was above or below the RF frequency during this measurement.</param>
        public void AddPoint(double frequency_kHz, Dictionary<OslStandard, ComplexNumber> rhoStd, Dictionary<OslStandard, ComplexNumber> rhom, LoInjectionSide loInjectionSide)
        {
            // Adding a point does not clear the cache, so constants already interpolated near this
            // frequency keep their old values until ClearCache is called.
            var constants = RefCalUtilities.CalculateConstants(rhoStd, rhom);
            // SortedList.Add throws if this frequency already exists for this side. Read uses the
            // indexer instead and overwrites.
            Data[loInjectionSide].Add(frequency_kHz, constants);
        }


        /// <summary>
        /// Applies the reference plane calibration to a measured reflection coefficient, in order to return a calibrated reflection coefficient.
        /// </summary>
        /// <param name="frequency_kHz">Frequency measurement was made at, for calibration.</param>
        /// <param name="measurement">Measured reflection coefficient.</param>
        /// <param name="loInjectionSide">Whether the LO was above or below the rf frequency during measurement.</param>
        public ComplexNumber GetReflectionCoefficient(double frequency_kHz, ComplexNumber measurement, LoInjectionSide loInjectionSide)
        {
            var constants = GetConstants(frequency_kHz, loInjectionSide);
            return RefCalUtilities.GetReflectionCoefficient(constants, measurement);
        }

        /// <summary>
        /// Applies the reference plane calibration to a measured reflection coefficient, in order to return a calibrated reflection coefficient.  
        /// Also returns diagnostic information about the calibration (reference plane error) terms.
        /// </summary>
        /// <param name="frequency_kHz">Frequency measurement was made at, for calibration.</param>
        /// <param name="measurement">Measured reflection coefficient.</param>
        /// <param name="loInjectionSide">Whether the LO was above or below the rf frequency during measurement.</param>
        public Tuple<RefCalConstants, ComplexNumber> GetReflectionCoefficientAndDiagnostics(double frequency_kHz, ComplexNumber measurement, LoInjectionSide loInjectionSide)
        {
            RefCalConstants constants = GetConstants(frequency_kHz, loInjectionSide);
            var reflectionCoefficient = RefCalUtilities.GetReflectionCoefficient(constants, measurement);
            return new Tuple<RefCalConstants, ComplexNumber>(constants, reflectionCoefficient);
        }

        /// <summary>
        /// Resets to initial state.
        /// </summary>
        public void Clear()
        {
            Data[LoInjectionSide.LO_BELOW_RF].Clear();
            Data[LoInjectionSide.LO_ABOVE_RF].Clear();
            // Temperature_C, Status and IsFactoryCalibration are left as they are by this reset.
            CalDate = null;

            // The cache must be cleared along with Data, or GetConstants would keep returning
            // constants from the discarded calibration.
            ClearCache();
        }

        /// <summary>
        /// Clears the interpolated reference plane constants cache.
        /// </summary>
        public void ClearCache()
        {
            m_cache[LoInjectionSide.LO_BELOW_RF].Clear();
            m_cache[LoInjectionSide.LO_ABOVE_RF].Clear();
        }

        private RefCalConstants GetConstants(double frequency_kHz, LoInjectionSide loInjectionSide)
        {
            RefCalConstants constants;
            // The cache is keyed by the exact double frequency, so only bit-identical frequencies
            // hit it. Each new frequency adds an entry that stays until ClearCache or Clear.
            if (m_cache[loInjectionSide].TryGetValue(frequency_kHz, out constants))
            {
                return constants;
            }
            else
            {
                // The point lists are copied on every miss. Interpolation sees Data as it is now,
                // and a cached result is not refreshed when points are added later.
                constants = RefCalUtilities.Interpolate(frequency_kHz, Data[loInjectionSide].Keys.ToList(), Data[loInjectionSide].Values.ToList());
                m_cache[loInjectionSide][frequency_kHz] = constants;
                // This only warns, once every 1000 entries past 100000. Nothing here bounds the
                // cache, so callers must call ClearCache.
                if (m_cache[loInjectionSide].Count > 100000 && m_cache[loInjectionSide].Count % 1000 == 0)
                {
                    Console.WriteLine("[ReferencePlaneData] WARNING: CACHE SIZE EXCEEDING {0}. MUST CLEAR!", m_cache[loInjectionSide].Count);
                }
                return constants;
            }
        }


        #region ICalibrationData Members

        public DateTime? CalDate { get; set; }

        public float Temperature_C { get; set; }

        public CalStatus Status { get; internal set; }

        /// <summary>
        /// True when calibration is factory calibration; otherwise false.  No need to change after factory calibration has been validated.
        /// </summary>
        public bool IsFactoryCalibration { get; set; }

        /// <summary>
        /// Determines if calibration is still valid (hasn't expired).
        /// </summary>
        /// <param name="time">Current Time.</param>
        /// <param name="temperature_C">Current temperature.</param>
        public void Validate(DateTime time, float temperature_C, LoInjectionSide loInjectionSide)
        {
            CalStatus oldStatus = Status;
            // A side with no points is Nonexistent even when CalDate is set, so a calibration that
            // filled only one injection side stays Nonexistent for the other.
            if (CalDate.HasValue && Data[loInjectionSide].Count > 0)
            {
                // The order of checks matters: age is tested before temperature, so an expired or
                // invalid calibration is never reported as CalibratingVerify. With CalDate at
                // 08:00, 21:00 gives Invalid and 20:00 the next day gives Expired.
                if (time > CalDate.Value.AddHours(TIME_EXPIRED_H))
                {
                    Status = CalStatus.Expired;
                }
                else if (time > CalDate.Value.AddHours(TIME_INVALID_H))
                {
                    Status = CalStatus.Invalid;
                }
                else if (temperature_C > Temperature_C + TEMP_TOLERANCE_C || temperature_C < Temperature_C - TEMP_TOLERANCE_C ||
                    (Status == CalStatus.CalibratingVerify && (temperature_C > Temperature_C + TEMP_HYSTERESIS_C || temperature_C < Temperature_C - TEMP_HYSTERESIS_C)))
                {
                    Status = CalStatus.CalibratingVerify;
                }
                else
                {
                    Status = CalStatus.Valid;
                }
            }
            else
            {
                Status = CalStatus.Nonexistent;
            }

            // StatusChanged fires only on an actual transition. The handler is copied to a local
            // first, so an unsubscribe between the null check and the call cannot cause a null
            // invocation.
            if (Status != oldStatus)
            {
                var handler = StatusChanged;
                if (handler != null)
                {
                    handler(this, new ChangeEventArgs<CalStatus>(oldStatus, Status));
                }
            }
        }

        public bool IsValid
        {
            get
            {
                SerializableSortedList<double, RefCalConstants> array;
                // A factory calibration with at least two LO_ABOVE_RF points counts as valid
                // regardless of Status. Only the above-RF side is checked here.
                return (IsFactoryCalibration && Data.TryGetValue(LoInjectionSide.LO_ABOVE_RF, out array) && array.Count >= 2) ||
                    (Status != CalStatus.Nonexistent && Status != CalStatus.Expired);
            }
        }

        public void Read(String fileName)
        {
            using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                Read(stream);
            }
        }

        public void Read(Stream stream)
        {
            XDocument doc = XDocument.Load(stream);

            var parentNode = doc.Element("ReferencePlaneData");
            int version = int.Parse(parentNode.Attribute("version").Value);
            // A file with a different version is silently ignored and leaves every existing value
            // unchanged. Without the version attribute, Value throws.
            if (version != Version) { return; }

            // calDate is always stored in UTC. The "u" format carries a trailing Z, so parsing it
            // as UTC and converting keeps the same instant.
            CalDate = DateTime.Parse(parentNode.Attribute("calDate").Value).ToUniversalTime();
            var temperatureAttr = parentNode.Attribute("temperature");
            // Older files without a temperature attribute fall back to 28 °C.
            Temperature_C = temperatureAttr != null ? Convert.ToSingle(temperatureAttr.Value, CultureInfo.InvariantCulture) : 28f;

            foreach (var node in parentNode.Elements())
            {
                // Each child element name must match a LoInjectionSide member exactly,
                // case-sensitive, or Enum.Parse throws.
                LoInjectionSide loInjectionSide = (LoInjectionSide)Enum.Parse(typeof(LoInjectionSide), node.Name.ToString(), false);
                foreach (var point in node.Elements())
                {
                    double freq = double.Parse(point.Attribute("freq_kHz").Value, CultureInfo.InvariantCulture);
                    ComplexNumber complexA = ComplexNumber.Parse(point.Attribute("a").Value);
                    ComplexNumber complexB = ComplexNumber.Parse(point.Attribute("b").Value);
                    ComplexNumber complexC = ComplexNumber.Parse(point.Attribute("c").Value);
                    // Points are merged into Data, not replacing it. Data is not cleared first, so
                    // earlier points survive; the cache is cleared once all points are read.
                    Data[loInjectionSide][freq] = new RefCalConstants(complexA, complexB, complexC);
                }
            }
            ClearCache();
        }

        public void Write(String fileName)
        {
            // The directory is created first because FileMode.Create does not create missing
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            using (Stream stream = File.Open(fileName, FileMode.Create, FileAccess.Write))
            {
                Write(stream);
            }
        }

        public void Write(Stream stream)
        {
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("ReferencePlaneData",
                    new XAttribute("version", Version),
                    new XAttribute("calDate", (CalDate ?? DateTime.UtcNow).ToString("u")),
                    new XAttribute("temperature", Temperature_C),
                    from loInjectionSide in Data
                    select new XElement(loInjectionSide.Key.ToString(),
                        from point in loInjectionSide.Value
                        select new XElement("Point",
                            new XAttribute("freq_kHz", point.Key.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("a", point.Value.A),
                            new XAttribute("b", point.Value.B),
                            new XAttribute("c", point.Value.C)
                            )
                    )
                )
            );

            doc.Save(stream);
        }

        #endregion
    }
}
