/*
 * Runs frequency sweeps on an RTF device on a background thread and turns the measured points into
 * frequency-domain and distance-domain results. StartSweep copies settings into the three
 * estimators and starts Sweep on a new thread. Sweep builds the frequency list and sets up the
 * receiver and synths. For each point it reads a calibrated reflection coefficient and raises
 * Progress, then hands the collected values to ProcessRLSweepResults and raises Result. Sweep
 * failures are wrapped in a ReflectometerResult whose getters rethrow them. Device settings are
 * then put back from the Rx configuration and Stopped is raised. ProcessPIMSweepResults is a
 * synchronous path for PIM data measured elsewhere; both paths change the same estimator Settings
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.RtfCore
{
    using Gardezo.RTFCore;

    public class Reflectometer
    {
        /// <summary>
        /// Device handle supplying the receiver, synths, calibration tables, mode and configuration
        /// used by the sweep and by the distance calculations.
        /// </summary>
        private RTF m_rtf;

        /// <summary>
        /// Incremented by each StartSweep and wrapped back to 0 after int.MaxValue; stamped on
        /// every progress and result event of that sweep.
        /// </summary>
        private int m_sweepNumber;
        /// <summary>
        /// Set by StartSweep and cleared at the end of Sweep, just before Stopped is raised; while
        /// set, another StartSweep throws.
        /// </summary>
        private bool m_sweeping;
        /// <summary>
        /// Set by StopSweep and polled between points and between continuous passes; a point
        /// already being measured still completes.
        /// </summary>
        private bool m_cancelled;
        /// <summary>
        /// Copied from the last StartSweep call; the synchronous Process methods read it too, so
        /// Prony runs in them only if the last sweep asked for it.
        /// </summary>
        private bool m_calcProny = false;

        /// <summary>
        /// When non-empty, Sweep overwrites this file with raw values and estimator output, then
        /// marks it read-only when the sweep ends.
        /// </summary>
        private string m_logFileName;

        /// <summary>
        /// The three estimators are created once and reused for every call; each call sets
        /// MeasDataType on their Settings before estimating.
        /// </summary>
        private PeriodogramEstimator m_periodogramEstimator;
        private ModifiedCovarianceEstimator m_modCovarianceEstimator;
        private PronyEstimator m_pronyEstimator;

        internal Reflectometer(RTF rtf)
        {
            m_rtf = rtf;
            // All three start with the return-loss data type and the same second constructor
            // argument; StartSweep later sets their velocity factor.
            m_periodogramEstimator = new PeriodogramEstimator(DataType.RETURN_LOSS, 0.82);
            m_modCovarianceEstimator = new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, 0.82);
            m_pronyEstimator = new PronyEstimator(DataType.RETURN_LOSS, 0.82);
        }

        /// <summary>
        /// Exposes the shared instance so callers can change its Settings; the Zo in these Settings
        /// is also used when building every FrequencyResult.
        /// </summary>
        public PeriodogramEstimator PeriodogramEstimator
        {
            get { return m_periodogramEstimator; }
        }

        public ModifiedCovarianceEstimator ModifiedCovarianceEstimator
        {
            get { return m_modCovarianceEstimator; }
        }

        public PronyEstimator PronyEstimator
        {
            get { return m_pronyEstimator; }
        }

        /// <summary>
        /// Sweep reads the field both when opening the log and when marking it read-only, so a
        /// change during a sweep affects the final step.
        /// </summary>
        public string LogFileName
        {
            set { m_logFileName = value; }
            get { return m_logFileName; }
        }

        // result of processing a reflectometer sweep
        public class ReflectometerResult
        {
            /// <summary>
            /// Stays -1 unless the four-argument constructor is used or Sweep overwrites it through
            /// the internal setter.
            /// </summary>
            private int m_sweepNumber;
            /// <summary>
            /// When non-null, each data getter throws this stored exception, so a failed sweep only
            /// shows its error when a consumer reads the data.
            /// </summary>
            private Exception m_exception;

            private Dictionary<EstimatorResultsType, IEstimatorResults> m_results;
            private FrequencyResult m_freqResult;

            private List<RtfSweepPoint> m_rtfSweepPoints;

            // constructors
            internal ReflectometerResult(Dictionary<EstimatorResultsType, IEstimatorResults> results, FrequencyResult freqResult, List<RtfSweepPoint> rtfSweepPoints)
                : this(-1, null, results, freqResult, rtfSweepPoints) { }

            /// <summary>
            /// Used by the synchronous Process methods; the sweep number is left at -1 and all data
            /// fields are null.
            /// </summary>
            internal ReflectometerResult(Exception e)
                : this(-1, e, null, null, null) { }

            internal ReflectometerResult(int sweepNum, Exception e)
                : this(sweepNum, e, null, null, null) { }

            internal ReflectometerResult(int sweepNumber, Exception e, Dictionary<EstimatorResultsType, IEstimatorResults> results, FrequencyResult freqResult, List<RtfSweepPoint> rtfSweepPoints)
            {
                m_sweepNumber = sweepNumber;
                m_exception = e;
                m_results = results;
                m_freqResult = freqResult;
                m_rtfSweepPoints = rtfSweepPoints;
            }

            // get/sets

            public int SweepNumber
            {
                internal set { m_sweepNumber = value; }
                get { return m_sweepNumber; }
            }

            /// <summary>
            /// Null when distance calculation was not requested; otherwise holds one entry per
            /// estimator that succeeded.
            /// </summary>
            public Dictionary<EstimatorResultsType, IEstimatorResults> Results
            {
                get 
                {
                    // The same exception object is thrown on every read, from any of the three
                    // getters.
                    if (m_exception != null)
                        throw m_exception;

                    return m_results;
                }
            }

            public FrequencyResult FrequencyResult
            {
                get 
                {
                    if (m_exception != null)
                        throw m_exception;

                    return m_freqResult;
                }
            }

            public List<RtfSweepPoint> RtfSweepPoints
            {
                get
                {
                    if (m_exception != null)
                        throw m_exception;

                    return m_rtfSweepPoints;
                }
            }
        }

        /// <summary>
        /// Immutable snapshot raised once per measured point.
        /// </summary>
        public class ReflectometerProgress
        {
            private int m_sweepNumber;
            /// <summary>
            /// Sweep computes this with integer arithmetic, so it is always a whole number.
            /// </summary>
            private double m_percent;
            private string m_status;
            private double m_freq_kHz;
            /// <summary>
            /// -1 when the point just measured was the last one in the list.
            /// </summary>
            private double m_nextFreq_kHz;

            internal ReflectometerProgress(int sweepNumber, double percent, string status, double freq_kHz, double nextFreq_kHz)
            {
                m_sweepNumber = sweepNumber;
                m_percent = percent;
                m_status = status;
                m_freq_kHz = freq_kHz;
                m_nextFreq_kHz = nextFreq_kHz;
            }

            public int SweepNumber
            {
                get { return m_sweepNumber; }
            }

            public double PercentComplete
            {
                get { return m_percent; }
            }

            public string Status
            {
                get { return m_status; }
            }

            public double Frequency_kHz
            {
                get { return m_freq_kHz; }
            }

            public double NextFrequency_kHz
            {
                get { return m_nextFreq_kHz; }
            }

            /// <summary>
            /// The next frequency is not part of this text.
            /// </summary>
            public override string ToString()
            {
                return string.Format("ReflectometerProgress(SweepNumber:{0} {1}% ({2}), Freq_kHz:{3}",
                    SweepNumber, PercentComplete, Status, Frequency_kHz);
            }
        }

        //this container class used for storing a result from a single frequency
        public class FrequencyResult
        {
            /// <summary>
            /// Keyed by frequency in kHz; a repeated frequency overwrites the earlier entry, so
            /// there can be fewer entries than input points.
            /// </summary>
            private Dictionary<double, ComplexNumber> m_points;
            private Dictionary<double, double> m_power_logMag;
            /// <summary>
            /// Starts at negative infinity so the first point's value replaces it.
            /// </summary>
            private double m_maxPower = double.NegativeInfinity;
           
            /// <summary>
            /// Builds complex points from log magnitude and phase, converting each pair with
            /// EstimatorUtils.ToComplex for the given data type and impedance.
            /// </summary>
            internal FrequencyResult(DataType type, double z0, IList<double> freqs_kHz, IList<double> power_logMag, IList<double> phase_deg)
            {
                // Empty lists or lists of different lengths are rejected; the process methods
                // catch this and return it as an error result.
                if (freqs_kHz.Count <= 0 || freqs_kHz.Count != power_logMag.Count || freqs_kHz.Count != phase_deg.Count)
                    throw new ArgumentException("Frequency, power and phase lists must have an equal length greater than zero.");

                m_points = new Dictionary<double, ComplexNumber>(freqs_kHz.Count);
                m_power_logMag = new Dictionary<double, double>(freqs_kHz.Count);

                for (int i = 0; i < freqs_kHz.Count; i++)
                {
                    m_points[freqs_kHz[i]] = EstimatorUtils.ToComplex(type, z0, power_logMag[i], phase_deg[i]);
                    m_power_logMag[freqs_kHz[i]] = power_logMag[i];
                    if (power_logMag[i] > m_maxPower)
                        m_maxPower = power_logMag[i];
                }
            }

            /// <summary>
            /// Stores the complex values as given and derives each log magnitude with
            /// EstimatorUtils.ToLogMag.
            /// </summary>
            internal FrequencyResult(DataType type, double z0, IList<double> freqs_kHz, IList<ComplexNumber> cnValues)
            {
                if (freqs_kHz.Count <= 0 || freqs_kHz.Count != cnValues.Count)
                    throw new ArgumentException("Frequency and coefficient lists must have an equal length greater than zero.");

                m_points = new Dictionary<double, ComplexNumber>(freqs_kHz.Count);
                m_power_logMag = new Dictionary<double, double>(freqs_kHz.Count);

                for (int i = 0; i < freqs_kHz.Count; i++)
                {
                    m_points[freqs_kHz[i]] = cnValues[i];
                    double power_logMag = EstimatorUtils.ToLogMag(type, z0, cnValues[i]);
                    m_power_logMag[freqs_kHz[i]] = power_logMag; 
                    if (power_logMag > m_maxPower)
                        m_maxPower = power_logMag;
                }
            }

            /// <summary>
            /// Largest log magnitude over all points; for example -30, -12 and -25 give -12.
            /// </summary>
            public double MagnitudeOfFault_logMag
            {
                get { return m_maxPower; }
            }

            /// <summary>
            /// Log magnitude by frequency; PointsComplex holds the complex values for the same
            /// keys.
            /// </summary>
            public Dictionary<double, double> Points
            {
                get { return m_power_logMag; }
            }

            public Dictionary<double, ComplexNumber> PointsComplex
            {
                get { return m_points; }
            }
        }

        // Delegates to handle notifications while sweeping
        public delegate void StartEventHandler(Reflectometer reflectometer, Gardezo.Platform.Range frequencyRange_kHz);
        /// <summary>
        /// Handlers are invoked on the sweep thread, not on the thread that called StartSweep.
        /// </summary>
        public delegate void ProgressEventHandler(Reflectometer reflectometer, ReflectometerProgress progress);
        public delegate void ResultEventHandler(Reflectometer reflectometer, ReflectometerResult result);

        // Events to send notification of state
        public event StartEventHandler Started;
        /// <summary>
        /// Progress fires after each point; Result fires once per completed pass, or once on
        /// failure; Stopped fires last.
        /// </summary>
        public event ProgressEventHandler Progress;
        public event ResultEventHandler Result;
        public event EventHandler<StoppedEventArgs> Stopped;

        // Synchronous processing of a frequency sweep
        public ReflectometerResult ProcessPIMSweepResults(IList<double> freqs_kHz, IList<double> power_dBm, IList<double> phase_deg, List<RtfSweepPoint> rtfSweepPoints, bool calcDistance)
        {
            // Same as the overload below, with no logger.
            return ProcessPIMSweepResults(freqs_kHz, power_dBm, phase_deg, rtfSweepPoints, calcDistance, null);
        }

        /// <summary>
        /// Distance results are computed only when calcDistance is set; the frequency result uses
        /// PIM conversion and the periodogram Zo. Any exception, including a periodogram failure or
        /// list-length mismatch, is returned inside the result instead of being thrown.
        /// </summary>
        public ReflectometerResult ProcessPIMSweepResults(IList<double> freqs_kHz, IList<double> power_dBm, IList<double> phase_deg, List<RtfSweepPoint> rtfSweepPoints, bool calcDistance, TextWriter logger)
        {
            try
            {
                Dictionary<EstimatorResultsType, IEstimatorResults> results = null;

                if (calcDistance)
                    results = CalculatePIMDistanceResults(freqs_kHz, power_dBm, phase_deg, logger);

                FrequencyResult freqResult = new FrequencyResult(DataType.PIM, PeriodogramEstimator.Settings.Zo, freqs_kHz, power_dBm, phase_deg);

                return new ReflectometerResult(results, freqResult, rtfSweepPoints); 
            }
            catch (Exception e)
            {
                return new ReflectometerResult(e);
            }
        }

        /// <summary>
        /// Runs Prony (only if enabled), then modified covariance, then periodogram. Prony and
        /// covariance failures are only logged, and their key is absent from the dictionary. A
        /// periodogram failure is rethrown, so the whole call fails.
        /// </summary>
        private Dictionary<EstimatorResultsType, IEstimatorResults> CalculatePIMDistanceResults(IList<double> freqs_kHz, IList<double> power_dBm, IList<double> phase_deg, TextWriter logger)
        {
            Dictionary<EstimatorResultsType, IEstimatorResults> results = new Dictionary<EstimatorResultsType, IEstimatorResults>();
            
            if (m_calcProny)
            {
                try
                {
                    // The data type is set before each estimate because the same estimators serve
                    // both PIM and return-loss data.
                    PronyEstimator.Settings.MeasDataType = DataType.PIM;
                    results[EstimatorResultsType.Prony] = PronyEstimator.GetRangeProfile(freqs_kHz, power_dBm, phase_deg);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.WriteLine("Prony Exception: {0}", ex.Message);
                }
            }

            //modified covariance (same interface as periodogram estimator)
            try
            {
                ModifiedCovarianceEstimator.Settings.MeasDataType = DataType.PIM;
                // The zero-pad factor is recomputed for this frequency list and the configured
                // maximum distance step before every estimate.
                ModifiedCovarianceEstimator.Settings.SetOptimalZeroPadFactor(freqs_kHz, m_rtf.Configuration.Reflectometer.MaxDistStep_m);
                results[EstimatorResultsType.ModifiedCovariance] = ModifiedCovarianceEstimator.GetRangeProfile(freqs_kHz, power_dBm, phase_deg);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.WriteLine("ModifiedCovariance  Exception: {0}", ex.Message);
                // The full exception, including its stack trace, goes to the console; the logger
                // gets only the message.
                Console.WriteLine("ModifiedCovariance Exception: {0}", ex);
            }
            
            // measured periodogram estimate
            try
            {
                PeriodogramEstimator.Settings.MeasDataType = DataType.PIM;
                PeriodogramEstimator.Settings.SetOptimalZeroPadFactor(freqs_kHz, m_rtf.Configuration.Reflectometer.MaxDistStep_m);
                results[EstimatorResultsType.Periodogram] = PeriodogramEstimator.GetRangeProfile(freqs_kHz, power_dBm, phase_deg);

                return results;
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.WriteLine("Periodogram Exception: {0}", ex.Message);
                Console.WriteLine("Periodogram Exception: {0}", ex);

                // Rethrown so ProcessPIMSweepResults turns it into an error result.
                throw;
            }
        }

        public ReflectometerResult ProcessRLSweepResults(IList<double> freqs_kHz, IList<ComplexNumber> complexValues, 
            List<RtfSweepPoint> rtfSweepPoints, bool calcDistance)
        {
            // Same as the overload below, with no logger.
            return ProcessRLSweepResults(freqs_kHz, complexValues, rtfSweepPoints, calcDistance, null);
        }

        public ReflectometerResult ProcessRLSweepResults(IList<double> freqs_kHz, IList<ComplexNumber> complexValues, 
            List<RtfSweepPoint> rtfSweepPoints, bool calcDistance, TextWriter logger)
        {
            try
            {
                Dictionary<EstimatorResultsType, IEstimatorResults> results = null;

                if (calcDistance)
                    results = CalculateRLDistanceResults(freqs_kHz, complexValues, logger);

                // Return-loss conversion, but the Zo still comes from the periodogram settings, as
                // in the PIM path.
                FrequencyResult freqResult = new FrequencyResult(DataType.RETURN_LOSS, PeriodogramEstimator.Settings.Zo, freqs_kHz, complexValues);

                return new ReflectometerResult(results, freqResult, rtfSweepPoints); 
            }
            catch (Exception e)
            {
                return new ReflectometerResult(e);
            }
        }

        /// <summary>
        /// Same order and failure rules as the PIM version, but uses complex input and the
        /// return-loss data type.
        /// </summary>
        private Dictionary<EstimatorResultsType, IEstimatorResults> CalculateRLDistanceResults(IList<double> freqs_kHz, IList<ComplexNumber> complexValues, TextWriter logger)
        {
            Dictionary<EstimatorResultsType, IEstimatorResults> results = new Dictionary<EstimatorResultsType, IEstimatorResults>();

            if (m_calcProny)
            {
                try
                {
                    PronyEstimator.Settings.MeasDataType = DataType.RETURN_LOSS;
                    results[EstimatorResultsType.Prony] = PronyEstimator.GetRangeProfile(freqs_kHz, complexValues);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.WriteLine("Prony Exception: {0}", ex.Message);
                }
            }

            //modified covariance (same interface as periodogram estimator)
            try
            {
                ModifiedCovarianceEstimator.Settings.MeasDataType = DataType.RETURN_LOSS;
                ModifiedCovarianceEstimator.Settings.SetOptimalZeroPadFactor(freqs_kHz, m_rtf.Configuration.Reflectometer.MaxDistStep_m);
                results[EstimatorResultsType.ModifiedCovariance] = ModifiedCovarianceEstimator.GetRangeProfile(freqs_kHz, complexValues);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.WriteLine("MCov Exception: {0}", ex.Message);
            }
            
            // measured periodogram estimate
            try
            {
                PeriodogramEstimator.Settings.MeasDataType = DataType.RETURN_LOSS;
                PeriodogramEstimator.Settings.SetOptimalZeroPadFactor(freqs_kHz, m_rtf.Configuration.Reflectometer.MaxDistStep_m);
                results[EstimatorResultsType.Periodogram] = PeriodogramEstimator.GetRangeProfile(freqs_kHz, complexValues);

                return results;
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.WriteLine("Reflectometer Exception: {0}", ex.Message);
                // Rethrown so ProcessRLSweepResults captures it; in Sweep the logger is the log
                // file, so the message is written there first.
                throw;
            }
        }

        /// <summary>
        /// 150 × 1000 expresses half the speed of light so the result is in kHz: range 100 m and
        /// velocity factor 0.8 give 150 × 0.8 / 100 × 1000 = 1200 kHz. A zero range gives infinity.
        /// </summary>
        public double CalculateFrequencyStep_kHz(double range_m, double velocityFactor)
        {
            return 150.0 * velocityFactor / range_m * 1000.0;
        }

        public void StartSinglePointSweep(double frequency_kHz)
        {
            // Start equals end, so Sweep adds a single frequency and never steps by the zero step
            // given here; distance calculation is off.
            StartSweep(new Gardezo.Platform.Range(frequency_kHz, frequency_kHz), 0, 1.0, false);
        }

        // Asynchronous Frequency Sweep
        public void StartSweep(Gardezo.Platform.Range freqRange_kHz, double freqStep_kHz, double velocityFactor, bool calcDistance)
        {
            // Single pass using the internal synth.
            StartSweep(freqRange_kHz, freqStep_kHz, velocityFactor, calcDistance, false, true);
        }

        public void StartSweep(Gardezo.Platform.Range freqRange_kHz, double freqStep_kHz, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth)
        {
            // Peak interpolation and Prony are off.
            StartSweep(freqRange_kHz, freqStep_kHz, velocityFactor, calcDistance, continuous, internalSynth, false, false);
        }

        public void StartSweep(Gardezo.Platform.Range freqRange_kHz, double freqStep_kHz, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny)
        {
            // Settings below are changed only after this check, so a rejected call leaves the
            // running sweep's estimators untouched.
            if (m_sweeping)
                throw new InvalidOperationException("Cannot start sweep if there is already one in progress.");

            PeriodogramEstimator.Settings.VelocityFactor = velocityFactor;
            ModifiedCovarianceEstimator.Settings.VelocityFactor = velocityFactor;
            PronyEstimator.Settings.VelocityFactor = velocityFactor;
            m_calcProny = calcProny;

            // Only the periodogram and covariance estimators take this setting.
            PeriodogramEstimator.Settings.InterpolatePeaks = interpolatePeaks;
            ModifiedCovarianceEstimator.Settings.InterpolatePeaks = interpolatePeaks;

            //begin a new sweep
            m_sweeping = true;
            // Wraps to 0 instead of overflowing.
            m_sweepNumber = m_sweepNumber == int.MaxValue ? 0 : m_sweepNumber + 1;
            m_cancelled = false;
            // Returns at once; all results come back through the events raised on the new thread.
            new Thread(new ThreadStart(() => Sweep(m_sweepNumber, freqRange_kHz, freqStep_kHz, calcDistance, continuous, internalSynth))).Start();
        }

        public void StopSweep()
        {
            // Stops the point loop before the next point, and no Result is raised for the
            // interrupted pass.
            m_cancelled = true;
        }

        /// <summary>
        /// Measures every frequency in the range, repeating when continuous, then restores the
        /// device and raises Stopped with the cancel flag and any failure.
        /// </summary>
        private void Sweep(int sweepNumber, Gardezo.Platform.Range freqRange_kHz, double freqStep_kHz, bool calcDistance, bool continuous, bool internalSynth)
        {
            StreamWriter logFile = null;

            List<double> freqs_kHz = new List<double>();

            if (freqRange_kHz.Start == freqRange_kHz.End)
            {
                freqs_kHz.Add(freqRange_kHz.Start);
            }
            else
            {
                // Frequencies go from start upward by the step while they stay at or below the
                // end; for example 1000 to 1010 with step 5 gives 1000, 1005 and 1010.
                for (double freq = freqRange_kHz.Start; freq <= freqRange_kHz.End; freq += freqStep_kHz)
                {
                    freqs_kHz.Add(freq);
                }
            }

            // Raised before the device is configured or the log is opened.
            OnStarted(freqRange_kHz);

            // this design assumes that when we send a command to the server that includes a frequency parameter,
            // we wait for it to retune before we proceed to collecting data at that frequency

            bool modeControl = m_rtf.Receiver.ModeControl;
            // The previous value is saved above and restored at the end, even after a failure.
            m_rtf.Receiver.ModeControl = true;

            int numPoints = freqs_kHz.Count;
            Exception eventException = null;
            try
            {
                // A log left read-only by an earlier sweep gets normal attributes back so
                // FileMode.Create can overwrite it.
                if (!string.IsNullOrEmpty(m_logFileName))
                {
                    if (File.Exists(m_logFileName))
                    {
                        FileInfo file = new FileInfo(m_logFileName);
                        file.Attributes = FileAttributes.Normal;
                    }

                    // Lines end with CRLF whatever the platform default is.
                    logFile = new StreamWriter(new FileStream(m_logFileName, FileMode.Create)) { NewLine = "\r\n" };

                    logFile.WriteLine("Reflectometer Sweep Raw Values: {0} ({1} C)", DateTime.Now, m_rtf.Info.Temperature);
                    logFile.WriteLine("Freq (kHz)\tMode\tReal\tImag\tRaw Pri Rx\tRaw Ref Rx\tRaw Phase\tPri Rx (dBm)\tRef Rx (dBm)\tPhase (deg)");
                }

                // do this once, to agc both Rx channels
                ushort averaging = m_rtf.Configuration.Reflectometer.Averaging;
                // Averaging is taken once from configuration and reused for each SetSweepPoint
                // call.
                m_rtf.Receiver.Averaging = averaging;

                // Puts the device in RL_1 mode and drives synth 0 at the configured LO power.
                m_rtf.Mode = RtfMode.RL_1;
                m_rtf.Synth[0].Mode = SynthMode.Enabled;
                m_rtf.Synth[0].Power_dBm = m_rtf.Configuration.Reflectometer.LOPower_dBm;

                // With the internal synth, the RL synth is enabled at the configured power;
                // otherwise it is turned off and only the receiver is retuned for each point.
                if (internalSynth)
                {
                    m_rtf.Synth[Synth.Type.RL].Mode = SynthMode.Enabled;
                    m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Reflectometer.RLPower_dBm;
                }
                else
                {
                    m_rtf.Synth[Synth.Type.RL].Mode = SynthMode.Off;
                }

                // In continuous mode, the whole list is measured again until cancelled; each pass
                // gets fresh lists but keeps the same sweep number.
                do
                {
                    List<RtfSweepPoint> sweepPointsData = new List<RtfSweepPoint>();
                    List<ComplexNumber> cnValues = new List<ComplexNumber>();

                    int completedPoints = 0;
                    // A cancel stops the loop before the next point.
                    for (int i = 0; i < freqs_kHz.Count && !m_cancelled; i++)
                    {
                        double freq_kHz = freqs_kHz[i];

                        // The internal synth is tuned with the averaging value; an external source
                        // only needs the receiver frequency, rounded to whole kHz (1234.6 becomes
                        // 1235).
                        if (internalSynth)
                        {
                            m_rtf.SetSweepPoint(freq_kHz, averaging);
                        }
                        else
                        {
                            m_rtf.Synth[0].RxFrequency_kHz = (uint)Math.Round(freq_kHz);
                        }

                        // get the power levels (notification of sweep.response)
                        ReceiverInfo info = m_rtf.Receiver.GetInfo(500);

                        // A missing reading aborts the sweep, including all later continuous
                        // passes.
                        if (info.PowerPrimary_dBm == null || info.PowerReference_dBm == null || info.Phase_deg == null)
                            throw new CoreException("Cannot sweep until all calibrations are loaded.");

                        // The port's calibration turns the raw primary and reference powers and
                        // the phase into a complex reflection coefficient.
                        ComplexNumber reflectionCoefficient = m_rtf.Calibration.Reflectometer[m_rtf.Port].GetComplexValue(
                            freq_kHz, info.PowerPrimary_dBm.Value, info.PowerReference_dBm.Value, info.Phase_deg.Value, info.Mode);

                        ReflectionCoefficient refCo = new ReflectionCoefficient(reflectionCoefficient);

                        // Keeps both the raw readings and the calibrated magnitude and phase for
                        // each point; these are returned with the result.
                        sweepPointsData.Add(new RtfSweepPoint()
                        {
                            Frequency_kHz = freq_kHz,
                            Mode = info.Mode,
                            PrimaryPower_dBm = info.PowerPrimary_dBm.Value,
                            ReferencePower_dBm = info.PowerReference_dBm.Value,
                            Phase_deg = info.Phase_deg.Value,
                            RefCoMagnitude_dB = refCo.Magnitude_dB,
                            RefCoPhase_deg = refCo.Phase_deg
                        });

                        if (logFile != null)
                            logFile.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}", freq_kHz, info.Mode, reflectionCoefficient.Real, reflectionCoefficient.Imag,
                                info.RssiPrimary, info.RssiReference, info.VPhase, info.PowerPrimary_dBm, info.PowerReference_dBm, info.Phase_deg);

                        // The reference-range check runs after the point is logged, so an
                        // out-of-range reading is still in the log file when the sweep aborts.
                        Gardezo.Platform.Range refRange_dBm = m_rtf.Configuration.Reflectometer.RLReferenceRange_dBm;
                        double reading = info.PowerReference_dBm.Value;
                        if (!refRange_dBm.Contains(reading))
                        {
                            throw new CoreException(string.Format("RTF RL reference ({0} dBm) is out of range ({1} to {2} dBm)", reading, refRange_dBm.Start, refRange_dBm.End));
                        }

                        cnValues.Add(reflectionCoefficient);

                        completedPoints++;

                        // Integer division: 1 point done of 3 gives 33, and the last point gives
                        // 100.
                        OnProgress(new ReflectometerProgress(sweepNumber, ((completedPoints) * 100) / numPoints, "Reflectometer sweeping", freq_kHz, (i+1 < freqs_kHz.Count) ? freqs_kHz[i + 1] : -1));
                    }

                    // exit early to avoid an unnecessary time-consuming parse of the measurements
                    if (!m_cancelled)
                    {
                        // The log file serves as the estimator logger, so estimator failures
                        // appear in it.
                        ReflectometerResult result = ProcessRLSweepResults(freqs_kHz, cnValues, sweepPointsData, calcDistance, logFile);
                        // Replaces the -1 set by the result's constructor.
                        result.SweepNumber = sweepNumber;
                        if (logFile != null)
                        {
                            // If the result holds an exception, reading its Results here rethrows
                            // it, and the catch below logs it and raises the error result.
                            LogReflectometerResult(logFile, result);
                            logFile.Flush();
                        }
                        
                        OnResult(result);
                    }
                } while (continuous && !m_cancelled);
            }
            catch (Exception ex)
            {
                // Any failure ends the sweep and all continuous passes; it is logged, raised as an
                // error result with the sweep number, and kept for Stopped.
                if (logFile != null)
                {
                    logFile.WriteLine("Fail: {0}", ex.Message);
                    logFile.Flush();
                }
                OnResult(new ReflectometerResult(sweepNumber, ex));
                eventException = ex;
            }

            try
            {
                // Returns the device to the Rx configuration whether the sweep succeeded, failed
                // or was cancelled; errors here are ignored.
                m_rtf.Mode = RtfMode.Default;
                m_rtf.Synth[0].Mode = SynthMode.Off;
                m_rtf.Synth[Synth.Type.RL].Mode = SynthMode.Off;
                m_rtf.Receiver.Averaging = m_rtf.Configuration.Rx.Averaging;
                m_rtf.Synth[0].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
                m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Rx.RLPower_dBm;
            }
            catch
            {
                // not a hard failure
            }

            if (logFile != null)
            {
                // Marked read-only after closing; the next sweep clears this before overwriting
                // the file.
                logFile.Close();

                // save the log file for analysis (i.e. for debugging)
                if (File.Exists(m_logFileName))
                {
                    FileInfo file = new FileInfo(m_logFileName);
                    file.Attributes = FileAttributes.ReadOnly;
                }
            }

            try
            {
                // Errors while restoring the previous mode-control value are ignored.
                m_rtf.Receiver.ModeControl = modeControl;
            }
            catch
            {
            }
            // Cleared before Stopped is raised, so a Stopped handler can start a new sweep.
            m_sweeping = false;
            // The cancel flag and any sweep failure are passed to the handlers.
            OnStopped(new StoppedEventArgs(m_cancelled, eventException));
        }

        private void OnStarted(Gardezo.Platform.Range freqs_kHz)
        {
            // Each raise helper does nothing when no handler is attached.
            if (Started != null)
                Started(this, freqs_kHz);
        }

        private void OnProgress(ReflectometerProgress progress)
        {
            if (Progress != null)
                Progress(this, progress);
        }

        private void OnResult(ReflectometerResult result)
        {
            if (Result != null)
                Result(this, result);
        }

        private void OnStopped(StoppedEventArgs e)
        {
            if (Stopped != null)
                Stopped(this, e);
        }

        /// <summary>
        /// Writes each estimator's distance profile after the raw values; nothing is written when
        /// distance results are null or empty.
        /// </summary>
        private void LogReflectometerResult(StreamWriter log, ReflectometerResult result)
        {
            if (result.Results == null || result.Results.Count == 0)
                return;

            // Fixed order Periodogram, ModifiedCovariance, Prony; an estimator missing from the
            // results is skipped.
            EstimatorResultsType[] selectors = new EstimatorResultsType[] { 
                EstimatorResultsType.Periodogram, 
                EstimatorResultsType.ModifiedCovariance, 
                EstimatorResultsType.Prony
            };

            foreach (EstimatorResultsType selector in selectors)
            {
                if (result.Results.ContainsKey(selector))
                {
                    // The "\n" string plus the CRLF NewLine leaves blank lines between sections.
                    log.WriteLine("\n");
                    log.WriteLine("{0}\nDistance (m)\tMagnitude (logMag)", selector);
                    Dictionary<double, double> distancePoints = result.Results[selector].Points; // Dictionary<double distance_m, double power_LogMag>
                    foreach (double distance in distancePoints.Keys)
                    {
                        // Distance and magnitude are written with three decimals, in the
                        // dictionary's key order.
                        log.WriteLine("{0:0.000}\t{1:0.000}", distance, distancePoints[distance]);
                    }
                }
            }
        }
    }
}
