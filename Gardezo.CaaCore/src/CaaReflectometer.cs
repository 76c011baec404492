/*
 * Runs reflectometer frequency sweeps on a Caa instrument and turns each item of sweep data into a
 * ReflectometerResult through a subclass's Process. Callers can configure the sweeper with
 * SetupMeasurementSweepAsync and then subscribe to Sweep, or use the Sweep overload that chains
 * both steps. Sweep opens a tab-separated log file, moves processing onto Rx's default scheduler,
 * and closes the log when the stream ends. Process implementations write rows to that log through
 * LogMeasurement, which does nothing while no log is open. The single m_logger field is shared by
 * every sweep started on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

using Gardezo.Platform;

using Gardezo.CaaCommon;

using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IvaProtoMan;

using Math = System.Math;
using Range = Gardezo.Platform.Range;

using IO = System.IO;
using Gardezo.Platform.Calibration;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;
using MeasurementMode = Gardezo.CaaCore.Enums.MeasurementMode;
using SynthOperation = Gardezo.CaaCore.Enums.SynthOperation;

namespace Gardezo.CaaCore
{
    /// <summary>
    /// Subclasses supply Process. It receives each SweepData item on Rx's default scheduler and
    /// returns the result that Sweep emits.
    /// </summary>
    public abstract class CaaReflectometer
    {
        #region Public Members

        /// <summary>
        /// Holds one sweep result: three frequency-keyed lists of complex values (raw,
        /// factory-calibrated and user-calibrated), plus the metadata of the chunk it came from.
        /// SortedList keeps the frequency keys in ascending order.
        /// </summary>
        public class ReflectometerResult
        {
            #region Public Members

            public double Time_s { get; private set; }

            public uint SweepIteration { get; private set; }

            public Range SweepRange_kHz { get; private set; }

            /// <summary>
            /// Set from the chunk that built this result; Append overwrites it with the latest
            /// chunk's value.
            /// </summary>
            public bool Complete { get; private set; }

            public SortedList<double, ComplexNumber> Results { get; private set; }           

            public SortedList<double, ComplexNumber> FactoryCalibratedResults { get; private set; }

            public SortedList<double, ComplexNumber> CalibratedResults { get; private set; }

            public LoInjectionSide LOInjectionSide { get; private set; }

            #endregion

            #region Private Members

            /// <summary>
            /// The three lists are stored as passed, not copied, so Append later adds to the
            /// caller's lists; only the range is cloned. Note the parameter order:
            /// userCalibratedResults comes before factoryCalibratedResults and fills
            /// CalibratedResults.
            /// </summary>
            internal ReflectometerResult(double time_s,
                                         uint sweepIteration,
                                         Range sweepRange_kHz,
                                         bool complete,
                                         SortedList<double, ComplexNumber> results,
                                         SortedList<double, ComplexNumber> userCalibratedResults,
                                         SortedList<double, ComplexNumber> factoryCalibratedResults,
                                         LoInjectionSide loInjectionSide)
            {
                Time_s = time_s;
                SweepIteration = sweepIteration;
                SweepRange_kHz = new Range(sweepRange_kHz); //clone
                Complete = complete;
                Results = results;
                CalibratedResults = userCalibratedResults;
                FactoryCalibratedResults = factoryCalibratedResults;
                LOInjectionSide = loInjectionSide;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Merges a later chunk into this result. Complete takes the new chunk's value, while
            /// Time_s, SweepIteration, SweepRange_kHz and LOInjectionSide keep the first chunk's
            /// values. SortedList.Add throws ArgumentException when a frequency key is already
            /// present, so merged chunks must cover different frequencies. All three lists must be
            /// non-null on both results.
            /// </summary>
            public void Append(ReflectometerResult result)
            {
                Complete = result.Complete;
                foreach (var value in result.Results)
                {
                    Results.Add(value.Key, value.Value);
                }
                foreach (var value in result.CalibratedResults)
                {
                    CalibratedResults.Add(value.Key, value.Value);
                }
                foreach (var value in result.FactoryCalibratedResults)
                {
                    FactoryCalibratedResults.Add(value.Key, value.Value);
                }
            }

            #endregion
        }

        /// <summary>
        /// Combined with CaaResources.LOG_PATH when the next sweep log is opened, so it may include
        /// a subfolder; a change affects only sweeps started afterwards.
        /// </summary>
        public string LogFileName
        {
            get { return this.m_logFileName; }
            set { this.m_logFileName = value; }
        }
            
        #endregion

        #region Protected Members

        readonly Caa m_caa;
        /// <summary>
        /// Holds the open sweep log, or null when none is open. OpenSweepLog sets it, CloseSweepLog
        /// clears it, and both LogMeasurement overloads check it before writing.
        /// </summary>
        Logger m_logger;

        /// <summary>
        /// Called once for each SweepData item the sweeper emits; its return value is what Sweep
        /// emits.
        /// </summary>
        protected abstract ReflectometerResult Process(SweepData data);

        #endregion

        #region Private Members
        string m_logFileName = "Reflectometer.log";

        #endregion

        #region Constructor

        public CaaReflectometer(Caa caa)
        {
            m_caa = caa;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Takes the injection side and ADC parameters from m_caa's reflectometer configuration.
        /// With numPoints 0, each range must carry its own step.
        /// </summary>
        public Task SetupMeasurementSweepAsync(bool continuous, List<Range> ranges_kHz, int numPoints = 0)
        {
            return SetupMeasurementSweepAsync(continuous, ranges_kHz, m_caa.Configuration.Reflectometer.LoInjectionSide, numPoints);
        }

        public Task SetupMeasurementSweepAsync(bool continuous, List<Range> ranges_kHz, LoInjectionSide injectionSide, int numPoints = 0)
        {
            return SetupMeasurementSweepAsync(continuous, ranges_kHz, injectionSide, m_caa.Configuration.Reflectometer.ADC, numPoints);
        }

        /// <summary>
        /// ADC parameters are sent first, so they are applied even if the range check below then
        /// throws. continuous maps to an iteration count of 0 and a single sweep to 1. Both
        /// branches set up the ReturnLoss state with the stimulus and local-oscillator synths
        /// enabled.
        /// </summary>
        public async Task SetupMeasurementSweepAsync(bool continuous, List<Range> ranges_kHz, LoInjectionSide injectionSide, AdcParams adcParams, int numPoints = 0)
        {
            if (adcParams != null)
            {
                await m_caa.SetAdcParamsAsync(adcParams);
            }

            // With no point count, the sweeper gets its points from each range's step, so a zero
            // step in any range rejects the whole call. Example: ranges [1000..2000 step 10] and
            // [3000..4000 step 0] throw.
            if (numPoints == 0)
            {
                foreach (Range range_kHz in ranges_kHz)
                {
                    if (range_kHz.Step == 0)
                    {
                        throw new ArgumentException("Either Number of points or range step must be specified.");
                    }
                }

                await m_caa.Sweeper.SetupSweepAsync(            
                    InstrumentState.ReturnLoss,
                    new Dictionary<SynthType, SynthOperation>
                    {
                        [SynthType.Stimulus] = SynthOperation.Enabled,
                        [SynthType.LocalOsc] = SynthOperation.Enabled
                    },
                    ranges_kHz,
                    continuous ? 0u : 1u,
                    injectionSide);
            }
            else
            {
                // Here numPoints is passed to the sweeper as an explicit point count alongside the
                // ranges.
                await m_caa.Sweeper.SetupSweepAsync(
                    InstrumentState.ReturnLoss,
                    new Dictionary<SynthType, SynthOperation>
                    {
                        [SynthType.Stimulus] = SynthOperation.Enabled,
                        [SynthType.LocalOsc] = SynthOperation.Enabled
                    },
                    ranges_kHz,
                    (uint)numPoints,
                    continuous ? 0u : 1u,
                    injectionSide);
            }
        }


        /// <summary>
        /// FromAsync defers setup until subscription, so each subscriber runs setup again before
        /// its own sweep starts. numPoints stays 0 and the ADC parameters come from configuration,
        /// so every range needs a non-zero step.
        /// </summary>
        public IObservable<ReflectometerResult> Sweep(bool continuous, List<Range> ranges_kHz, LoInjectionSide injectionSide, CancellationToken cancellationToken)
        {
            return 
                Observable.FromAsync(() => SetupMeasurementSweepAsync(continuous, ranges_kHz, injectionSide))
                    .SelectMany(_ => Sweep(cancellationToken));
        }

        /// <summary>
        /// The log is opened when this method is called, not when the stream is subscribed. Finally
        /// closes it when the stream completes, fails or is disposed.
        /// </summary>
        public IObservable<ReflectometerResult> Sweep(CancellationToken cancellationToken)
        {
            OpenSweepLog();
            // ObserveOn moves Process, and any LogMeasurement calls inside it, off the sweeper's
            // delivery thread and onto the default scheduler.
            return m_caa.Sweeper.Sweep(MeasurementMode.FrequencySweep, cancellationToken)
                .ObserveOn(Scheduler.Default)
                .Select(data => Process(data))
                .Finally(() => CloseSweepLog());
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Writes to the console with the runtime type name as a prefix, and args fill placeholders
        /// in message. Example: Log("n={0}", 3) on a subclass Foo prints "[Foo] n=3".
        /// </summary>
        protected void Log(string message, params object[] args)
        {
            Console.WriteLine(string.Format("[{0}] {1}", GetType().Name, message), args);
        }

        /// <summary>
        /// Writes one row in the column order of the iVA header from OpenSweepLog: 27 measurement
        /// columns, the LO side, then eight calibration columns. Magnitudes become dB as 20 *
        /// log10|refCo|, so |refCo| of 0.1 gives -20 dB, and phases become degrees. The six DTO and
        /// angle-separation columns are always NaN, as is any missing fwdPower, rcc or refCoOSL.
        /// rawADCValues and powers_dBm need four entries and qc needs three. Any exception goes to
        /// Log, so a bad row does not end the sweep.
        /// </summary>
        protected void LogMeasurement(
            double freq_kHz,
            LoInjectionSide loInjectionSide,
            double[] rawADCValues,
            double[] powers_dBm,
            ComplexNumber refCo,
            SixPortUtilities.QCircle[] qc,
            RefCalConstants rcc,
            ComplexNumber? refCoOSL,
            double? fwdPower)
        {
            // m_logger is null when LOG_PATH is blank, when opening the file failed, or after the
            // log is closed, so the row is skipped.
            if (m_logger == null)
            {
                return;
            }
            try
            {
                m_logger.Log(string.Join("\t",
                    string.Join("\t",
                        freq_kHz,
                        20 * Math.Log10(ComplexMath.Mag(refCo)),
                        Gardezo.Platform.Maths.ToDegrees(ComplexMath.Phase(refCo)),
                        fwdPower.HasValue ? fwdPower.Value : double.NaN,
                        rawADCValues[0],
                        rawADCValues[1],
                        rawADCValues[2],
                        rawADCValues[3],
                        powers_dBm[0],
                        powers_dBm[1],
                        powers_dBm[2],
                        powers_dBm[3],
                        qc[0].Centre.Real,
                        qc[0].Centre.Imag,
                        qc[1].Centre.Real,
                        qc[1].Centre.Imag,
                        qc[2].Centre.Real,
                        qc[2].Centre.Imag,
                        qc[0].Radius,
                        qc[1].Radius,
                        qc[2].Radius,
                        double.NaN,
                        double.NaN,
                        double.NaN,
                        double.NaN,
                        double.NaN,
                        double.NaN),
                    loInjectionSide.ToString(),                    
                    string.Join("\t",
                    rcc != null ? rcc.A.Real : double.NaN,
                    rcc != null ? rcc.A.Imag : double.NaN,
                    rcc != null ? rcc.B.Real : double.NaN,
                    rcc != null ? rcc.B.Imag : double.NaN,
                    rcc != null ? rcc.C.Real : double.NaN,
                    rcc != null ? rcc.C.Imag : double.NaN,
                    refCoOSL.HasValue ? 20 * Math.Log10(ComplexMath.Mag(refCoOSL.Value)) : double.NaN,
                    refCoOSL.HasValue ? Gardezo.Platform.Maths.ToDegrees(ComplexMath.Phase(refCoOSL.Value)) : double.NaN
                    ))
                    );
            }
            catch (Exception ex)
            {
                Log("LogMeasurement: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes one row in the column order of the iWA header: frequency, three raw values, three
        /// calibrated values and return loss, then the LO side, the receiver temperature and the
        /// OSL-corrected reflection coefficient in dB and degrees. Any missing optional value is
        /// written as NaN. rawADCValues and calibratedValues need at least three entries.
        /// </summary>
        protected void LogMeasurement(
            double freq_kHz,
            LoInjectionSide loInjectionSide,
            double[] rawADCValues,
            double[] calibratedValues,
            double returnLoss_dB,
            double? receiverTemp_C,
            ComplexNumber? refCoOSL)
        {
            if (m_logger == null)
            {
                return;
            }
            try
            {
                m_logger.Log(string.Join("\t",
                    string.Join("\t",
                        freq_kHz,
                        rawADCValues[0],
                        rawADCValues[1],
                        rawADCValues[2],
                        calibratedValues[0],
                        calibratedValues[1],
                        calibratedValues[2],
                        returnLoss_dB),
                    loInjectionSide.ToString(),
                    string.Join("\t",
                    receiverTemp_C.GetValueOrDefault(double.NaN),
                     refCoOSL.HasValue ? 20 * Math.Log10(ComplexMath.Mag(refCoOSL.Value)) : double.NaN,
                    refCoOSL.HasValue ? Gardezo.Platform.Maths.ToDegrees(ComplexMath.Phase(refCoOSL.Value)) : double.NaN
                    ))
                    );
            }
            catch (Exception ex)
            {
                Log("LogMeasurement: " + ex.ToString());
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Replaces any open log with a new file at LOG_PATH/m_logFileName and writes a title, the
        /// current local time and a column header for the device type. Device types other than iVA
        /// and iWA get no header line. Failures are reported through Log rather than thrown, so the
        /// sweep still runs.
        /// </summary>
        void OpenSweepLog()
        {
            // A null, empty or whitespace LOG_PATH turns sweep logging off, and the current logger
            // is left as it is.
            if (string.IsNullOrWhiteSpace(CaaResources.LOG_PATH))
            {
                return;
            }
            try
            {
                // The previous log is closed first, so each OpenSweepLog call leaves at most one
                // writer open.
                CloseSweepLog();

                string logPath = IO.Path.Combine(CaaResources.LOG_PATH, m_logFileName);
                // GetDirectoryName is applied to the combined path, so it also creates any
                // subfolder given in m_logFileName.
                IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(logPath));
                // A StreamWriter opened on a path overwrites an existing file, so each sweep
                // starts a fresh log.
                m_logger = new Logger(new IO.StreamWriter(logPath), true);
                m_logger.Log("Reflectometer Sweep Log");
                m_logger.Log("Date: " + DateTime.Now.ToString());
                if (m_caa.DeviceType == Platform.ProtoMan.DeviceType.Iva)
                {
                    m_logger.Log(string.Join("\t",
                        "Freq (kHz)",
                        "Refco_dB",
                        "Refco_deg",
                        "FwdPwr_dBm",
                        "P3 Raw",
                        "P4 Raw",
                        "P5 Raw",
                        "P6 Raw",
                        "P3 (dBm)",
                        "P4 (dBm)",
                        "P5 (dBm)",
                        "P6 (dBm)",
                        "C0_real",
                        "C0_imag",
                        "C1_real",
                        "C1_imag",
                        "C2_real",
                        "C2_imag",
                        "R0",
                        "R1",
                        "R2",
                        "DTO1",
                        "DTO2",
                        "DTO3",
                        "AngSep12",
                        "AngSep23",
                        "AngSep31",
                        "LO Side",
                        "A_real",
                        "A_imag",
                        "B_real",
                        "B_imag",
                        "C_real",
                        "C_imag",
                        "RefcoOSL_dB",
                        "RefcoOSL_deg"
                        ));
                }
                else if (m_caa.DeviceType == Platform.ProtoMan.DeviceType.Iwa)
                {
                    m_logger.Log(string.Join("\t",
                        "Freq (kHz)",
                        "FwdPwr_Raw",
                        "Phase_Raw",
                        "RevPwr_Raw",
                        "FwdPwr_dBm",
                        "Phase_deg",
                        "RevPwr_dBm",
                        "RL_dB",
                        "LO Side",
                        "Receiver Temperature (C)",
                        "RefcoOSL_dB",
                        "RefcoOSL_deg"
                        ));
                }
            }
            catch (Exception ex)
            {
                Log("OpenSweepLog: " + ex.ToString());
            }
        }

        /// <summary>
        /// Does nothing when no log is open. Both OpenSweepLog and the Finally in Sweep call it.
        /// </summary>
        void CloseSweepLog()
        {
            try
            {
                if (m_logger != null)
                {
                    m_logger.Stream.Close();
                    m_logger = null;
                }
            }
            catch (Exception ex)
            {
                Log("CloseSweepLog: " + ex.ToString());
            }
        }

        #endregion
    }
}
