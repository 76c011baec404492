/*
 * Holds the results a measurement mode produces and the way updates to them are folded together.
 * MeasurementData gathers, per integer key, metadata and four kinds of point segments; per
 * product, a peak and a lead point; and three single points. Update merges a newer MeasurementData
 * into an existing one: a delta flagged Reset first clears the segments and single points before
 * the merge. The copy constructor builds a snapshot that gets new metadata and segment objects but
 * shares the MeasurementPoint instances. MeasurementMetadata describes one keyed series, and
 * MeasurementPoint is an X/Y pair with optional per-transmitter data that JSON output leaves out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM
{
    public class MeasurementData
    {
        /// <summary>
        /// Update only ever sets this to true, when a reset delta arrives. It never sets it back to
        /// false.
        /// </summary>
        public bool Reset
        {
            get;
            set;
        }

        /// <summary>
        /// Overwritten by every Update with the incoming value, whether or not that update is a
        /// reset, so the most recent delta decides it.
        /// </summary>
        public bool Finished
        {
            get;
            set;
        }

        /// <summary>
        /// Update never merges this. It is replaced as a whole, by reference, only when an incoming
        /// delta is flagged Reset.
        /// </summary>
        public Dictionary<int, MeasurementMetadata> Metadata
        {
            get;
            set;
        }

        public Dictionary<int, Segment<MeasurementPoint>> Points
        {
            get;
            set;
        }

        public Dictionary<int, Segment<MeasurementPoint>> PeakPoints
        {
            get;
            set;
        }

        public Dictionary<int, Segment<MeasurementPoint>> EnhancedPoints
        {
            get;
            set;
        }

        public Dictionary<int, Segment<MeasurementPoint>> PronyPoints
        {
            get;
            set;
        }

        /// <summary>
        /// Update replaces this only when the incoming value is non-null, so a delta cannot clear
        /// it. Only a reset sets it back to null.
        /// </summary>
        public MeasurementPoint PeakRL
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by product. Update overwrites entries per key; a reset drops the products that its
        /// metadata no longer holds, and keeps the others.
        /// </summary>
        public Dictionary<Product, MeasurementPoint> Peak
        {
            get;
            set;
        }

        public Dictionary<Product, MeasurementPoint> Lead
        {
            get;
            set;
        }

        public MeasurementPoint SpectrumPeak
        {
            get;
            set;
        }

        public MeasurementPoint SpectrumLead
        {
            get;
            set;
        }

        /// <summary>
        /// All dictionaries start empty, the single points start null and Finished starts false.
        /// Passing true marks the data as a fresh start.
        /// </summary>
        public MeasurementData(bool reset)
        {
            this.Reset = reset;
            this.Metadata = new Dictionary<int, MeasurementMetadata>();
            this.Points = new Dictionary<int, Segment<MeasurementPoint>>();
            this.PeakPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            this.EnhancedPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            this.PronyPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            this.Peak = new Dictionary<Product, MeasurementPoint>();
            this.Lead = new Dictionary<Product, MeasurementPoint>();
        }

        /// <summary>
        /// Metadata entries and segments are rebuilt as new objects. Peak, Lead and the single
        /// points are assigned by reference, so the snapshot and the source share those mutable
        /// MeasurementPoint instances.
        /// </summary>
        public MeasurementData(MeasurementData m)
            : this(m.Reset)
        {
            this.Finished = m.Finished;
            foreach (KeyValuePair<int, MeasurementMetadata> pair in m.Metadata)
            {
                this.Metadata.Add(pair.Key, new MeasurementMetadata(pair.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.Points)
            {
                this.Points.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
            }
            foreach (KeyValuePair<Product, MeasurementPoint> pair in m.Peak)
            {
                this.Peak.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<Product, MeasurementPoint> pair in m.Lead)
            {
                this.Lead.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.PeakPoints)
            {
                this.PeakPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.EnhancedPoints)
            {
                this.EnhancedPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.PronyPoints)
            {
                this.PronyPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
            }
            this.PeakRL = m.PeakRL;
            this.SpectrumLead = m.SpectrumLead;
            this.SpectrumPeak = m.SpectrumPeak;
        }

        /// <summary>
        /// Treats m as a delta. On reset it clears first and then merges. Segments with a key
        /// already present are merged through Segment.Update, and new keys are added as copies.
        /// Per-product points are overwritten key by key, and single points are taken only when
        /// non-null.
        /// </summary>
        public void Update(MeasurementData m)
        {
            if (m.Reset)
            {
                this.Reset = true;
                // Assigned by reference, not copied, so this object and m share the same metadata
                // dictionary from here on.
                this.Metadata = m.Metadata;
                this.Points.Clear();
                this.PeakPoints.Clear();
                this.EnhancedPoints.Clear();
                this.PronyPoints.Clear();
                // A reset that keeps the metadata (Reset outside Evaluation use) carries no peaks,
                // and the modes read Peak[product] afterwards, so only stale products go.
                var products = new HashSet<Product>(m.Metadata.Values.Select(md => md.Product));
                // ToList snapshots the keys first, because removing from a dictionary while
                // enumerating its Keys throws. For example, with Peak holding A and B and new
                // metadata naming B and C, only A is removed. B stays until a delta overwrites it,
                // and C appears only if m.Peak carries it.
                foreach (Product product in this.Peak.Keys.Where(p => !products.Contains(p)).ToList())
                    this.Peak.Remove(product);
                foreach (Product product in this.Lead.Keys.Where(p => !products.Contains(p)).ToList())
                    this.Lead.Remove(product);
                this.PeakRL = null;
                this.SpectrumPeak = null;
                this.SpectrumLead = null;
            }

            // Set outside the reset branch, so a non-reset delta can also change it, including
            // back to false.
            this.Finished = m.Finished;
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.Points)
            {
                Segment<MeasurementPoint> score;
                // An existing segment is merged in place. A missing key gets a copy, so later
                // changes to m's segment do not reach this one.
                if (this.Points.TryGetValue(pair.Key, out score))
                {
                    score.Update(pair.Value);
                }
                else
                {
                    this.Points.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
                }
            }
            // Products that m does not mention keep their previous point. Only keys present in m
            // are replaced.
            foreach (KeyValuePair<Product, MeasurementPoint> pair in m.Peak)
            {
                this.Peak[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<Product, MeasurementPoint> pair in m.Lead)
            {
                this.Lead[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.PeakPoints)
            {
                Segment<MeasurementPoint> score;
                if (PeakPoints.TryGetValue(pair.Key, out score))
                {
                    score.Update(pair.Value);
                }
                else
                {
                    PeakPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
                }
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.EnhancedPoints)
            {
                Segment<MeasurementPoint> score;
                if (EnhancedPoints.TryGetValue(pair.Key, out score))
                {
                    score.Update(pair.Value);
                }
                else
                {
                    EnhancedPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
                }
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> pair in m.PronyPoints)
            {
                Segment<MeasurementPoint> score;
                if (PronyPoints.TryGetValue(pair.Key, out score))
                {
                    score.Update(pair.Value);
                }
                else
                {
                    PronyPoints.Add(pair.Key, new Segment<MeasurementPoint>(pair.Value));
                }
            }
            // A null value here means "no new value", not "clear". Clearing happens only in the
            // reset branch above.
            if (m.PeakRL != null)
            {
                this.PeakRL = m.PeakRL;
            }
            if (m.SpectrumLead != null)
            {
                this.SpectrumLead = m.SpectrumLead;
            }
            if (m.SpectrumPeak != null)
            {
                this.SpectrumPeak = m.SpectrumPeak;
            }
        }
    }

    /// <summary>
    /// Carries one delta from a mode to listeners, together with the mode ID, the sweep number and
    /// any exception raised while measuring.
    /// </summary>
    class MeasurementEventArgs : EventArgs
    {
        public MeasurementEventArgs(ModeID modeID, MeasurementData data, int sweepNumber, Exception exception)
        {
            this.ModeID = modeID;
            this.Data = data;
            this.SweepNumber = sweepNumber;
            this.Exception = exception;
        }

        public ModeID ModeID
        {
            get;
            private set;
        }

        public MeasurementData Data
        {
            get;
            private set;
        }

        public int SweepNumber
        {
            get;
            private set;
        }

        public Exception Exception
        {
            get;
            private set;
        }
    }

    public class MeasurementMetadata
    {
        /// <summary>
        /// The transmitter sweep ID and step are optional and stay null when not given.
        /// </summary>
        public MeasurementMetadata(MeasurementType type, Product product, int pointCount, bool enhanced, Range xRange, TransmitterID? txSweepID = null, double? txStep_kHz = null)
        {
            this.Type = type;
            this.Product = product;
            this.PointCount = pointCount;
            this.Enhanced = enhanced;
            this.XRange = xRange;
            this.TxSweepID = txSweepID;
            this.TxStep_kHz = txStep_kHz;
        }

        public MeasurementMetadata(MeasurementMetadata m)
            : this(m.Type, m.Product, m.PointCount, m.Enhanced, m.XRange, m.TxSweepID, m.TxStep_kHz)
        {
        }

        public MeasurementType Type
        {
            get;
            set;
        }

        public Product Product
        {
            get;
            set;
        }

        public int PointCount
        {
            get;
            set;
        }

        public bool Enhanced
        {
            get;
            set;
        }

        public Range XRange
        {
            get;
            set;
        }

        /// <summary>
        /// Sweep times have varied between TX 1 and TX 2 over time, so the ID is serialized this time.
        /// </summary>
        public TransmitterID? TxSweepID
        {
            get;
            set;
        }

        /// <summary>
        /// Newtonsoft.Json skips this property, so after a serialize/deserialize round trip it is
        /// null, unlike TxSweepID.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double? TxStep_kHz
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Mutable point class. Because copies of MeasurementData share these instances, changing X or
    /// Y affects every holder.
    /// </summary>
    public class MeasurementPoint
    {
        public MeasurementPoint(double x, double y, Dictionary<TransmitterID, TxData> tx = null)
        {
            X = x;
            Y = y;
            Tx = tx;
        }

        public double X
        {
            get;
            set;
        }

        public double Y
        {
            get;
            set;
        }

        /// <summary>
        /// Left out of JSON output, so only X and Y are serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<TransmitterID, TxData> Tx
        {
            get;
            set;
        }

        /// <summary>
        /// string.Format without a format provider uses the current culture, so for example X = 1.5
        /// may show as "1,5" on some systems.
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0}, {1})", X, Y);
        }

        /// <summary>
        /// Per-transmitter state captured at a point: on/off, frequency, power and temperature.
        /// </summary>
        public class TxData
        {
            public TxData(bool on, double frequency_kHz, double power_dBm, double temperature_degC)
            {
                On = on;
                Frequency_kHz = frequency_kHz;
                Power_dBm = power_dBm;
                Temperature_degC = temperature_degC;
            }

            public bool On
            {
                get;
                set;
            }

            public double Frequency_kHz
            {
                get;
                set;
            }

            public double Power_dBm
            {
                get;
                set;
            }

            public double Temperature_degC
            {
                get;
                set;
            }
        }
    }
}
