namespace Gardezo.CaaCore;

using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;

/// <summary>
/// Base class for transmit/receive sweeps. It handles per-receiver calibration when results are
/// emitted and keeps one sweep log per receiver identifier.
/// </summary>
public abstract class CaaTransometer
{
    /// <summary>
    /// Result of one rx sweep section, keyed by frequency in kHz, or by time in ms when the data is
    /// in time mode.
    /// </summary>
    public class TransometerResult
    {
        internal TransometerResult(string identifier, double time_s, uint sweepIteration, Range sweepRange_kHz, bool complete, SortedList<double, double> results, SortedList<double, double> calibratedResults)
        {
            Identifier = identifier;
            Time_s = time_s;
            SweepIteration = sweepIteration;
            SweepRange_kHz = sweepRange_kHz;
            Complete = complete;
            CalibratedResults = calibratedResults;
            Results = results;
        }

        public string Identifier { get; private set; }
        /// <summary>
        /// This time is in terms of transmitter
        /// </summary>
        public double Time_s { get; private set; }
        public uint SweepIteration { get; private set; }
        public Range SweepRange_kHz { get; private set; }
        public bool Complete { get; private set; }

        /// <summary>
        /// Units are dBm
        /// </summary>
        public SortedList<double, double> Results { get; private set; }
        /// <summary>
        /// Calibrated units are dB. Could contain extra NaN values when RX switching.
        /// </summary>
        public SortedList<double, double> CalibratedResults { get; private set; }
    }

    protected Caa m_caa;
    protected Dictionary<string, Logger> m_loggers = new Dictionary<string, Logger>();
    protected string m_logFileExtension = "log";
    protected bool m_sweepLogOpened = false;   // Is log open

    public CaaTransometer(Caa caa)
    {
        m_caa = caa;
        LogFileName = "Transometer";
    }

    public string LogFileName { get; set; }

    /// <summary>
    /// Prepare the Transometer for a Tx/Rx sweep
    /// </summary>
    /// <param name="continuous">True for continuous mode (0: repetitions within a sweep)</param>
    /// <param name="range_kHz">Sweep Range</param>
    /// <param name="rxCaas">Rx side caa list. Switching is enabled if there is more than 1.</param>
    /// <param name="numPoints">Number of points in the sweep range. Ignored if <c>range_kHz.Step</c> is non-zero (more preferred). If zero, sweep in steps of the max RSA step-size between all receivers.</param>
    public void SetupMeasurementSweep(bool continuous, Range range_kHz, IList<Caa> rxCaas, int numPoints = 0)
    {
        SetupMeasurementSweep(continuous, range_kHz, rxCaas, -43, -40, numPoints);
    }

    /// <summary>
    /// Prepare the Transometer for a Tx/Rx sweep
    /// </summary>
    /// <param name="continuous">True for continuous mode (0: repetitions within a sweep)</param>
    /// <param name="range_kHz">Sweep Range</param>
    /// <param name="rxCaas">Rx side caa list. Switching is enabled if there is more than 1.</param>
    /// <param name="rxHighThreshold_dBm">Phantom Rx Switch high threshold</param>
    /// <param name="rxLowThreshold_dBm">Phantom Rx Switch low threshold</param>
    /// <param name="numPoints">Number of points in the sweep range. Ignored if <c>range_kHz.Step</c> is non-zero (more preferred). If zero, sweep in steps of the max RSA step-size between all receivers.</param>
    public void SetupMeasurementSweep(bool continuous, Range range_kHz, IList<Caa> rxCaas, double rxHighThreshold_dBm, double rxLowThreshold_dBm, int numPoints = 0)
    {
        // Either numPoints or range_kHz.Step must be given. The step is then raised to the largest
        // minimum step among the receivers.
        m_rxCaas = rxCaas;
        double step_kHz = range_kHz.Step;
        if (step_kHz == 0)
        {
            if (numPoints == 0)
            {
                throw new ArgumentException("Either number of points or range step must be specified.");
            }
            // For example, 5 points over a 100 kHz span gives a step of 25 kHz.
            step_kHz = numPoints == 1 ? 0 : range_kHz.Span / (numPoints - 1);
        }

        // numPoints == 1 forces the step to 0 even when a non-zero Step was passed in. Max()
        // throws if rxCaas is empty.
        step_kHz = numPoints == 1 ? 0 : Math.Max(m_rxCaas.Select(caa => caa.MinimumStepSize_kHz).Max(), step_kHz);
        SweepRange_kHz = new Range(range_kHz) { Step = step_kHz };
        RxHighThreshold_dBm = rxHighThreshold_dBm;
        RxLowThreshold_dBm = rxLowThreshold_dBm;
        m_continuous = continuous;
    }

