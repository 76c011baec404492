/*
 * Calibrates the receiver's IF and half-power bandwidths. It stops polling, switches the ADC
 * settings and configures a repeated sweep. Each sweep is turned into one progress item while
 * running min, max and sum statistics are kept. When the sweeps end, the averages and a UTC
 * calibration time are written to the receiver. An outer finally restores the saved ADC settings
 * and restarts polling.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Threading.Tasks;
using System.Threading;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;

namespace Gardezo.CaaCore
{
    public class BandwidthCalibrator
    {
        /// <summary>
        /// Evaluates to 1,500,000, the centre frequency that the sweep range and both bandwidth
        /// calculations are taken around.
        /// </summary>
        public const double StimulationFrequency_kHz = 1500 * 1e3;
        private const int NumberOfSweeps = 20;

        // Strictly speaking we should calculate the actual range we need to cover (param EstimateSpanFrequency_kHz)
        // but since the DAC selection, etc. is done on an instrument-wide basis it's easier to assume we need
        // +/- 29.7kHz - enough to capture the edges of the bandwidth pass filter at resolution necessary to
        // calculate the half power bandwidth 
        private const double SpanFrequency_kHz = 30 * 2;

        private ILogger m_logger;
        private Caa m_caa;
        /// <summary>
        /// Running statistics for the two bandwidths across sweeps. They are seeded by the sweep
        /// with iteration 0 and read by the final averaging and range printout.
        /// </summary>
        private double m_ifbwMin;
        private double m_ifbwMax;
        private double m_ifbwSum;
        private double m_hpbwMin;
        private double m_hpbwMax;
        private double m_hpbwSum;

        private double m_progress = 0;
        private int m_sweepCount;

        public BandwidthCalibrator(Caa caa)
        {
            m_caa = caa;
            m_progress = 0;
        }

        /// <summary>
        /// Returns a cold observable: nothing runs until it is subscribed. Setup then runs once,
        /// and each sweep produces one progress item.
        /// </summary>
        public IObservable<BandwidthCalibratorProgressEventArgs>
            Measure(ILogger logger, CancellationToken cancellationToken)
        {
            // Polling stops and the ADC settings are switched before the sweep is configured; the
            // settings read first are kept in originalParams and restored at the end.
            AdcParams originalParams = null;
            return Observable.FromAsync( async() =>
            {
                m_logger = logger;
                m_sweepCount = 0;

                var synthOps = new Dictionary<SynthType, SynthOperation>
                {
                    { SynthType.Stimulus, SynthOperation.AutoStep },
                    { SynthType.LocalOsc, SynthOperation.Mimic },
                };

                m_caa.StopPolling();
                originalParams = await m_caa.GetAdcParamsAsync();
                // For the duration of the calibration the ADC uses the reflectometer settings from
                // the configuration.
                await m_caa.SetAdcParamsAsync(m_caa.Configuration.Reflectometer.ADC);

                // Half span is 60 / 2 = 30, so the sweep runs from 1,499,970 to 1,500,030 in steps
                // of 1.0.
                var halfSpan_kHz = SpanFrequency_kHz / 2;;
                var start_kHz = StimulationFrequency_kHz - halfSpan_kHz;
                var stop_kHz = StimulationFrequency_kHz + halfSpan_kHz;
                var sweepRange_kHz = new Gardezo.Platform.Range()
                {
                    Start = start_kHz,
                    End = stop_kHz,
                    Step = 1.0 //kHz
                };
                // The point count is taken from the range's own values, so it matches whatever
                // points the range yields.
                var numPoints = sweepRange_kHz.GetValues().Count;

                // One range, repeated NumberOfSweeps (20) times, centred on
                // StimulationFrequency_kHz with high-side LO injection.
                await m_caa.Sweeper.SetupSweepAsync(
                    InstrumentState.BandwidthCal,
                    synthOps,
                    new List<Gardezo.Platform.Range>() { sweepRange_kHz },
                    (uint)numPoints,
                    NumberOfSweeps,
                    LoInjectionSide.HighSide,
                    StimulationFrequency_kHz,
                    false);
            })
            .SelectMany<Unit, BandwidthCalibratorProgressEventArgs>(_ =>
            {
                // ObserveOn moves Process onto the default scheduler, and each SweepData becomes
                // one progress item.
                return m_caa.Sweeper.Sweep(
                        MeasurementMode.FrequencySweep, 
                        cancellationToken)
                    .ObserveOn(Scheduler.Default)
                    .Select(data => Process(data))
                .AsyncFinally(async () =>
                {
                    // Divides by the sweeps actually processed, so a cut-short run still gives the
                    // average of its sweeps.
                    var ifbwAvg = m_ifbwSum / Math.Max(m_sweepCount, 1);
                    var hpbwAvg = m_hpbwSum / Math.Max(m_sweepCount, 1);

                    // Each printed range is max minus min, e.g. IFBW values of 9.8 and 10.3 give a
                    // range of 0.500.
                    Console.WriteLine($"Average IFBW: {ifbwAvg:0.000}kHz, IFBW Range: {m_ifbwMax - m_ifbwMin:0.000}kHz");
                    Console.WriteLine($"Average HPBW: {hpbwAvg:0.000}kHz, HPBW Range: {m_hpbwMax - m_hpbwMin:0.000}kHz");

                    // The averages are narrowed to float for the receiver setters.
                    await m_caa.Receiver.SetIFBandwidthAsync_kHz((float)ifbwAvg);
                    await m_caa.Receiver.SetHalfPowerBandwidthAsync_kHz((float)hpbwAvg);
                    await m_caa.Receiver.SetBandwidthCalDateAsync(DateTime.UtcNow);
                });
            })
            .AsyncFinally(async () =>
            {
                // Runs whether the setup or the sweep failed or not. The sweep restarts polling
                // itself; a second start does nothing.
                if (originalParams != null)
                {
                    // originalParams is still null if setup stopped before GetAdcParamsAsync
                    // returned; in that case no settings are restored.
                    await m_caa.SetAdcParamsAsync(originalParams);
                }
                m_caa.StartPolling();
            });
        }

        /// <summary>
        /// Computes both bandwidths for one sweep, folds them into the running statistics, logs
        /// every point and updates Progress.
        /// </summary>
        private BandwidthCalibratorProgressEventArgs Process(SweepData data)
        {
            var ifbw = CaaReceiver.CalculateIFBandwidth(data, StimulationFrequency_kHz);
            var hpbw = CaaReceiver.CalculateHPBW(data, StimulationFrequency_kHz);

            // The first iteration seeds min and max with its own values and clears the sums, so a
            // new Measure call does not carry over totals from the previous run.
            if (data.SweepIteration == 0)
            {
                m_ifbwMin = ifbw;
                m_ifbwMax = ifbw;
                m_ifbwSum = 0;
                m_hpbwMin = hpbw;
                m_hpbwMax = hpbw;
                m_hpbwSum = 0;
            }
            else
            {
                m_ifbwMin = ifbw < m_ifbwMin ? ifbw : m_ifbwMin;
                m_ifbwMax = ifbw > m_ifbwMax ? ifbw : m_ifbwMax;
                m_hpbwMin = hpbw < m_hpbwMin ? hpbw : m_hpbwMin;
                m_hpbwMax = hpbw > m_hpbwMax ? hpbw : m_hpbwMax;
            }

            // The sums are added after the branch so the first sweep counts too. For example, IFBW
            // values of 10 and 12 give a sum of 22 and a count of 2, so the average is 11.
            m_ifbwSum += ifbw;
            m_sweepCount++;
            m_hpbwSum += hpbw;

            if (m_logger != null)
            {
                m_logger.Log("Sweep {0} of {1}", data.SweepIteration + 1, NumberOfSweeps);
                m_logger.Log(string.Join("\t", new string[] {"Frequency (kHz)", "Offset (kHz)", "ADC"}));
                // Each row holds the frequency, its offset from the stimulation frequency and the
                // first element of that point's raw values.
                for (var ii = 0; ii < data.Frequencies_kHz.Count; ii++)
                {
                    m_logger.Log("{0}\t{1}\t{2}",
                        data.Frequencies_kHz[ii],
                        data.Frequencies_kHz[ii] - StimulationFrequency_kHz,
                        data.RawValues[ii][0]);
                }
            }

            Console.WriteLine("IFBW: {0}kHz, HPBW: {1}kHz",
                ifbw,
                hpbw);

            // For example, iteration 4 gives (4 + 1) / 20 = 0.25.
            m_progress = (data.SweepIteration + 1) / (double)NumberOfSweeps;

            // Iterations are reported one-based, so iteration 0 is shown as 1 of 20.
            return new BandwidthCalibratorProgressEventArgs(
                (int)data.SweepIteration + 1, NumberOfSweeps, data, ifbw, hpbw);
        }

        public double Progress { get { return m_progress; } }

        /// <summary>
        /// Progress item for one sweep, carrying its data and both bandwidths; the base message is
        /// empty.
        /// </summary>
        public class BandwidthCalibratorProgressEventArgs : ProgressEventArgs
        {
            public BandwidthCalibratorProgressEventArgs(
                int current, int target, SweepData data, double ifbw, double hpbw)
                : base(current, target, "")
            {
                Data = data;
                IFBW = ifbw;
                HPBW = hpbw;
            }

            public double IFBW { get; private set; }
            public double HPBW { get; private set; }
            public SweepData Data { get; private set; }
        }

        public string IVAIdentifier { get { return m_caa.Identifier; } }
    }
}
