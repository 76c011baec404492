/*
 * Holds one transmitter's transometer calibration as a dictionary of Receiver entries keyed by
 * identifier, and loads and saves it as XML. A lock on the dictionary guards adds, reads of the
 * key list, file loads and the building of the saved document. ReceiversChanged is raised outside
 * the lock when GetOrAddReceiver creates an entry and after Read replaces the set. Each Receiver
 * holds frequency-to-dB points and metadata. Validate derives its Status from those values, and
 * StatusChanged fires only when Status actually changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Gardezo.CaaCommon;
using Gardezo.Platform;

namespace Gardezo.CaaCore.Calibration
{
    /// <summary>
    /// Transometer calibration of one transmitting analyser: per receiving analyser (by
    /// identifier) the normalisation points (kHz to dB), the clock drift and the IF filter offset.
    /// Stored as XML, one file per transmitter.
    /// </summary>
    public class TransometerData
    {
        /// <summary>
        /// Read ignores a file whose version attribute differs: the current receivers are kept and
        /// no event is raised.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// Also used as the lock object by every member that touches the entries.
        /// </summary>
        private readonly Dictionary<string, Receiver> m_receivers = new Dictionary<string, Receiver>();

        /// <summary>
        /// Raised when a receiver entry is added or the file is read.
        /// </summary>
        public event EventHandler ReceiversChanged;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads add
        /// receivers.
        /// </summary>
        public IEnumerable<string> ReceiverList
        {
            get { lock (m_receivers) return m_receivers.Keys.ToList(); }
        }

        /// <summary>
        /// Returns the existing entry without raising an event. A new entry starts with empty
        /// points and status Nonexistent.
        /// </summary>
        public Receiver GetOrAddReceiver(string identifier)
        {
            Receiver receiver;
            lock (m_receivers)
            {
                if (m_receivers.TryGetValue(identifier, out receiver))
                {
                    return receiver;
                }
                receiver = new Receiver();
                m_receivers[identifier] = receiver;
            }
            // Raised after the lock is released, so handlers do not run while holding it.
            ReceiversChanged?.Invoke(this, EventArgs.Empty);
            return receiver;
        }

        /// <summary>
        /// Replaces the whole set with the file's receivers. A missing version attribute makes the
        /// Value access throw before anything is cleared.
        /// </summary>
        public void Read(string fileName)
        {
            XElement root = XDocument.Load(fileName).Element("TransometerData");
            if (int.Parse(root.Attribute("version").Value) != Version) { return; }
            lock (m_receivers)
            {
                m_receivers.Clear();
                foreach (var node in root.Elements("Receiver"))
                {
                    // calDate is optional and is parsed with the invariant culture, then converted
                    // to UTC; the four numeric attributes are required.
                    var receiver = new Receiver
                    {
                        CalDate = node.Attribute("calDate") != null ? DateTime.Parse(node.Attribute("calDate").Value, CultureInfo.InvariantCulture).ToUniversalTime() : (DateTime?)null,
                        TxCalTemperature = float.Parse(node.Attribute("txTemperature").Value, CultureInfo.InvariantCulture),
                        RxCalTemperature = float.Parse(node.Attribute("rxTemperature").Value, CultureInfo.InvariantCulture),
                        Drift_ms_min = double.Parse(node.Attribute("drift_ms_min").Value, CultureInfo.InvariantCulture),
                        IFFilterOffset_kHz = float.Parse(node.Attribute("ifFilterOffset_kHz").Value, CultureInfo.InvariantCulture),
                    };
                    var points = new SortedList<double, double>();
                    foreach (var point in node.Elements("Point"))
                    {
                        // A repeated freq_kHz overwrites the earlier point, so the last value in
                        // the file wins.
                        points[double.Parse(point.Attribute("freq_kHz").Value, CultureInfo.InvariantCulture)] =
                            double.Parse(point.Attribute("value").Value, CultureInfo.InvariantCulture);
                    }
                    receiver.Points = points;
                    // Sets Status from the loaded data, which can raise StatusChanged during the
                    // load.
                    receiver.Validate();
                    // A repeated id replaces the earlier receiver.
                    m_receivers[node.Attribute("id").Value] = receiver;
                }
            }
            ReceiversChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Write(string fileName)
        {
            // Creates the target directory if needed; GetFullPath makes a bare file name resolve
            // to the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            XDocument doc;
            lock (m_receivers)
            {
                // The document is built under the lock and saved after it is released. A receiver
                // without a date gets no calDate attribute, because XElement skips null content.
                doc = new XDocument(new XElement("TransometerData",
                    new XAttribute("version", Version),
                    from r in m_receivers
                    select new XElement("Receiver",
                        new XAttribute("id", r.Key),
                        r.Value.CalDate.HasValue ? new XAttribute("calDate", r.Value.CalDate.Value.ToString("u", CultureInfo.InvariantCulture)) : null,
                        new XAttribute("txTemperature", r.Value.TxCalTemperature.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("rxTemperature", r.Value.RxCalTemperature.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("drift_ms_min", r.Value.Drift_ms_min.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("ifFilterOffset_kHz", r.Value.IFFilterOffset_kHz.ToString(CultureInfo.InvariantCulture)),
                        from p in r.Value.Points
                        select new XElement("Point",
                            new XAttribute("freq_kHz", p.Key.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("value", p.Value.ToString(CultureInfo.InvariantCulture))))));
            }
            doc.Save(fileName);
        }

        /// <summary>
        /// Calibration of the path to one receiving analyser.
        /// </summary>
        public class Receiver
        {
            /// <summary>
            /// Starts as Nonexistent and changes only through Validate.
            /// </summary>
            private CalStatus m_status = CalStatus.Nonexistent;

            public event EventHandler<ChangeEventArgs<CalStatus>> StatusChanged;

            /// <summary>
            /// Normalisation (dB) by frequency (kHz), subtracted from calibrated readings.
            /// </summary>
            public SortedList<double, double> Points { get; set; } = new SortedList<double, double>();
            public DateTime? CalDate { get; set; }
            public float TxCalTemperature { get; set; }
            public float RxCalTemperature { get; set; }
            public double Drift_ms_min { get; set; }
            public float IFFilterOffset_kHz { get; set; }

            /// <summary>
            /// Valid needs at least one point and a calibration date; drift, offset and
            /// temperatures are not checked.
            /// </summary>
            public bool IsValid => Points.Count > 0 && CalDate.HasValue;

            public CalStatus Status
            {
                get => m_status;
                private set
                {
                    // Assigning the current status again raises no event.
                    if (value == m_status) { return; }
                    var old = m_status;
                    m_status = value;
                    StatusChanged?.Invoke(this, new ChangeEventArgs<CalStatus>(old, value));
                }
            }

            /// <summary>
            /// Valid with points and a date, else Nonexistent.
            /// </summary>
            public void Validate()
            {
                // Loading or editing Points or CalDate does not update Status by itself; Validate
                // has to be called afterwards.
                Status = IsValid ? CalStatus.Valid : CalStatus.Nonexistent;
            }

            /// <summary>
            /// Normalisation at a frequency, interpolated between the stored points.
            /// </summary>
            public double GetPoint(double freq_kHz)
            {
                // The stored frequencies serve as x and the dB values as y for
                // ComplexMath.Interpolate.
                return ComplexMath.Interpolate(freq_kHz, Points.Keys, Points.Values);
            }
        }
    }
}
