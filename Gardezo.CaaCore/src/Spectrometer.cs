using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore
{
    public class Spectrometer
    {
        private Caa m_caa;
        private Range m_currentSweepRange_kHz;
        private double m_decimatedFreq;
        private double m_decimatedStepSize;
        private double m_aggregatePower;

        private double m_ifBandwidth_kHz;
        private double m_halfPowerBandwidth_kHz;

        public Spectrometer(Caa caa)
        {
            m_caa = caa;
        }

        /// <summary>
        /// Configure a Spectrometer sweep
        /// </summary>
        /// <param name="continuous">True to sweep continuously, false to sweep once</param>
        /// <param name="range_kHz">The interval range to be covered by this sweep in kHz</param>
        /// <param name="numPoints">The number of frequency iterations (or points) within the sweep range</param>
        /// <param name="preampMode">The mode that controls how the preamp is used during the sweep</param>
        /// <param name="powerMeasurements">PowerMeasurement x frequency pairs that control how much time is spent measuring each CW frequency.
        /// Providing a null object or an empty collection where no PowerMeasurement frequency lands within the specified sweep range
        /// will be interpreted as spending an equal amount of time measuring each CW frequency and PowerMeasurements for
        /// ModulatedCarrierPower will be ignored.</param>
        /// <param name="injectionSide">The injection side used when conducting this sweep</param>
        /// <param name="simpleData">Use this to simplify the data arrays being generated for each sweep data</param>
        /// <returns></returns>
        public Task SetupMeasurementSweepAsync(bool continuous, Range range_kHz, int numPoints, bool preampMode, List<PowerMeasurement> powerMeasurements, LoInjectionSide? injectionSide = null, bool simpleData = false, bool pimFinder = false)
        {
            return SetupMeasurementSweepAsync(continuous, range_kHz, numPoints, -1, preampMode, powerMeasurements, injectionSide, simpleData, pimFinder);
        }

        public Task SetupMeasurementSweepAsync(bool continuous, Range range_kHz, int numPoints, int decimatedPoints, bool preampMode, List<PowerMeasurement> powerMeasurements, LoInjectionSide? injectionSide = null, bool simpleData = false, bool pimFinder = false)
        {
            return SetupMeasurementSweepAsync(continuous, range_kHz, numPoints, decimatedPoints, preampMode == true ? PreampMode.On : PreampMode.Off, powerMeasurements, injectionSide, simpleData, pimFinder);
        }

        /// <summary>
        /// numPoints below 1 is raised to 1; one point sweeps only the midpoint of range_kHz, with
        /// step 0.
        /// </summary>
        public async Task SetupMeasurementSweepAsync(bool continuous, Range range_kHz, int numPoints, int decimatedPoints, PreampMode preampMode, List<PowerMeasurement> powerMeasurements, LoInjectionSide? injectionSide = null, bool simpleData = false, bool pimFinder = false)
        {
            if (numPoints < 1)
            {
                numPoints = 1;
            }

            Range sweepRange_kHz = numPoints == 1 ? new Range((range_kHz.Start + range_kHz.End) / 2, (range_kHz.Start + range_kHz.End) / 2) :  new Range(range_kHz);
            // For example 0 to 100 kHz with 5 points gives a step of 25 kHz.
            sweepRange_kHz.Step = numPoints == 1 ? 0 : sweepRange_kHz.Span / (numPoints - 1);

            m_halfPowerBandwidth_kHz = await m_caa.Receiver.GetHalfPowerBandwidthAsync_kHz();
            m_ifBandwidth_kHz = await m_caa.Receiver.GetIFBandwidthAsync_kHz();


            List<Range> ranges_kHz;
            // Dwell ranges are only split out when every measurement is CW and there is more than
            // one point; mixing CW with modulated measurements throws below.
            if (powerMeasurements != null && powerMeasurements.Count > 0 && powerMeasurements.All(p => p.Type == PowerMeasurementType.CW) && numPoints > 1)
            {
                // CW Power Measurements require the spectrometer to launch a separate CW tone for each frequency present in the user
                // specified power measurement. We break up this request into a series of admissible frequency ranges, where each range
                // represents either an App driven freq iteration (of user specified size) or a power measurement admission that
                // spans a family of frequencies

                ranges_kHz = new List<Range>();
                // Overlapping measurement ranges are merged and sorted, so the loop can walk them
                // in order with pmr.
                var mergedPowerMeasurementRanges_kHz = MergeRanges(powerMeasurements.Select(pm => pm.Range_kHz).ToList()).Where(m => m.End >= sweepRange_kHz.Start && m.Start <= sweepRange_kHz.End).ToList();
                if (mergedPowerMeasurementRanges_kHz.Count == 0)
                {
                    ranges_kHz.Add(sweepRange_kHz);
                }

                var freq = sweepRange_kHz.Start;
                int pmr = 0;
                var rangeStart = sweepRange_kHz.Start;

                while (mergedPowerMeasurementRanges_kHz.Count > 0)
                {
                    var nextFreq = freq + sweepRange_kHz.Step;
                    // The plain step range stops at the last point before a measurement range; the
                    // measurement range is then swept at the half-power bandwidth step, and plain
                    // stepping resumes at the first point past its end.
                    if (nextFreq >= mergedPowerMeasurementRanges_kHz[pmr].Start) // we need to carve out an entry for the upcoming freq range overlapping a pwr measurement
                    {
                        // if we have time that does not match a power measurement, add it to the sweep ranges
                        if (rangeStart < mergedPowerMeasurementRanges_kHz[pmr].Start)
                        {
                            ranges_kHz.Add(new Range(rangeStart, freq, rangeStart == freq ? 0 : sweepRange_kHz.Step));
                            rangeStart = 0;
                        }

                        var pmRange_kHz = new Range(mergedPowerMeasurementRanges_kHz[pmr].Start, mergedPowerMeasurementRanges_kHz[pmr].End, Math.Round(m_halfPowerBandwidth_kHz));
                        ranges_kHz.Add(pmRange_kHz);

                        // Advances freq to the first plain grid point beyond the measurement range
                        // so the points it covers are not swept twice.
                        while (freq <= mergedPowerMeasurementRanges_kHz[pmr].End)
                        {
                            freq += sweepRange_kHz.Step;
                        }

                        if (freq > sweepRange_kHz.End)
                        {
                            break;
                        }

                        if (++pmr >= mergedPowerMeasurementRanges_kHz.Count)
                        {
                            // no more power measurements to deal with, add the last range segment that happens after the last power
                            // measurement to the sweep
                            ranges_kHz.Add(new Range(freq, sweepRange_kHz.End, freq == sweepRange_kHz.End ? 0 : sweepRange_kHz.Step));
                            break;
                        }
                        rangeStart = freq;
                    }
                    else
                    {
                        freq += sweepRange_kHz.Step;
                    }
                }
            }
            else if (powerMeasurements != null && powerMeasurements.Count > 0 && powerMeasurements.Any(p => p.Type == PowerMeasurementType.CW) && numPoints > 1)
            {
                throw new Exception("Currently not supporting both CW and Modulated power measurements in the same sweep");
            }
            else
            {
                ranges_kHz = new List<Range>() { sweepRange_kHz };
            }

            // -1 turns decimation off; otherwise points are grouped into bins of span /
            // (decimatedPoints - 1), and each bin's midpoint boundary starts half a step in.
            if(decimatedPoints != -1)
            {
                m_decimatedStepSize = range_kHz.Span / Math.Max(1, decimatedPoints - 1);
                m_decimatedFreq = range_kHz.Start + m_decimatedStepSize / 2;
                m_aggregatePower = 0;
            } else
            {
                m_decimatedStepSize = -1;
            }

            // Decimation uses the first range's start to detect the beginning of each new sweep.
            m_currentSweepRange_kHz = new Range(ranges_kHz.First());
            await m_caa.SetAdcParamsAsync(pimFinder ? m_caa.Configuration.PimFinder.ADC : m_caa.Configuration.Spectrometer.ADC);
            await m_caa.Sweeper.SetupSweepAsync((preampMode == PreampMode.Off ? InstrumentState.SourceAndReceiver : InstrumentState.SourceAndReceiverPreamp),
                                                   new Dictionary<SynthType, SynthOperation>() { { SynthType.Stimulus, SynthOperation.Source }, { SynthType.LocalOsc, SynthOperation.Receive } },
                                                   ranges_kHz,
                                                   (uint)(continuous ? 0 : 1),
                                                   injectionSide ?? (pimFinder ? m_caa.Configuration.PimFinder.LoInjectionSide : m_caa.Configuration.Spectrometer.LoInjectionSide),
                                                   preampMode == PreampMode.Auto,
                                                   pimFinder ? m_caa.Configuration.PimFinder.RxHighThreshold_dBm : m_caa.Configuration.Spectrometer.RxHighThreshold_dBm, 
                                                   pimFinder ? m_caa.Configuration.PimFinder.RxLowThreshold_dBm : m_caa.Configuration.Spectrometer.RxLowThreshold_dBm, 
                                                   0, simpleData);
        }

        /// <summary>
        /// Sorts by start and joins ranges that overlap or touch; inc skips the ranges already
        /// absorbed into the current one.
        /// </summary>
        private List<Range> MergeRanges(List<Range> ranges)
        {
            List<Range> merged = new List<Range>();

            var rngs = ranges.OrderBy((r) => r.Start);
            for (var i = 0; i < rngs.Count(); ++i)
            {
                var start = rngs.ElementAt(i).Start;
                var end = rngs.ElementAt(i).End;

                var inc = 0;
                for (var j = i + 1; j < rngs.Count(); ++j)
                {
                    if (rngs.ElementAt(j).Start <= end)
                    {
                        end = Math.Max(end, rngs.ElementAt(j).End);
                        inc++;
                        continue;
                    }
                    break;
                }
                merged.Add(new Range(start, end));
                i += inc;
            }

            return merged;
        }

        public IObservable<SpectrometerResult> Sweep(CancellationToken cancellationToken)
        {
            return m_caa.Sweeper.Sweep(MeasurementMode.FrequencySweep, cancellationToken).ObserveOn(Scheduler.Default).Select(data => Process(data));
        }

        /// <summary>
        /// Without decimation each point maps one-to-one; keys in SortedList must be unique, so a
        /// repeated frequency or time throws.
        /// </summary>
        SpectrometerResult Process(SweepData data)
        {
            SortedList<double, double> results = new SortedList<double, double>();
            if (m_decimatedStepSize == -1)
            {
                if (data.TimeMode)
                {
                    for (var i = 0; i < data.CalibratedValues.Count; ++i)
                    {
                        results.Add(data.Times_ms[i], data.CalibratedValues[i][0]);
                    }
                }
                else
                {
                    for (var i = 0; i < data.CalibratedValues.Count; ++i)
                    {
                        results.Add(data.Frequencies_kHz[i], data.CalibratedValues[i][0]);
                    }
                }
            }
            else
            {
                // A block starting at the range start is a new sweep, so the bin boundary is
                // reset; power gathered so far still carries into the first bin.
                if (data.Frequencies_kHz[0] == m_currentSweepRange_kHz.Start)
                {
                    m_decimatedFreq = m_currentSweepRange_kHz.Start + m_decimatedStepSize / 2;
                }

                for (var i = 0; i < data.CalibratedValues.Count; ++i)
                {
                    if (data.Frequencies_kHz[i] > m_decimatedFreq)
                    {
                        // Powers are summed in linear units and converted back to dB per bin; for
                        // example two points at -10 dBm each sum to 0.2 mW, about -7 dBm.
                        m_aggregatePower = 10 * Math.Log10(m_aggregatePower);
                        // The key is the bin's centre, half a step below the boundary that was
                        // crossed.
                        results.Add(m_decimatedFreq - m_decimatedStepSize/2, m_aggregatePower);
                        m_decimatedFreq += m_decimatedStepSize;
                        m_aggregatePower = 0;
                    }
                    m_aggregatePower += Math.Pow(10, data.CalibratedValues[i][0] / 10);
                }

                if (data.Complete)
                {
                    // A partly filled last bin is emitted at the last frequency rather than at its
                    // centre.
                    if (m_aggregatePower != 0)
                    {
                        m_aggregatePower = 10 * Math.Log10(m_aggregatePower);
                        results.Add(data.Frequencies_kHz.Last(), m_aggregatePower);
                        m_aggregatePower = 0;
                    }
                }
            }

            return new SpectrometerResult(data.SweepDataStart_ms / 1000d, data.SweepIteration, data.SweepRange_kHz, data.Complete, results, m_halfPowerBandwidth_kHz, m_ifBandwidth_kHz);
        }

        void Log(string message, params object[] args)
        {
            System.Console.WriteLine("[Spectrometer] " + message, args);
        }

        public class SpectrometerResult
        {
            internal SpectrometerResult(double time_s, uint sweepIteration, Range sweepRange_kHz, bool complete, SortedList<double, double> results, double halfPowerBandwidth_kHz, double ifBandwidth_kHz)
            {
                Time_s = time_s;
                SweepIteration = sweepIteration;
                SweepRange_kHz = sweepRange_kHz;
                Complete = complete;
                Results = results;
                HalfPowerBandwidth_kHz = halfPowerBandwidth_kHz;
                IFBandwidth_kHz = ifBandwidth_kHz;
            }

            /// <summary>
            /// Elapsed time in seconds when the SweepData was collected
            /// </summary>
            public double Time_s { get; private set; }

            /// <summary>
            /// Sweep iteration
            /// </summary>
            public UInt32 SweepIteration { get; protected set; }

            /// <summary>
            /// Sweep range in kHz
            /// </summary>
            public Range SweepRange_kHz { get; protected set; }

            public double HalfPowerBandwidth_kHz { get; protected set; }
            public double IFBandwidth_kHz { get; protected set; }

            public bool Complete { get; protected set; }

            public SortedList<double, double> Results { get; protected set; }
        }
    }
}
