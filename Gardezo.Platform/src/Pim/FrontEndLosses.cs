/*
 * Holds front-end path losses in dB as frequency-to-loss tables: one PathData per transmitter and
 * one for the receive path, each split into named bands. A loss lookup on a path picks a band
 * whose frequency span covers the frequency and interpolates linearly between that band's
 * neighbouring points. Frequencies outside every band give 0 dB.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform.Pim
{
    public class FrontEndLosses
    {
        public Dictionary<TransmitterID, PathData> Tx
        {
            get;
            private set;
        }
        public PathData Rx
        {
            get;
            set;
        }
        public FrontEndLosses()
        {
            Tx = new Dictionary<TransmitterID, PathData>();
            // Every defined TransmitterID gets an empty path up front, so indexing Tx with any
            // such id works without a prior add.
            foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
            {
                Tx[txID] = new PathData();
            }
            Rx = new PathData();
        }

        public class PathData
        {
            public Dictionary<string, BandData> Bands
            {
                get;
                private set;
            }
            public PathData()
            {
                Bands = new Dictionary<string, BandData>();
            }

            public double GetLoss_dB(double freq_kHz)
            {
                BandData band = null;
                // Bands are scanned in dictionary order, and the first whose first-to-last
                // frequency span contains freq_kHz wins, so with overlapping bands the result
                // depends on that order; empty bands are skipped.
                foreach (BandData b in Bands.Values)
                {
                    if (b.Count > 0 && b.Frequencies_kHz[0] <= freq_kHz && freq_kHz <= b.Frequencies_kHz[b.Count - 1])
                    {
                        band = b;
                        break;
                    }
                }
                if (band != null)
                {
                    return band.GetLoss_dB(freq_kHz);
                }
                // No covering band means no loss, reported as 0 dB.
                return 0;
            }
        }

        public class BandData : IEnumerable<KeyValuePair<double, double>>
        {
            /// <summary>
            /// Keyed by frequency in kHz, so points stay in ascending frequency order with one loss
            /// per frequency; Frequencies_kHz and Losses_dB are live read-only views of its keys
            /// and values.
            /// </summary>
            private SortedList<double, double> m_points;

            public BandData()
            {
                m_points = new SortedList<double, double>();
            }

            public int Count
            {
                get
                {
                    return m_points.Count;
                }
            }
            public IList<double> Frequencies_kHz
            {
                get
                {
                    return m_points.Keys;
                }
            }
            public IList<double> Losses_dB
            {
                get
                {
                    return m_points.Values;
                }
            }

            /// <summary>
            /// Interpolates linearly between the nearest points, and below the first or above the
            /// last point it extrapolates along the end segment. Example: points 1000→1.0 and
            /// 2000→3.0 give 2.0 dB at 1500 and 0.0 dB at 500. PathData calls this only for
            /// frequencies inside the band, so extrapolation happens only on direct calls.
            /// </summary>
            public double GetLoss_dB(double freq_kHz)
            {
                if (Count == 0)
                {
                    return 0;
                }
                else if (Count == 1)
                {
                    return Losses_dB[0];
                }

                int below, above;
                if (freq_kHz <= Frequencies_kHz[0])
                {
                    below = 0;
                    above = 1;
                }
                else if (freq_kHz >= Frequencies_kHz[Count - 1])
                {
                    below = Count - 2;
                    above = Count - 1;
                }
                else
                {
                    // Finds the first point above freq_kHz; the edge checks above guarantee one
                    // exists, so i ends between 1 and Count − 1.
                    int i = 1;
                    for (; i < Count; i++)
                    {
                        if (Frequencies_kHz[i] > freq_kHz)
                        {
                            break;
                        }
                    }
                    below = i - 1;
                    above = i;
                }

                double span = Frequencies_kHz[above] - Frequencies_kHz[below];
                if (span == 0)
                {
                    return Losses_dB[above];
                }

                double loss_dB0 = Losses_dB[below];
                double loss_dB1 = Losses_dB[above];

                return loss_dB0 + (loss_dB1 - loss_dB0) / span * (freq_kHz - Frequencies_kHz[below]);
            }

            public void SetLoss(double freq_kHz, double loss_dB)
            {
                // Indexer assignment replaces the loss at an existing frequency instead of adding
                // a duplicate.
                m_points[freq_kHz] = loss_dB;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public IEnumerator<KeyValuePair<double, double>> GetEnumerator()
            {
                return m_points.GetEnumerator();
            }
        }
    }
}
