/*
 * Accumulates one measurement's results. Each int key holds segments of points in several series
 * (plain, peak, enhanced, Prony and RTF sweep), alongside per-product Peak and Lead points and the
 * single PeakRL, SpectrumPeak and SpectrumLead points. A caller keeps one instance and feeds it
 * partial updates through Update. Update merges them in or, when the update carries Reset, first
 * drops the previous measurement's points. The copy constructor gives a snapshot whose
 * dictionaries and segment lists are new, while the point objects inside them are shared with the
 * source.
 */
using System.Collections.Generic;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon
{
    public class MeasurementData
    {
        /// <summary>
        /// Starts with empty dictionaries in every series, null single points and Finished false.
        /// </summary>
        public MeasurementData(bool reset)
        {
            Reset = reset;
            Metadata = new Dictionary<int, MeasurementMetadata>();
            Points = new Dictionary<int, Segment<MeasurementPoint>>();
            PeakPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            EnhancedPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            PronyPoints = new Dictionary<int, Segment<MeasurementPoint>>();
            RtfSweepPoints = new Dictionary<int, Segment<RtfSweepPoint>>();
            Peak = new Dictionary<Product, MeasurementPoint>();
            Lead = new Dictionary<Product, MeasurementPoint>();
        }

        /// <summary>
        /// Copies Reset and Finished and gives each metadata entry and each segment its own copy,
        /// so a later Segment.Update on this instance leaves m's lists alone. Peak, Lead and the
        /// single points keep the same MeasurementPoint objects as m.
        /// </summary>
        public MeasurementData(MeasurementData m) : this(m.Reset)
        {
            Finished = m.Finished;
            foreach (KeyValuePair<int, MeasurementMetadata> kv in m.Metadata)
            {
                Metadata.Add(kv.Key, new MeasurementMetadata(kv.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.Points)
            {
                Points.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
            }
            foreach (KeyValuePair<Product, MeasurementPoint> kv in m.Peak)
            {
                Peak.Add(kv.Key, kv.Value);
            }
            foreach (KeyValuePair<Product, MeasurementPoint> kv in m.Lead)
            {
                Lead.Add(kv.Key, kv.Value);
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.PeakPoints)
            {
                PeakPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.EnhancedPoints)
            {
                EnhancedPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.PronyPoints)
            {
                PronyPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
            }
            foreach (KeyValuePair<int, Segment<RtfSweepPoint>> kv in m.RtfSweepPoints)
            {
                // new(kv.Value) is the Segment<RtfSweepPoint> copy constructor, target-typed from
                // the dictionary's value type.
                RtfSweepPoints.Add(kv.Key, new(kv.Value));
            }
            PeakRL = m.PeakRL;
            SpectrumLead = m.SpectrumLead;
            SpectrumPeak = m.SpectrumPeak;
        }

        /// <summary>
        /// Merges a partial update m into this instance. In each series, a key already present has
        /// its segment patched in place by Segment.Update, and a new key gets a copy of m's
        /// segment. Example: with Points key 0 holding indices 0..9, an update for key 0 covering
        /// indices 10..14 appends five points and leaves 0..9 unchanged.
        /// </summary>
        public void Update(MeasurementData m)
        {
            // A reset update starts a new measurement. The stored metadata becomes m's dictionary
            // itself, not a copy, and the point segments and single points are cleared before m's
            // data is merged below. Reset is only raised here and never cleared, so once true it
            // stays true across later updates.
            if (m.Reset)
            {
                Reset = true;
                Metadata = m.Metadata;
                Points.Clear();
                PeakPoints.Clear();
                EnhancedPoints.Clear();
                PronyPoints.Clear();
                RtfSweepPoints.Clear();
                // Products that the new metadata no longer holds belong to the previous
                // measurement; a reset that keeps the metadata keeps their peaks, which the modes
                // read afterwards.
                var products = new HashSet<Product>(m.Metadata.Values.Select(md => md.Product));
                // ToList snapshots the keys to remove before any removal, so the loop does not
                // iterate the dictionary it is changing.
                foreach (Product product in Peak.Keys.Where(p => !products.Contains(p)).ToList())
                    Peak.Remove(product);
                foreach (Product product in Lead.Keys.Where(p => !products.Contains(p)).ToList())
                    Lead.Remove(product);
                PeakRL = null;
                SpectrumPeak = null;
                SpectrumLead = null;
            }
            // Finished always follows the latest update, whether true or false.
            Finished = m.Finished;
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.Points)
            {
                if (Points.TryGetValue(kv.Key, out Segment<MeasurementPoint> mine))
                {
                    mine.Update(kv.Value);
                }
                else
                {
                    Points.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
                }
            }
            // Peak and Lead values are stored by reference and replace any earlier point for that
            // product; products absent from m keep their old point.
            foreach (KeyValuePair<Product, MeasurementPoint> kv in m.Peak)
            {
                Peak[kv.Key] = kv.Value;
            }
            foreach (KeyValuePair<Product, MeasurementPoint> kv in m.Lead)
            {
                Lead[kv.Key] = kv.Value;
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.PeakPoints)
            {
                if (PeakPoints.TryGetValue(kv.Key, out Segment<MeasurementPoint> mine))
                {
                    mine.Update(kv.Value);
                }
                else
                {
                    PeakPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
                }
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.EnhancedPoints)
            {
                if (EnhancedPoints.TryGetValue(kv.Key, out Segment<MeasurementPoint> mine))
                {
                    mine.Update(kv.Value);
                }
                else
                {
                    EnhancedPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
                }
            }
            foreach (KeyValuePair<int, Segment<MeasurementPoint>> kv in m.PronyPoints)
            {
                if (PronyPoints.TryGetValue(kv.Key, out Segment<MeasurementPoint> mine))
                {
                    mine.Update(kv.Value);
                }
                else
                {
                    PronyPoints.Add(kv.Key, new Segment<MeasurementPoint>(kv.Value));
                }
            }
            foreach (KeyValuePair<int, Segment<RtfSweepPoint>> kv in m.RtfSweepPoints)
            {
                if (RtfSweepPoints.TryGetValue(kv.Key, out var mine))
                {
                    mine.Update(kv.Value);
                }
                else
                {
                    RtfSweepPoints.Add(kv.Key, new(kv.Value));
                }
            }
            // A null single point in m means no new value, so the previous one is kept; only a
            // reset clears these.
            if (m.PeakRL != null)
            {
                PeakRL = m.PeakRL;
            }
            if (m.SpectrumLead != null)
            {
                SpectrumLead = m.SpectrumLead;
            }
            if (m.SpectrumPeak != null)
            {
                SpectrumPeak = m.SpectrumPeak;
            }
        }

        public bool Reset { get; set; }
        public bool Finished { get; set; }
        public Dictionary<int, MeasurementMetadata> Metadata { get; set; }
        public Dictionary<int, Segment<MeasurementPoint>> Points { get; set; }
        public Dictionary<int, Segment<MeasurementPoint>> PeakPoints { get; set; }
        public Dictionary<int, Segment<MeasurementPoint>> EnhancedPoints { get; set; }
        public Dictionary<int, Segment<MeasurementPoint>> PronyPoints { get; set; }
        public Dictionary<int, Segment<RtfSweepPoint>> RtfSweepPoints { get; set; }
        public MeasurementPoint PeakRL { get; set; }
        public Dictionary<Product, MeasurementPoint> Peak { get; set; }
        public Dictionary<Product, MeasurementPoint> Lead { get; set; }
        public MeasurementPoint SpectrumPeak { get; set; }
        public MeasurementPoint SpectrumLead { get; set; }
    }
}
