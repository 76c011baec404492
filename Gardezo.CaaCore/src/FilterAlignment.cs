/*
 * Measures an IF filter offset by sweeping a 60 kHz window around a fixed stimulation frequency,
 * either on one device in loopback or with m_caa transmitting and a separate receiver sweeping.
 * Start defers all work to subscription: an async setup step configures the devices and sweeper,
 * then the sweep stream is projected through Process into progress events. Process shares
 * m_currentOffset, m_minOffset, m_maxOffset and m_logger with the AsyncFinally step. That step
 * runs on completion or error and writes the last computed offset back to the device or into the
 * transmitter's calibration.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore
{
    public class FilterAlignment
    {
        /// <summary>
        /// Public so callers can use it; it is the sweep centre and the reference passed to
        /// CalculateIFFilterOffset and subtracted in the log.
        /// </summary>
        public const double StimulationFrequency_kHz = 1500000.0;
        private const int NumberOfSweeps = 10;
        private const double SpanFrequency_kHz = 60.0;

        /// <summary>
        /// Last offset from Process; if no sweep was processed it keeps its earlier value,
        /// initially 0, and that is what gets written back.
        /// </summary>
        double m_currentOffset;

        private double m_minOffset = 0;
        private double m_maxOffset = 0;
        private ILogger m_logger;
        private Caa m_caa;
        /// <summary>
        /// Non-null selects the two-device path: m_caa transmits and this instance runs the sweep
        /// and supplies the stored offset.
        /// </summary>
        private Caa m_rxCaa;

        public FilterAlignment(Caa caa, Caa rxCaa = null)
        {
            m_caa = caa;
            m_rxCaa = rxCaa;            
        }
        public IObservable<FilterAlignmentProgressEventArgs> Start(AdcParams adcParams, ILogger logger, CancellationToken cancellationToken)
        {
            // Observable.FromAsync runs the setup once per subscription, so every subscriber
            // reconfigures the hardware.
            return Observable.FromAsync(async () =>
            {
                // Kept in a field because Process reads it on the scheduler thread.
                m_logger = logger;

                bool multiDevice = false;
                Dictionary<SynthType, SynthOperation> synthOps;
                if (m_rxCaa != null)
                {
                    // Transmitter steps run in order: stop polling, enter transmitter state, then
                    // set the stimulation frequency, with 100 ms waits between them.
                    m_caa.StopPolling();
                    await m_caa.SetInstrumentStateAsync(InstrumentState.Transmitter);
                    await Task.Delay(100);
                    await m_caa.Transmitter.SetFrequencyAsync_kHz(StimulationFrequency_kHz);
                    await Task.Delay(100);
                    await m_caa.Transmitter.SetFrequencyAsync_kHz(StimulationFrequency_kHz);
                    synthOps = new Dictionary<SynthType, SynthOperation>
                        {
                            { SynthType.Stimulus, SynthOperation.Source },
                            { SynthType.LocalOsc, SynthOperation.Receive }
                        };
                    multiDevice = true;
                }
                else
                {
                    // The offset is zeroed so the measured value can be written back directly at
                    // the end; the two-device path adds the receiver's existing offset instead.
                    await m_caa.Receiver.SetIFFilterOffsetAsync_kHz(0.0f);
                    synthOps = new Dictionary<SynthType, SynthOperation>
                        {
                            { SynthType.Stimulus, SynthOperation.Loopback },
                            { SynthType.LocalOsc, SynthOperation.Receive }
                        };
                }

                Caa caa = m_rxCaa == null ? m_caa : m_rxCaa;
                caa.StopPolling();
                AdcParams originalParams = await caa.GetAdcParamsAsync();
                await caa.SetAdcParamsAsync(adcParams);
                // The window is centre ± 30 kHz, swept in 1 kHz steps.
                double start_kHz = StimulationFrequency_kHz - (0.5 * SpanFrequency_kHz);
                double stop_kHz = StimulationFrequency_kHz + (0.5 * SpanFrequency_kHz);
                Range sweepRange_kHz = new Range() { Start = start_kHz, End = stop_kHz, Step = 1 };
                int numPoints = sweepRange_kHz.GetValues().Count;
                // The final frequency argument is the stimulation frequency only in loopback mode;
                // the two-device mode passes 0.
                await caa.Sweeper.SetupSweepAsync(multiDevice ? InstrumentState.SourceAndReceiver : InstrumentState.LoopbackCalibration,
                    synthOps,
                    new List<Range>() { sweepRange_kHz },
                    (uint)numPoints, NumberOfSweeps, LoInjectionSide.High, multiDevice ? 0 : StimulationFrequency_kHz, false);
            }).SelectMany((_) => (m_rxCaa == null ? m_caa : m_rxCaa).Sweeper.Sweep(MeasurementMode.FrequencySweep, cancellationToken).ObserveOn(Scheduler.Default).Select(data => Process(data))
            .AsyncFinally(async () =>
            {
                // Rounded to two decimals, e.g. 0.1234 becomes 0.12.
                float offset_kHz = (float)Math.Round(m_currentOffset, 2);

                if (m_rxCaa != null)
                {
                    offset_kHz += await m_rxCaa.Receiver.GetIFFilterOffsetAsync_kHz();
                    Console.WriteLine("IF Offset: {0}", offset_kHz);
                    // Stored against the receiver's identifier in the transmitter's calibration,
                    // then the transmitter returns to standby.
                    m_caa.TransometerCalibration.GetOrAddReceiver(m_rxCaa.Identifier).IFFilterOffset_kHz = offset_kHz;
                    await m_caa.SetInstrumentStateAsync(InstrumentState.Standby);
                } 
                else
                {
                    await m_caa.Receiver.SetIFFilterOffsetAsync_kHz(offset_kHz);
                }
            }));
        }

        /// <summary>
        /// Runs once per SweepData; it turns the data into an offset and keeps the running range
        /// across sweeps.
        /// </summary>
        FilterAlignmentProgressEventArgs Process(SweepData data)
        {
            try
            {
                m_currentOffset = CaaReceiver.CalculateIFFilterOffset(data, StimulationFrequency_kHz);
            }
            catch (Exception e) when (e is ArgumentException)
            {
                // Only ArgumentException is translated; any other exception propagates unchanged,
                // and either one reaches AsyncFinally as OnError.
                throw new Exception("Transmission calibration failed. Please check hardware configuration and try again.");
            }

            // Iteration 0 restarts the range, so with offsets 0.4, -0.2, 0.1 the result is min
            // -0.2, max 0.4.
            if (data.SweepIteration == 0)
            {
                m_minOffset = m_currentOffset;
                m_maxOffset = m_currentOffset;
            }
            else
            {
                m_minOffset = m_currentOffset < m_minOffset ? m_currentOffset : m_minOffset;
                m_maxOffset = m_currentOffset > m_maxOffset ? m_currentOffset : m_maxOffset;
            }

            if (m_logger != null)
            {
                m_logger.Log("Sweep {0} of {1}", data.SweepIteration + 1, NumberOfSweeps);
                m_logger.Log(String.Join("\t", new[] { "Frequency (kHz)", "Offset (kHz)", "ADC" }));
                for (var i = 0; i < data.Frequencies_kHz.Count; i++)
                {
                    // Each row gives the frequency, its distance from the stimulation frequency,
                    // and the first raw ADC channel.
                    m_logger.Log("{0}\t{1}\t{2}", data.Frequencies_kHz[i], data.Frequencies_kHz[i] - StimulationFrequency_kHz, data.RawValues[i][0]);
                }
            }

            // SweepIteration is zero-based, so the progress count runs from 1 to NumberOfSweeps.
            return new FilterAlignmentProgressEventArgs((int)data.SweepIteration + 1, NumberOfSweeps, data, m_currentOffset, m_minOffset, m_maxOffset);
        }

    }

    public class FilterAlignmentProgressEventArgs : ProgressEventArgs
    {
        public FilterAlignmentProgressEventArgs(int current, int target, SweepData data, double offset, double minOffset, double maxOffset)
            : base(current, target, "")
        {
            Data = data;
            Offset = offset;
            MinOffset = minOffset;
            MaxOffset = maxOffset;
        }

        public double Offset { get; private set; }
        public double MinOffset { get; private set; }
        public double MaxOffset { get; private set; }

        public SweepData Data { get; private set; }
    }

    internal static class ObservableExtensions
    {
        /// <summary>
        /// Materialize turns each notification into a value, so completion or error can await the
        /// action before it is forwarded. An exception from the action itself surfaces as an error.
        /// Unsubscribing delivers neither notification, so the action does not run then.
        /// </summary>
        public static IObservable<T> AsyncFinally<T>(this IObservable<T> source, Func<Task> action)
        {
            return source.Materialize().SelectMany(async n =>
            {
                switch (n.Kind)
                {
                    case NotificationKind.OnError:
                    case NotificationKind.OnCompleted:
                        // execute action, then pass on the error or completion notification
                        await action();
                        break;
                }
                return n;
            }).Dematerialize();
        }
    }
}