    public Range SweepRange_kHz { get; private set; }
    public double RxHighThreshold_dBm { get; private set; }
    public double RxLowThreshold_dBm { get; private set; }

    public abstract IObservable<TransometerResult> Sweep(CancellationToken cancellationToken);

    protected IList<Caa> m_rxCaas;
    protected bool m_continuous;
    protected uint m_sweepIteration;
    protected int m_timeIndex;
    protected List<double> m_txDataProcessed;
    protected Dictionary<double, bool> m_txDataOutOfSync;
    protected Dictionary<double, double?> m_forwardPower;
    protected Dictionary<string, Queue<SweepData>> m_rxDataQueue;
    protected Queue<SweepData> m_txDataQueue;

    protected void FireResult(SweepData data, IObserver<TransometerResult> obs)
    {
        SortedList<double, double> results = new SortedList<double, double>();
        SortedList<double, double> calibratedResults = new SortedList<double, double>();
        // In time mode, all points share the first frequency, and the keys are times.
        List<double> keys = data.TimeMode ? data.Times_ms : data.Frequencies_kHz;
        for (int i = 0; i < keys.Count; ++i)
        {
            double freq_kHz = (data.TimeMode ? data.Frequencies_kHz[0] : data.Frequencies_kHz[i]);
            // SortedList.Add throws on a duplicate key.
            results.Add(keys[i], data.RawValues[i][0]);
            // A calibrated entry is added only where the calibrated row exists and is not null.
            // Because of this, calibratedResults can have fewer points than results.
            if (data.CalibratedValues.Count > i && data.CalibratedValues[i] != null)
            {
                double calValue = data.CalibratedValues[i][0];
                TransometerData.Receiver rxCalibrationData = m_caa.TransometerCalibration.GetOrAddReceiver(data.Identifier);
                // The receiver offset is subtracted only when its calibration is both valid and
                // has status Valid; otherwise the calibrated value is used as is.
                if (rxCalibrationData.IsValid && rxCalibrationData.Status == CalStatus.Valid)
                    calValue -= rxCalibrationData.GetPoint(freq_kHz);
                calibratedResults.Add(keys[i], calValue);
            }
        }
        // The start time is converted from ms to s.
        obs.OnNext(new TransometerResult(data.Identifier, (double)data.SweepDataStart_ms / 1000.0, data.SweepIteration, SweepRange_kHz, data.Complete, results, calibratedResults));
    }

    protected void OpenSweepLog(string identifier)
    {
        // Logging is turned off when no log path is configured.
        if (string.IsNullOrWhiteSpace(CaaResources.LOG_PATH))
        {
            return;
        }

        try
        {
            // Any log already open for this identifier is closed first, so reopening does not leak
            // a writer.
            CloseSweepLog(identifier);
            string path = Path.Combine(CaaResources.LOG_PATH, $"{LogFileName}_{identifier}.{m_logFileExtension}");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is overwritten on open, because StreamWriter(path) does not append.
            m_loggers[identifier] = new Logger(new StreamWriter(path), true);

            m_loggers[identifier].Log("Transometer Sweep Log");
            m_loggers[identifier].Log("Date: " + DateTime.Now.ToString());
            m_loggers[identifier].Log(string.Join("\t", new string[] {
            "Freq (kHz)", "Rx Raw", "Rx (dBm)", "Fwd Power (dBm)",
            }));
        }
        catch (Exception ex)
        {
            Log("OpenSweepLog: " + ex.ToString());
        }
    }

    protected void LogMeasurement(string identifier, double freq_kHz, double rxRawValue, double rxPower_dBm, double? fwdPower_dBm)
    {
        // Returns quietly when no log is open for this identifier, including one that has already
        // been closed, which leaves a null entry.
        if (m_loggers == null || m_loggers.Count == 0 || !m_loggers.ContainsKey(identifier) || m_loggers[identifier] == null)
        {
            return;
        }

        try
        {
            // Columns match the header. A missing forward power is written as NaN.
            m_loggers[identifier].Log(string.Join("\t", new double[] {
                freq_kHz, rxRawValue, rxPower_dBm, fwdPower_dBm ?? Double.NaN,
            }));
        }
        catch (Exception ex)
        {
            Log("LogMeasurement: " + ex.ToString());
        }
    }

    protected void CloseSweepLog(string identifier)
    {
        try
        {
            if (m_loggers.ContainsKey(identifier) && m_loggers[identifier] != null)
            {
                m_loggers[identifier].Stream.Close();
                // The entry is kept as null rather than removed; LogMeasurement treats null as
                // closed.
                m_loggers[identifier] = null;
            }
        }
        catch (Exception ex)
        {
            Log("CloseSweepLog: " + ex.ToString());
        }
    }

    protected void Log(string message, params object[] args)
    {
        Console.WriteLine(string.Format($"[{GetType().Name}] {message}", args));
    }
}
