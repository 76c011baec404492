/*
 * Runs one measurement sweep at a time, point by point. StartSweep checks the sweep, resets the
 * per-sweep state, sends the first point through SetFrequencies and arms a per-point timeout. Each
 * SweepInfo report on the L1 core queue is checked for alarms, averaged, and when enough samples
 * are in, turned into typed event args that are queued as an application message; then the next
 * point is set or the sweep is stopped. OnApplicationMessage later takes those messages off the
 * application queue, raises the public events, and for DTP measurement sweeps turns the stored RTF
 * readings into reflectometer results. The timer callback, the queue handlers and public callers
 * share the sweep state under m_lock; StopSweep moves to Waiting, and an L0 MeasurementInfo
 * message moves it to Stopped and signals the wait event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;
using Gardezo.RTFCore;

namespace Gardezo.IqaCore.Sweeping
{    
    /// <summary>
    /// Holds one Iqa and an optional RTF for its whole life. The constructor is internal, so
    /// instances come only from inside this assembly. At most one sweep runs at a time; StartSweep
    /// throws while Running is true.
    /// </summary>
    public class Sweeper
    {
        /// <summary>
        /// Reason appended to the point-timeout message. Each SweepInfo taken while Sweeping clears
        /// it, and a report that is skipped without failing the sweep sets it. A later timeout
        /// therefore names the last skip, an empty reason if the last report passed, or "Unknown"
        /// if no report has been handled since construction.
        /// </summary>
        private string m_error = "Unknown";

        /// <summary>
        /// Sweeping and Fixing both count as Running. SetFrequencies sets Fixing while it steps a
        /// transmitter synth and Sweeping when it is done. StopSweep sets Waiting, and a
        /// MeasurementInfo message turns Waiting into Stopped.
        /// </summary>
        public enum SweepState 
        {
            Sweeping,
            Fixing,
            Waiting,
            Stopped
        }
        private SweepState m_state = SweepState.Stopped;
        /// <summary>
        /// Created unsignalled. SetFrequencies resets it each time a point is sent, and
        /// OnL0CoreMessage sets it on reaching Stopped, which releases StopSweep(int) waiters.
        /// </summary>
        private readonly ManualResetEvent m_stoppedResetEvent = new ManualResetEvent (false);

        private readonly Iqa m_iqa;
        private readonly RTF m_rtf;

        /// <summary>
        /// The sweep last passed to StartSweep. It stays set after the sweep stops, so Fail and
        /// OnApplicationMessage can still pick the event type from it.
        /// </summary>
        private Sweep m_sweep;
        /// <summary>
        /// Frequency of the current point: the receiver frequency for most sweeps, or the swept
        /// transmitter's frequency for a TxSweep. Reports are matched against it with exact double
        /// equality.
        /// </summary>
        private double m_sweepFrequency_kHz;
        /// <summary>
        /// Collects accepted reports for the current point and holds the sweep's AveragedSamples
        /// count. It is cleared after each point's result is built.
        /// </summary>
        private Averager m_values;

        /// <summary>
        /// Armed with PointTimeout_ms as both due time and period after each point is set, and
        /// disarmed by StopSweep. It fires OnTimeout when no point completes in time.
        /// </summary>
        private readonly Timer m_timer;  
        /// <summary>
        /// Increases by one at each start and wraps from Int32.MaxValue to 0. It is stamped on
        /// every result and error event of the sweep.
        /// </summary>
        private int m_sweepNumber;        
        /// <summary>
        /// For range sweeps this is PointCount; for point-list RxSweeps it is PointCount times
        /// Repetitions. The point whose one-based index equals it is flagged as finished.
        /// </summary>
        private int m_totalPointCount;        
        /// <summary>
        /// Zero-based position within one pass. For point-list RxSweeps it wraps to 0 at each new
        /// repetition.
        /// </summary>
        private int m_sweepPointIndex;
        /// <summary>
        /// Guards the state, counters and sweep fields across the timer thread, the message
        /// handlers and callers. Running and SweepNumber also take it; Monitor is reentrant, so
        /// calling them inside the lock is allowed.
        /// </summary>
        private readonly object m_lock = new object ();
        /// <summary>
        /// Receiver attenuator-control setting captured at construction and at each start.
        /// StopSweep, Fail and the finish path write it back, which undoes the switch-off done for
        /// DTP measurement sweeps.
        /// </summary>
        private bool m_enableAttenuatorControl;   
        
        /// <summary>
        /// One-based pass counter for point-list RxSweeps. It is set to 1 at start and advanced
        /// when the point index wraps.
        /// </summary>
        private int m_repetition;

        //DTP
        private DtpSweepInfo m_dtpSweepInfo;
        /// <summary>
        /// Holds calibrations per sweep. When a calibration run finishes, it adds its result to
        /// whichever instance is set at that time.
        /// </summary>
        private DtpCalibration m_dtpCalibration;
        /// <summary>
        /// During a calibration run this is a fresh object that collects one point per accepted
        /// reading. Otherwise it is the Calibration of the DtpSweep, which OnApplicationMessage
        /// uses to correct RTF readings.
        /// </summary>
        private DtpCalibration.DtpSweepCalibration m_dtpSweepCalibration = new DtpCalibration.DtpSweepCalibration ();
        private bool m_dtpIsCalibrating;

        /// <summary>
        /// Path used for DTP logs; a null or empty name turns logging off. Before it is
        /// overwritten, the file's attributes are set to Normal, and after it is closed they are
        /// set to ReadOnly.
        /// </summary>
        private string m_logFileName;
        /// <summary>
        /// Open only during a DTP calibration run. Measurement results are written by
        /// OnApplicationMessage through a separate writer on the same path.
        /// </summary>
        private StreamWriter m_log;

        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }

        public Sweep CurrentSweep
        {
            get { return m_sweep;  }
        } 
       
        /// <summary>
        /// Raised for SweepInfo messages that reach the application queue, on the thread that
        /// dispatches that queue.
        /// </summary>
        public delegate void InfoEventHandler (Sweeper sweeper, SweepInfo info);

        public event InfoEventHandler Info;
        /// <summary>
        /// Result, DtpResult and DtpCalibrationResult are raised only from OnApplicationMessage, so
        /// they fire after the queue hands back what this class queued. MeasurementChanged fires
        /// directly from StartSweep and from the point advance while m_lock is held.
        /// </summary>
        public event EventHandler<SweepEventArgs> Result;
        public event EventHandler<DtpSweepEventArgs> DtpResult;
        public event EventHandler<DtpCalibrationEventArgs> DtpCalibrationResult;
        public event EventHandler<EventArgs<Measurement>> MeasurementChanged;

        /// <summary>
        /// Subscribes to the three message-queue events for the Iqa's lifetime and creates the
        /// timer disarmed. OnTimeout does not use the timer's state object.
        /// </summary>
        internal Sweeper (Iqa iqa, RTF rtf)
        {
            m_iqa       = iqa;
            m_rtf       = rtf;
            m_dtpCalibration = new DtpCalibration ();
            m_iqa.MessageQueue.L0CoreMessage += new MessageQueue.MessageEventHandler (OnL0CoreMessage);
            m_iqa.MessageQueue.L1CoreMessage += new MessageQueue.MessageEventHandler (OnL1CoreMessage);
            m_iqa.MessageQueue.ApplicationMessage += new MessageQueue.MessageEventHandler (OnApplicationMessage);      
            m_timer    = new Timer (OnTimeout, m_iqa, Timeout.Infinite, Timeout.Infinite);  
            m_enableAttenuatorControl = m_iqa.Receiver.AttenuatorControlEnabled;
        }

        public Iqa IQA
        {
            get { return m_iqa; }
        }

        public bool Running 
        {
            // Waiting does not count as running, so once StopSweep has been called a new sweep can
            // start before the hardware confirms the stop.
            get { lock (m_lock) { return m_state == SweepState.Sweeping || m_state == SweepState.Fixing; } }
        }

        public int SweepNumber 
        {
            get { lock (m_lock) { return m_sweepNumber; } }
        }

        public DtpCalibration DtpCalibration 
        {
            get { return m_dtpCalibration; }
            set { m_dtpCalibration = value; }
        }

        /// <summary>
        /// Builds candidates from the configured Tx1 transmitter bands, the receiver bands and the
        /// synth frequency resolution.
        /// </summary>
        public List<PimSweep> GetSweeps (Measurement measurement, double rxStep_kHz)
        {
            Configuration configuration = m_iqa.Configuration;

            return GetSweeps (
                measurement, 
                configuration.Synth.FrequencyResolution_kHz,
                configuration.Tx.LowBand_kHz[TransmitterID.Tx1],
                configuration.Tx.HighBand_kHz[TransmitterID.Tx1],
                configuration.Rx.LowBand_kHz,
                configuration.Rx.HighBand_kHz,
                rxStep_kHz
            );
        }

        /// <summary>
        /// Lists the PimSweep combinations for the given bands. The list is filled only when the
        /// configured Tx1 and Tx2 bands are identical; otherwise it is returned empty. The
        /// band-equality check reads the configuration, not the txLow and txHigh arguments. A
        /// combination that fails PimSweep construction is left out, so the list can be shorter
        /// than the counts below, or empty.
        /// </summary>
        public List<PimSweep> GetSweeps 
        (
            Measurement measurement,             
            double      frequencyResolution_kHz,
            Range       txLow,
            Range       txHigh,
            Range       rxLow,
            Range       rxHigh,
            double      rxStep_kHz            
        )
        {
            List<PimSweep> sweeps = new List<PimSweep> ();

            if (
                m_iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Equals (m_iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2]) &&  
                m_iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Equals (m_iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2])
            )
            {

                // With both transmit bands present, each non-empty receive band gets four sweeps:
                // fixed at the low band's start sweeping the high band, fixed at the low band's
                // start sweeping the low band, fixed at the high band's end sweeping the low band,
                // and fixed at the high band's end sweeping the high band.
                if (!txLow.IsEmpty && !txHigh.IsEmpty)
                {
                    if (!rxLow.IsEmpty)
                    {                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txHigh, rxLow, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txLow, rxLow, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txLow, rxLow, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txHigh, rxLow, rxStep_kHz);
                    }
                    if (!rxHigh.IsEmpty)
                    {
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txHigh, rxHigh, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txLow, rxHigh, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txLow, rxHigh, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txHigh, rxHigh, rxStep_kHz);
                    }
                }
                else if (!txLow.IsEmpty)  //Low band measurements - can consist of two sweeps per rx band
                {
                    if (!rxLow.IsEmpty)
                    {
                        // With one transmit band, each non-empty receive band gets two sweeps
                        // inside that band, one fixed at each end.
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txLow, rxLow, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.End, txLow, rxLow, rxStep_kHz);
                    }
                    if (!rxHigh.IsEmpty)
                    {
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.Start, txLow, rxHigh, rxStep_kHz);                        
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txLow.End, txLow, rxHigh, rxStep_kHz);
                    }
                }
                else if (!txHigh.IsEmpty) //High band measurements - can consist of two sweeps per rx band
                {
                    if (!rxLow.IsEmpty)
                    {
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.Start, txHigh, rxLow, rxStep_kHz);                            
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txHigh, rxLow, rxStep_kHz);
                    }
                    if (!rxHigh.IsEmpty)
                    {
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.Start, txHigh, rxHigh, rxStep_kHz);                
                        AddSweepIfValid (sweeps, measurement, frequencyResolution_kHz, txHigh.End, txHigh, rxHigh, rxStep_kHz);
                    }
                }
            }
    
            return sweeps;
        }

        /// <summary>
        /// Adds one PimSweep for a fixed transmitter frequency and a swept transmitter range. The
        /// transmitter that sweeps is chosen by where the fixed frequency sits.
        /// </summary>
        private void AddSweepIfValid (
            List<PimSweep> sweeps,             
            Measurement measurement, 
            double frequencyResolution_kHz, 
            double txFixed_kHz, 
            Range txRange_kHz, 
            Range rxRange_kHz, 
            double rxStep_kHz)
        {
            // If the fixed frequency is at or above the range's end, Tx1 sweeps; otherwise Tx2
            // sweeps. SetFrequencies later drives the other transmitter at the fixed frequency.
            // Example: fixed at txHigh.End with range txLow gives Tx1; fixed at txLow.Start with
            // range txLow gives Tx2, as long as the range's start is below its end.
            TransmitterID txSweepId = txFixed_kHz >= txRange_kHz.End ? TransmitterID.Tx1 : TransmitterID.Tx2;

            try
            {                
                // An ArgumentException from the constructor drops this candidate without notice;
                // any other exception still reaches the caller.
                sweeps.Add (new PimSweep (txSweepId, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz, rxStep_kHz, rxRange_kHz));
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Runs the DTP sweep in calibrating mode. Its readings build a new per-sweep calibration,
        /// which is checked against alarm ranges point by point, instead of being corrected by
        /// dtpSweep.Calibration.
        /// </summary>
        public void StartDTPCalibration(DtpSweep dtpSweep)
        {
            StartSweep(dtpSweep, dtpIsCalibrating: true);
        }

        public void StartSweep (Sweep sweep)
        {
            StartSweep(sweep, dtpIsCalibrating: false);
        }

        /// <summary>
        /// Works in this order, all under m_lock: reject if Running; set up DTP and the RTF when
        /// needed; bump the sweep number; reset the averager; check the point list or the range;
        /// raise MeasurementChanged; open the calibration log; enable the synths; send the first
        /// point; arm the timer. A null sweep throws ArgumentNullException after m_sweep and the
        /// mode flag are already assigned.
        /// </summary>
        private void StartSweep (Sweep sweep, bool dtpIsCalibrating)
        {
            m_iqa.Logger.LogDebug($"StartSweep: {sweep}");
            lock (m_lock)
            {
                if (Running)
                    throw new InvalidOperationException("Sweeper is already running a sweep. You must stop the current sweep before starting another");

                m_sweep = sweep;
                m_dtpIsCalibrating = dtpIsCalibrating;
                // Captured before a DTP measurement sweep turns attenuator control off, so that
                // StopSweep and Fail can put it back.
                m_enableAttenuatorControl = m_iqa.Receiver.AttenuatorControlEnabled;

                if (m_sweep != null)
                {
                    // RxSweeps take the Rx settle delay from configuration and all other sweeps
                    // take the general one. A DTP measurement sweep then overrides it with 0.
                    sweep.SettleDelay = 
                        m_sweep is RxSweep ? 
                        m_iqa.Configuration.Sweep.SettleDelayRx_ms : 
                        m_iqa.Configuration.Sweep.SettleDelay_ms;

                    DtpSweep dtpSweep = m_sweep as DtpSweep;

                    if (dtpSweep != null)
                    {
                        // DTP Setup

                        if (m_rtf == null)
                            throw new InvalidOperationException("This iQA is not configured for use with an RTF module.");

                        // A calibration run starts from an empty calibration, which
                        // OnL1CoreMessage fills one point per accepted reading.
                        if (m_dtpIsCalibrating)
                        {
                            m_dtpSweepCalibration = new DtpCalibration.DtpSweepCalibration();
                        }
                        else
                        {
                            // A measurement run needs the sweep's stored calibration. It also runs
                            // with no settle delay and with receiver attenuator control off;
                            // StopSweep or Fail restores that control.
                            m_dtpSweepCalibration = dtpSweep.Calibration;
                            
                            if (m_dtpSweepCalibration == null)
                                throw new InvalidOperationException("No valid RTF calibration loaded.");
                            sweep.SettleDelay = 0;
                            m_iqa.Receiver.AttenuatorControlEnabled = false;
                        }

                        // Configure RTF for DTP
                        m_rtf.Mode = RtfMode.PIM_1;
                        // With the RTF in PIM_1 mode, the RL synth is switched off and the LO runs
                        // at the configured receive LO power. The finish and failure paths return
                        // the RTF to Default with both synths off.
                        m_rtf.Synth[RtfCore.Synth.Type.RL].Mode = SynthMode.Off;
                        m_rtf.Synth[RtfCore.Synth.Type.LO].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
                        m_rtf.Synth[RtfCore.Synth.Type.LO].Mode = SynthMode.Enabled;
                        m_rtf.Receiver.ModeControl = true;

                        // Check the transmitter powers match the powers requested by the sweep
                        foreach (TransmitterID txId in dtpSweep.TxPower_dBm.Keys)
                            if (!m_iqa.Transmitter[txId].PowerControlEnabled ||
                                m_iqa.Transmitter[txId].TargetPower_dBm != dtpSweep.TxPower_dBm[txId])
                                throw new InvalidOperationException("Transmitter power is not set correctly.");

                        // Collects one RTF reading and one averaged receiver power per point. It
                        // is queued once the last point finishes.
                        m_dtpSweepInfo = new DtpSweepInfo (m_sweepNumber, dtpSweep);
                    }
                    
                    // Wraps to 0 instead of overflowing.
                    m_sweepNumber = m_sweepNumber == Int32.MaxValue ? 0 : m_sweepNumber + 1;
                    m_values = new Averager (m_sweep.AveragedSamples);
                    m_sweepPointIndex = 0;

                    RxSweep rxSweep = m_sweep as RxSweep;

                    if (rxSweep != null && rxSweep.Points_kHz != null)
                    {
                        foreach (double frequency_kHz in rxSweep.Points_kHz)
                        {
                            // Each listed frequency must lie inside the receiver's low or high
                            // band. Otherwise the start fails with the offending frequency, before
                            // any hardware is touched.
                            if (
                                !m_iqa.Configuration.Rx.LowBand_kHz.Contains (frequency_kHz) &&
                                !m_iqa.Configuration.Rx.HighBand_kHz.Contains (frequency_kHz)
                            ) throw new ArgumentException ("Receiver frequency out of range: " + frequency_kHz + " kHz");
                        }

                        m_repetition = 1;
                        // Example: 5 listed points with 3 repetitions gives 15 points before the
                        // sweep is flagged finished.
                        m_totalPointCount = m_sweep.PointCount * rxSweep.Repetitions;                        
                        m_sweepFrequency_kHz = rxSweep.Points_kHz[m_sweepPointIndex];                        
                    }
                    else
                    {
                        // A zero step is rejected because the point advance adds Step_kHz to the
                        // frequency, so the sweep would never move.
                        if (m_sweep.Range_kHz.IsEmpty)
                            throw new ArgumentException ("Sweep range must not be empty");
                        
                        if (m_sweep.Step_kHz == 0)
                            throw new ArgumentException ("Sweep step must not be 0");

                        m_totalPointCount = m_sweep.PointCount;
                        // A negative step starts at the range's end and walks downward. For
                        // example, a range of 1800000 to 1801000 kHz with a step of -100 starts at
                        // 1801000.
                        m_sweepFrequency_kHz = m_sweep.Step_kHz > 0 ? m_sweep.Range_kHz.Start : m_sweep.Range_kHz.End;
                    }

                    PimSweep pimSweep = m_sweep as PimSweep;
                    MultiSweep multiSweep = m_sweep as MultiSweep;

                    // Raised synchronously while m_lock is held. For a MultiSweep the point index
                    // is already 0, so the first measurement is announced.
                    if (pimSweep != null)
                        OnMeasurementChanged (new EventArgs<Measurement> (pimSweep.Measurement));                    
                    else if (multiSweep != null)
                        OnMeasurementChanged (new EventArgs<Measurement> (multiSweep.Measurements[m_sweepPointIndex]));                            

                    // Only DTP calibration runs with a log name open the sweep log. Clearing the
                    // attributes lets FileMode.Create overwrite a file that an earlier run left
                    // read-only.
                    if (m_sweep is DtpSweep && m_dtpIsCalibrating && !String.IsNullOrEmpty(m_logFileName))
                    {
                        if (File.Exists(m_logFileName))
                        {
                            FileInfo logFileInfo = new FileInfo(m_logFileName);
                            logFileInfo.Attributes = FileAttributes.Normal;
                        }
                        m_log = new StreamWriter(new FileStream(m_logFileName, FileMode.Create));
                    }

                    try
                    {
                        // Both receiver LOs are switched on for every sweep type. For non-Rx
                        // sweeps both transmit synths are switched on too, before the first point
                        // is sent.
                        if (!m_iqa.Receiver.LO1.Enabled)
                            m_iqa.Receiver.LO1.Enabled = true;
                        
                        if (!m_iqa.Receiver.LO2.Enabled)
                            m_iqa.Receiver.LO2.Enabled = true;
                        
                        //SetSweepPoint may not work if synth is off so make sure it is enabled
                        if (!(sweep is RxSweep)) 
                        {
                            if (!m_iqa.Transmitter[TransmitterID.Tx1].Synth.Enabled)
                                m_iqa.Transmitter[TransmitterID.Tx1].Synth.Enabled = true; 
                            
                            if (!m_iqa.Transmitter[TransmitterID.Tx2].Synth.Enabled)
                                m_iqa.Transmitter[TransmitterID.Tx2].Synth.Enabled = true;
                        }
                        
                        SetFrequencies ();                    
                        // The countdown starts only after the first point has been sent.
                        m_timer.Change (m_iqa.Configuration.Sweep.PointTimeout_ms, m_iqa.Configuration.Sweep.PointTimeout_ms);
                    }
                    catch //On Error, Stop Sweep ... then rethrow exception.
                    {
                        // StopSweep also writes back the attenuator-control setting, which a DTP
                        // measurement sweep has already switched off by this point.
                        StopSweep ();
                        // StopSweep closes the log only once the sweep is running, which a failed
                        // start may not have reached.
                        m_log?.Close();
                        m_log = null;
                        throw;
                    }
                }
                else
                    throw new ArgumentNullException ("sweep");
            }
        }

        public void StopSweep ()
        {
            StopSweep (0);
        }

        /// <summary>
        /// Always writes back the attenuator-control setting. If no sweep is Running, which
        /// includes a sweep already Waiting, it returns true at once without waiting. Otherwise it
        /// moves to Waiting, disarms the timer, closes the log and makes it read-only, and tells
        /// the client to stop if the Iqa is open. It returns false if that client call throws.
        /// </summary>
        public bool StopSweep (int waitTimeout_ms)
        {
            lock (m_lock)
            {
                m_iqa.Receiver.AttenuatorControlEnabled = m_enableAttenuatorControl;

                if (Running)
                {
                    m_state = SweepState.Waiting;
                    // Disarming first keeps a late timeout from failing a sweep that is already
                    // stopping.
                    m_timer.Change (Timeout.Infinite, Timeout.Infinite);

                    if (m_log != null)
                    {
                        m_log.Close();
                        m_log = null;                        
                        if (File.Exists(m_logFileName))
                        {
                            FileInfo logFileInfo = new FileInfo(m_logFileName);
                            logFileInfo.Attributes = FileAttributes.ReadOnly;
                        }
                    }

                    if (m_iqa.IsOpen)
                    {
                        try
                        {
                            m_iqa.Client.StopSweep ();
                        }
                        catch { return false; }
                    }
                }
                else return true;
            }

            // The wait happens outside m_lock so that OnL0CoreMessage can take the lock and set
            // the event. A timeout of 0 skips the wait and returns true; otherwise the result says
            // whether Stopped was reached in time.
            if (waitTimeout_ms != 0) 
                return m_stoppedResetEvent.WaitOne (waitTimeout_ms, false);
            return true;
        }

        /// <summary>
        /// Runs on a timer thread when no point completes within PointTimeout_ms. It fails the
        /// sweep with the last reason kept in m_error.
        /// </summary>
        private void OnTimeout (object o)
        {
            Fail (new CoreException ("Sweep point timeout. " + m_error));
        }       

        /// <summary>
        /// Any MeasurementInfo seen while Waiting completes the stop; in other states these
        /// messages are ignored.
        /// </summary>
        private void OnL0CoreMessage(IMessage o)
        {
            if (o is MeasurementInfo)            
            {
                lock (m_lock)
                {
                    if (m_state == SweepState.Waiting)
                    {
                        m_state = SweepState.Stopped;
                        m_stoppedResetEvent.Set ();
                    }
                }
            }
        }

        /// <summary>
        /// Handles every L1 message. A FirmwareException fails the sweep only while Sweeping. Other
        /// messages that are not SweepInfo are ignored.
        /// </summary>
        private void OnL1CoreMessage (IMessage o)
        {
            if (!(o is SweepInfo))
            {
                if (o is FirmwareException)
                {
                    lock (m_lock)
                    { if (m_state == SweepState.Sweeping) Fail(o as FirmwareException); }
                }
                return; 
            }

            lock (m_lock)
            {
                // Reports that arrive in Fixing, Waiting or Stopped are dropped and do not count
                // toward averaging.
                if (m_state != SweepState.Sweeping) return;
                
                SweepInfo info = o as SweepInfo;

                if (info != null)
                {
                    {
                        m_error = "";

                        // A report for a receiver frequency other than the current point is
                        // skipped and noted in m_error. If no matching report arrives, the timeout
                        // then names both frequencies.
                        if (!(m_sweep is TxSweep) && info.RxFrequency_kHz != m_sweepFrequency_kHz)
                        {
                            m_error = $"Rx frequency not set. ({m_sweepFrequency_kHz} vs {info.RxFrequency_kHz})";
                            return;
                        }

                        if (!(m_sweep is TxSweep))
                        {
                            // A missing receiver calibration fails the sweep. An attenuator change
                            // or power resampling only skips the report, so the point waits for a
                            // later one.
                            if ((info.AlarmFlags & SweepAlarmId.RxPowerNotCalibrated) != 0)
                            {
                                Fail(new InvalidOperationException("No Rx Calibration value available for sweep point."));
                                return;
                            }
                            else if ((info.AlarmFlags & SweepAlarmId.RxAttenuatorChanging) != 0)
                            {
                                m_error = "Rx attenuator changing.";
                                return;
                            }
                            else if ((info.AlarmFlags & SweepAlarmId.RxPowerResampling) != 0)
                            {
                                m_error = "Rx power resampling.";
                                return;
                            }
                        }

                        // Transmitter alarms are checked for every sweep except a plain RxSweep;
                        // MultiSweeps are checked.
                        if (
                            !(m_sweep is RxSweep) || 
                            m_sweep is MultiSweep)
                        {
                            if ((info.AlarmFlags & SweepAlarmId.TxPowerNotCalibrated) != 0)
                            {
                                Fail(new InvalidOperationException("Tx power not calibrated."));
                                return;
                            }
                            else if ((info.AlarmFlags & SweepAlarmId.TxPowerOutOfRange) != 0)
                            {
                                m_error = "Tx power out of range.";
                                return;
                            }
                        }

                        // A report where either transmitter's power is not OK is skipped for every
                        // sweep type, and m_error is not updated.
                        if (!(info.TxPowerOK[TransmitterID.Tx1] && info.TxPowerOK[TransmitterID.Tx2])) 
                        {
                            return;
                        }

                        // TxSweeps add 0, so for them the averager only counts reports.
                        m_values.Add(m_sweep is TxSweep ? 0 : info.RxPower_dBm);

                        if (m_values.IsFull)
                        {
                            // Captured before the index advances; the calibration log writes its
                            // header on the first point.
                            bool isStart = m_sweepPointIndex == 0;

                            int pointIndex;
                            RxSweep rxSweep = m_sweep as RxSweep;

                            // Gives the overall one-based point number. Example: 4 listed points
                            // in the second repetition at index 1 gives 1 + 1 + 4 × 1 = 6; with 3
                            // repetitions the total is 12, so progress is 50%.
                            if (rxSweep != null && rxSweep.Points_kHz != null)
                                pointIndex = m_sweepPointIndex + 1 + rxSweep.PointCount * (m_repetition - 1);
                            else
                                pointIndex = m_sweepPointIndex + 1;

                            // The division is done in double, and the result is capped at 100.
                            double percentComplete = Math.Min(100d * pointIndex / m_totalPointCount, 100);
                            bool finished = pointIndex == m_totalPointCount;

                            SweepEventArgs sweepEventArgs;

                            // PimSweep is tested first, so a DtpSweep handled in this branch gets
                            // PimSweepEventArgs, which the DTP block below casts to. The
                            // transmitter frequencies recorded are the values each Transmitter
                            // reports after SetFrequencies.
                            if (m_sweep is PimSweep)
                            {
                                Dictionary<TransmitterID, double> freqDictionary = new Dictionary<TransmitterID, double>();

                                foreach (Transmitter tx in m_iqa.Transmitter.Values)
                                    freqDictionary[tx.ID] = tx.Frequency_kHz;

                                sweepEventArgs = new PimSweepEventArgs(
                                    m_sweepNumber,
                                    percentComplete,
                                    finished,
                                    info.RxFrequency_kHz,
                                    m_values.Average,
                                    info.RxRawPower,
                                    info.TxPower_dBm,
                                    freqDictionary
                                );
                            }
                            else if (m_sweep is TxSweep)
                            {
                                // Reports the swept transmitter's own frequency, calibrated power
                                // and raw reading in mV.
                                TxSweep txSweep = m_sweep as TxSweep;
                                TransmitterID id = txSweep.TxSweepID;

                                sweepEventArgs = new TxSweepEventArgs(
                                    m_sweepNumber,
                                    percentComplete,
                                    finished,
                                    m_iqa.Transmitter[id].Frequency_kHz,
                                    info.TxPower_dBm[id],
                                    info.TxRawPower_mV[id]
                                );
                            }
                            else if (m_sweep is MultiSweep)
                            {
                                MultiSweep multiSweep = m_sweep as MultiSweep;

                                Dictionary<TransmitterID, double> freqDictionary = new Dictionary<TransmitterID, double>();

                                foreach (Transmitter tx in m_iqa.Transmitter.Values)
                                    freqDictionary[tx.ID] = tx.Frequency_kHz;

                                // Includes the point index and that point's measurement, so
                                // listeners can tell which measurement the value belongs to.
                                sweepEventArgs = new MultiSweepEventArgs(
                                    m_sweepNumber,
                                    percentComplete,
                                    finished,
                                    m_sweepPointIndex,
                                    multiSweep.Measurements[m_sweepPointIndex],
                                    info.RxFrequency_kHz,
                                    m_values.Average,
                                    info.RxRawPower,
                                    info.TxPower_dBm,
                                    freqDictionary
                                );
                            }
                            else
                                sweepEventArgs = new RxSweepEventArgs(
                                    m_sweepNumber, 
                                    percentComplete, 
                                    finished, 
                                    info.RxFrequency_kHz, 
                                    m_values.Average,
                                    info.RxRawPower
                                );

                            // Cleared before the next point so that its samples start fresh.
                            m_values.Clear();
                            
                            // Queued rather than raised, so Result fires later from
                            // OnApplicationMessage. This happens before the DTP checks below, so a
                            // point that then fails those checks has still had its result queued.
                            m_iqa.MessageQueue.QueueApplicationMessage(sweepEventArgs);

                            DtpSweep dtpSweep = m_sweep as DtpSweep;

                            if (dtpSweep != null)
                            {
                                if (m_rtf == null)
                                    throw new InvalidOperationException("This iQA is not configured for use with an RTF module.");

                                // Relies on the PimSweep branch above having built the args for
                                // this sweep.
                                PimSweepEventArgs pimSweepEventArgs = (PimSweepEventArgs)sweepEventArgs;

                                RtfCore.ReceiverInfo rtfInfo;

                                try
                                {
                                    // Reads the RTF receiver with an argument of 500. The
                                    // test-port cable loss is added to the primary power only when
                                    // a primary power is present. A ConnectionException fails the
                                    // sweep.
                                    rtfInfo = m_rtf.Receiver.GetInfo(500);

                                    if (rtfInfo.PowerPrimary_dBm.HasValue)
                                    {
                                        rtfInfo.PowerPrimary_dBm += m_iqa.Receiver.TestPortCableLoss_dB;
                                    }
                                }
                                catch (ConnectionException ex)
                                {
                                    Fail(ex);
                                    return;
                                }

                                // Alarm ranges are looked up by RTF model and by the measurement
                                // product's name. The reference-power check applies to both
                                // calibration and measurement runs.
                                Range refAlarmRange_dBm = m_iqa.Configuration.RTF[m_rtf.Model].Alarms.PIMReferenceRange_dBm[dtpSweep.Measurement.Product.Name];

                                if (!rtfInfo.PowerReference_dBm.HasValue)
                                {
                                    Fail(new CoreException("Unable to read RTF reference power."));
                                    return;
                                }

                                double refPower_dBm = rtfInfo.PowerReference_dBm.Value;

                                if (!refAlarmRange_dBm.Contains(refPower_dBm))
                                {
                                    Fail(new CoreException(string.Format("Try adjusting the transmitter powers.\r\nRTF PIM reference ({0:0.00} dBm) is out of range ({1} to {2} dBm).", refPower_dBm, refAlarmRange_dBm.Start, refAlarmRange_dBm.End)));
                                    return;
                                }

                                // In calibration, the point's power offset is the RTF primary
                                // power minus the averaged receiver power. For example, -40 dBm
                                // against -43 dBm stores +3 dB. The phase offset is the RTF phase.
                                if (m_dtpIsCalibrating)
                                {
                                    Range primaryAlarmRange_dBm = m_iqa.Configuration.RTF[m_rtf.Model].Alarms.PIMPrimaryRange_dBm[dtpSweep.Measurement.Product.Name];

                                    if (!rtfInfo.PowerPrimary_dBm.HasValue)
                                    {
                                        Fail(new CoreException("The RTF does not have a valid calibration loaded"));
                                        return;
                                    }

                                    double primPower_dBm = rtfInfo.PowerPrimary_dBm.Value;

                                    DtpCalibration.Point point = new DtpCalibration.Point()
                                    {
                                        Frequency_kHz = pimSweepEventArgs.RxFrequency_kHz,
                                        PowerOffset_dB = primPower_dBm - pimSweepEventArgs.RxPower_dBm,
                                        PhaseOffset_deg = rtfInfo.Phase_deg.Value
                                    };

                                    // The log row is written before the range checks, so a point
                                    // that fails still appears in the log.
                                    if (isStart)
                                    {
                                        m_log?.WriteLine("\nDTPCal\nFreq (kHz)\tRTF Power (dB)\tPhase (deg)\tRef Power (dBm)\tiQA Power (dBm)\tRTF Mode");
                                    }
                                    m_log?.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", 
                                        point.Frequency_kHz, 
                                        rtfInfo.PowerPrimary_dBm, 
                                        rtfInfo.Phase_deg, 
                                        rtfInfo.PowerReference_dBm, 
                                        pimSweepEventArgs.RxPower_dBm, 
                                        rtfInfo.Mode);

                                    // The point is stored only if both the primary power and the
                                    // power offset fall inside their alarm ranges; a failing point
                                    // stops the whole calibration.
                                    if (!primaryAlarmRange_dBm.Contains(primPower_dBm))
                                    {
                                        Fail(new CoreException(string.Format("RTF PIM primary ({0:0.00} dBm) is out of range ({1} to {2} dBm). Please check your PIM source", primPower_dBm, primaryAlarmRange_dBm.Start, primaryAlarmRange_dBm.End)));
                                        return;
                                    }

                                    Range powerOffsetRange_dB = m_iqa.Configuration.RTF[m_rtf.Model].Alarms.PowerOffsetRange_dB;

                                    if (!powerOffsetRange_dB.Contains(point.PowerOffset_dB))
                                    {
                                        Fail(new CoreException(string.Format("RTF power offset ({0:0.00} dB) is out of range ({1} to {2} dB)", point.PowerOffset_dB, powerOffsetRange_dB.Start, powerOffsetRange_dB.End)));
                                        return;
                                    }

                                    m_dtpSweepCalibration.Data.Add(point);

                                    // On the last point the finished calibration is filed under
                                    // this sweep, and a success event with no exception is queued.
                                    if (sweepEventArgs.Finished)
                                    {
                                        m_dtpCalibration.Add(dtpSweep, m_dtpSweepCalibration);
                                        m_iqa.MessageQueue.QueueApplicationMessage(new DtpCalibrationEventArgs(
                                            m_sweepNumber,
                                            (Exception)null));
                                    }
                                }
                                else
                                {
                                    //Process Data
                                    m_dtpSweepInfo.RtfInfos.Add(rtfInfo);
                                    // The two lists grow together, one entry per point, so
                                    // OnApplicationMessage pairs them by index.
                                    m_dtpSweepInfo.IqaPowers.Add(pimSweepEventArgs.RxPower_dBm);

                                    if (sweepEventArgs.Finished)
                                    {
                                        // The whole set of readings is queued once;
                                        // OnApplicationMessage turns it into the DtpResult event.
                                        m_iqa.MessageQueue.QueueApplicationMessage(m_dtpSweepInfo);
                                    }
                                }
                            }

                            // StopSweep moves to Waiting and closes the log. RTF reset errors are
                            // swallowed so that the finish path completes even if the RTF is
                            // unreachable.
                            if (sweepEventArgs.Finished)
                            {
                                StopSweep();
                                try
                                {
                                    if (m_rtf != null && m_rtf.IsOpened)
                                    {
                                        m_rtf.Mode = RtfMode.Default;
                                        m_rtf.Synth[RtfCore.Synth.Type.LO].Mode = SynthMode.Off;
                                        m_rtf.Synth[RtfCore.Synth.Type.RL].Mode = SynthMode.Off;
                                    }
                                }
                                catch (Exception) { }
                                
                                m_iqa.Receiver.AttenuatorControlEnabled = m_enableAttenuatorControl;
                                
                                return;
                            }

                            // Any exception while moving to the next point fails the sweep instead
                            // of leaving it stuck until the timeout.
                            try
                            {
                                //Sweep next point ...
                                m_sweepPointIndex++;

                                // Point-list sweeps wrap the index at PointCount and start the
                                // next repetition. A MultiSweep then announces the measurement for
                                // the new point.
                                RxSweep next_rxSweep = m_sweep as RxSweep;
                                                                
                                if (next_rxSweep != null && next_rxSweep.Points_kHz != null)
                                {
                                    if (m_sweepPointIndex == next_rxSweep.PointCount)
                                    {
                                        m_sweepPointIndex = 0;
                                        m_repetition++;
                                    }

                                    MultiSweep multiSweep = m_sweep as MultiSweep;

                                    if (multiSweep != null)
                                        OnMeasurementChanged (new EventArgs<Measurement> (multiSweep.Measurements[m_sweepPointIndex]));

                                    m_sweepFrequency_kHz = next_rxSweep.Points_kHz[m_sweepPointIndex];
                                }
                                else
                                {
                                    // Range sweeps step by Step_kHz without checking the range
                                    // end; the finish test against m_totalPointCount ends them.
                                    // Example: 1800000 kHz with a step of 100 becomes 1800100 kHz.
                                    m_sweepFrequency_kHz += m_sweep.Step_kHz;
                                }
                               
                                SetFrequencies ();
                                // Changing the timer restarts the countdown for the new point.
                                m_timer.Change (m_iqa.Configuration.Sweep.PointTimeout_ms, 
                                    m_iqa.Configuration.Sweep.PointTimeout_ms);
                            }
                            catch (Exception ex)
                            {
                                Fail (ex);
                            }
                        }
                    }
                }
            }            
        }
        /// <summary>
        /// Runs when the message queue dispatches application messages, and takes no lock. It
        /// raises the event matching the message type, tested in this order: SweepInfo,
        /// SweepEventArgs, DtpCalibrationEventArgs, DtpSweepInfo, then DtpSweepEventArgs.
        /// </summary>
        private void OnApplicationMessage (IMessage o)
        {
            SweepInfo info = o as SweepInfo;

            if (info != null)

                Info?.Invoke (this, info);

            else
            {
                SweepEventArgs e = o as SweepEventArgs;

                if (e != null)

                    Result?.Invoke (this, e);

                else
                {
                    DtpCalibrationEventArgs dtpCalArgs = o as DtpCalibrationEventArgs;

                    if (dtpCalArgs != null)
                    {
                        DtpCalibrationResult?.Invoke(this, dtpCalArgs);
                    }
                    else
                    {
                        DtpSweepInfo dtpSweepInfo = o as DtpSweepInfo;

                        if (dtpSweepInfo != null)
                        {
                            // With no DtpResult subscriber, the collected readings are dropped
                            // without processing or logging.
                            EventHandler<DtpSweepEventArgs> handler = DtpResult;

                            if (handler != null)
                            {
                                List<double> rtfFreqs_kHz = new List<double>(dtpSweepInfo.RtfInfos.Count);
                                List<double> rtfPowers_dBm = new List<double>(dtpSweepInfo.RtfInfos.Count);
                                List<double> rtfPhases_deg = new List<double>(dtpSweepInfo.RtfInfos.Count);
                                
                                // Measurement results get their own writer. FileMode.Create
                                // truncates whatever a calibration run wrote to the same path.
                                StreamWriter log = null;
                                if (!String.IsNullOrEmpty(m_logFileName))
                                {
                                    if (File.Exists(m_logFileName))
                                    {
                                        FileInfo logFileInfo = new FileInfo(m_logFileName);
                                        logFileInfo.Attributes = FileAttributes.Normal;
                                    }
                                    log = new StreamWriter(new FileStream(m_logFileName, FileMode.Create));
                                    log.WriteLine("\nDTPSweep\nFreq (kHz)\tPower (dBm)\tPhase (deg)\tRef Power (dBm)\tiQA Power (dBm)\tRTF Mode");
                                }

                                List<RtfSweepPoint> rtfSweepPoints = new List<RtfSweepPoint>();

                                for (int i = 0; i < dtpSweepInfo.RtfInfos.Count; i++)
                                {
                                    RtfCore.ReceiverInfo rtfInfo = dtpSweepInfo.RtfInfos[i];
                                    // Correction reads the m_dtpSweepCalibration field as it
                                    // stands when this message is dispatched, looked up by the
                                    // reading's frequency.
                                    DtpCalibration.Point calPoint = m_dtpSweepCalibration.GetPoint(rtfInfo.Frequency_kHz);

                                    // Subtracts the calibration offsets. For example, a primary of
                                    // -40 dBm with an offset of +3 dB gives -43 dBm. The phase
                                    // difference goes through ReducePhase.
                                    double phase_deg = Platform.Maths.ReducePhase(rtfInfo.Phase_deg.Value - calPoint.PhaseOffset_deg);
                                    double power_dBm = rtfInfo.PowerPrimary_dBm.Value - calPoint.PowerOffset_dB;

                                    rtfFreqs_kHz.Add(rtfInfo.Frequency_kHz);
                                    rtfPowers_dBm.Add(power_dBm);
                                    rtfPhases_deg.Add(phase_deg);

                                    rtfSweepPoints.Add(
                                        new RtfSweepPoint() {
                                            Frequency_kHz = rtfInfo.Frequency_kHz,
                                            Mode = rtfInfo.Mode,
                                            PrimaryPower_dBm = power_dBm,
                                            ReferencePower_dBm = rtfInfo.PowerReference_dBm.Value,
                                            AnalyserPower_dBm = dtpSweepInfo.IqaPowers[i],
                                            Phase_deg = phase_deg
                                        }
                                    );

                                    log?.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", 
                                        rtfInfo.Frequency_kHz, 
                                        power_dBm, 
                                        phase_deg, 
                                        rtfInfo.PowerReference_dBm, 
                                        dtpSweepInfo.IqaPowers[i], 
                                        rtfInfo.Mode);
                                }

                                DtpSweepEventArgs dtpSweepEventArgs;
                                try
                                {
                                    // Velocity factor is set on all three estimators; peak
                                    // interpolation is set only on the periodogram and
                                    // modified-covariance estimators.
                                    m_rtf.Reflectometer.PeriodogramEstimator.Settings.VelocityFactor =
                                        dtpSweepInfo.DtpSweep.VelocityFactor;
                                    m_rtf.Reflectometer.ModifiedCovarianceEstimator.Settings.VelocityFactor =
                                        dtpSweepInfo.DtpSweep.VelocityFactor;
                                    m_rtf.Reflectometer.PronyEstimator.Settings.VelocityFactor =
                                        dtpSweepInfo.DtpSweep.VelocityFactor;

                                    m_rtf.Reflectometer.PeriodogramEstimator.Settings.InterpolatePeaks =
                                        dtpSweepInfo.DtpSweep.InterpolatePeaks;
                                    m_rtf.Reflectometer.ModifiedCovarianceEstimator.Settings.InterpolatePeaks =
                                        dtpSweepInfo.DtpSweep.InterpolatePeaks;

                                    // Any exception in setup or processing becomes an error
                                    // DtpSweepEventArgs, so the handler is still called once.
                                    Reflectometer.ReflectometerResult sweepResult = m_rtf.Reflectometer.ProcessPIMSweepResults(
                                        rtfFreqs_kHz, 
                                        rtfPowers_dBm, 
                                        rtfPhases_deg, 
                                        rtfSweepPoints,
                                        true);

                                    dtpSweepEventArgs = new DtpSweepEventArgs(
                                        m_dtpSweepInfo.SweepNumber,
                                        sweepResult.Results,
                                        rtfSweepPoints);
                                }
                                catch (Exception ex)
                                {
                                    dtpSweepEventArgs = new DtpSweepEventArgs(m_dtpSweepInfo.SweepNumber, ex);
                                }

                                if (log != null)
                                {
                                    // Estimator tables are written in a fixed order (Periodogram,
                                    // Prony, ModifiedCovariance), skipping any that are absent,
                                    // with distances and magnitudes to three decimals.
                                    if (dtpSweepEventArgs.Results != null && dtpSweepEventArgs.Results.Count > 0)
                                    {
                                        foreach (EstimatorResultsType estimator in new EstimatorResultsType[3] { EstimatorResultsType.Periodogram,
                                    EstimatorResultsType.Prony,
                                    EstimatorResultsType.ModifiedCovariance })
                                        {
                                            if (dtpSweepEventArgs.Results.ContainsKey(estimator))
                                            {
                                                log.WriteLine("\n");
                                                log.WriteLine("{0}\nDistance (m)\tMagnitude (logMag)", estimator);
                                                Dictionary<double, double> estimatorResults = dtpSweepEventArgs.Results[estimator].Points;
                                                foreach (double distance_m in estimatorResults.Keys)
                                                {
                                                    log.WriteLine("{0:0.000}\t{1:0.000}", distance_m, estimatorResults[distance_m]);
                                                }
                                            }
                                        }
                                    }
                                    // The log is made read-only after closing; the next run clears
                                    // that before overwriting.
                                    log.Close();                                    
                                    if (File.Exists(m_logFileName))
                                    {
                                        FileInfo logFileInfo = new FileInfo(m_logFileName);
                                        logFileInfo.Attributes = FileAttributes.ReadOnly;
                                    }
                                }

                                // Uses the handler captured earlier, so a subscriber added during
                                // processing is not called this time.
                                handler(this, dtpSweepEventArgs);
                            }
                        }
                        else
                        {
                            // Error events that Fail queues for DTP measurement sweeps arrive here
                            // and skip all processing.
                            DtpSweepEventArgs dtpResult = o as DtpSweepEventArgs;

                            if (dtpResult != null)
                            {
                                DtpResult?.Invoke(this, dtpResult);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called under m_lock from the message handlers and without it from OnTimeout; StopSweep
        /// takes the lock itself. The failure is logged before StopSweep closes the log. The error
        /// event type follows the sweep type, with DtpSweep tested before PimSweep.
        /// </summary>
        private void Fail(Exception e)
        {
            m_log?.WriteLine("Sweep Failed: {0}\n{1}", e.Message, e.StackTrace);
            StopSweep ();
            // Written back here as well as in StopSweep, because StopSweep skips its other work
            // when nothing is Running.
            m_iqa.Receiver.AttenuatorControlEnabled = m_enableAttenuatorControl;

            IMessage sweepError;

            // For DTP the RTF is returned to Default with both synths off, and errors are
            // swallowed. A calibration run then reports through DtpCalibrationResult, and a
            // measurement run through DtpResult.
            if (m_sweep is DtpSweep)
            {
                try
                {
                    m_rtf.Mode = RtfMode.Default;
                    m_rtf.Synth[RtfCore.Synth.Type.LO].Mode = SynthMode.Off;
                    m_rtf.Synth[RtfCore.Synth.Type.RL].Mode = SynthMode.Off;
                }
                catch (Exception) { }

                if (m_dtpIsCalibrating)
                    sweepError = new DtpCalibrationEventArgs(
                        m_sweepNumber, 
                        new CoreException("RTF PIM calibration failed.", e));
                else 
                    sweepError = new DtpSweepEventArgs(
                        m_sweepNumber, 
                        new CoreException("RTF PIM sweep failed.", e));
            }
            else if (m_sweep is PimSweep)                
                sweepError = new PimSweepEventArgs (m_sweepNumber, new CoreException ("PIM sweep failed.", e));
            else if (m_sweep is TxSweep)
                sweepError = new TxSweepEventArgs (m_sweepNumber, new CoreException ("Sweep failed.", e));
            else if (m_sweep is MultiSweep)
                sweepError = new MultiSweepEventArgs (m_sweepNumber, new CoreException ("Multi IM Sweep failed.", e));
            else
                sweepError = new RxSweepEventArgs (m_sweepNumber, new CoreException ("Sweep failed.", e));

            // The error is queued like a normal result, so listeners receive it on the
            // application-message path.
            try { m_iqa.MessageQueue.QueueApplicationMessage(sweepError); }
            catch (InvalidOperationException) { /* iQA was closed already */ }
        }
       
        //Configures and sets a sweep point from the Sweep object
        private void SetFrequencies ()
        {         
            // The SetFrequency calls below take this point. Its per-synth Frequency_kHz entries
            // are read afterwards: the final point copies the RxLo1 entry, and the step loop looks
            // up each transmitter's entry.
            SweepPoint sweepPoint = new SweepPoint
            {
                Timeout = m_iqa.Configuration.Sweep.PointTimeout_ms, 
                Averaging = m_sweep.HardwareAveraging
            };

            // A TxSweep sets only the swept transmitter, with no settle time; the receiver is left
            // where it is.
            if (m_sweep is TxSweep)
            {
                TxSweep txSweep = m_sweep as TxSweep;
                sweepPoint.SettleTime = 0;

                m_iqa.Transmitter[txSweep.TxSweepID].SetFrequency (m_sweepFrequency_kHz, sweepPoint);
                sweepPoint.PowerCheck = true;
            }
            else 
            {

                // Uses the delay set at start, which is 0 for DTP measurement sweeps.
                sweepPoint.SettleTime = m_sweep.SettleDelay;
                double sweepFrequency_kHz = m_sweepFrequency_kHz;

                PimSweep pimSweep = m_sweep as PimSweep;

                if (pimSweep != null)
                {
                    sweepPoint.PowerCheck = true;

                    // The receiver frequency drives the sweep. The product works out the swept
                    // transmitter's frequency from the swept transmitter ID, the fixed frequency
                    // and the current receiver frequency.
                    double txSweptFrequency_kHz =
                         pimSweep.Measurement.Product.GetTxSweptFrequency_kHz (pimSweep.TxSweepID, pimSweep.TxFixed_kHz, sweepFrequency_kHz);

                    // The fixed transmitter is always the other one of the pair.
                    TransmitterID txFixedId = pimSweep.TxSweepID == TransmitterID.Tx1 ? TransmitterID.Tx2 : TransmitterID.Tx1;

                    //Order matters here ...
                    //first set the fixed transmitter, then the swept transmitter then the receiver.
                    //This way, any power changes (ie due to alc saturation) won't re-occur when we set the frequencies that matter.
                    //So when we finally trigger the sweep, we know the b synth is settled (power is set and output locked to reference frequency)
                    m_iqa.Transmitter[txFixedId].SetFrequency (pimSweep.TxFixed_kHz, sweepPoint);
                    m_iqa.Transmitter[pimSweep.TxSweepID].SetFrequency (txSweptFrequency_kHz, sweepPoint);                    
                    
                    // The RTF follows the receiver frequency. Its averaging comes from the RTF
                    // configuration for the Ranger's model.
                    if (m_sweep is DtpSweep)
                    {
                        if (m_rtf == null)
                            throw new InvalidOperationException("This iQA is not configured for use with an RTF module.");

                        //Set RTF's sweep frequency ...linked to Rx
                        m_rtf.SetSweepPoint(sweepFrequency_kHz, m_iqa.Configuration.RTF[m_iqa.Ranger.Model].DTPAveraging);
                    }
                }
                else
                {
                    // A MultiSweep sets both transmitters to the sweep's fixed pair at every
                    // point. A plain RxSweep skips the power check and touches only the receiver.
                    MultiSweep multiSweep = m_sweep as MultiSweep;

                    if (multiSweep != null)
                    {
                        sweepPoint.PowerCheck = true;
                    
                        m_iqa.Transmitter[TransmitterID.Tx1].SetFrequency (multiSweep.Tx1Freq_kHz, sweepPoint);
                        m_iqa.Transmitter[TransmitterID.Tx2].SetFrequency (multiSweep.Tx2Freq_kHz, sweepPoint);
                    }
                    else sweepPoint.PowerCheck = false;
                }

                // The receiver is set last, after both transmitters.
                m_iqa.Receiver.SetFrequency (sweepFrequency_kHz, sweepPoint);
            }

            //Now set final 'settled' sweep point - to trigger simultaneous sweep and reset settle time (as now all synths and ready)
            SweepPoint finalSweepPoint = new SweepPoint();

            // Carries the transmitter frequencies as each Transmitter reports them and the
            // receiver LO1 entry, with no settle time and no power check. It is sent only by the
            // step loop below.
            finalSweepPoint.Frequency_kHz[SynthId.Tx1] = m_iqa.Transmitter[TransmitterID.Tx1].Frequency_kHz;
            finalSweepPoint.Frequency_kHz[SynthId.Tx2] = m_iqa.Transmitter[TransmitterID.Tx2].Frequency_kHz;
            finalSweepPoint.Frequency_kHz[SynthId.RxLo1] = sweepPoint.Frequency_kHz[SynthId.RxLo1];
                            
            finalSweepPoint.SettleTime = 0;
            finalSweepPoint.Timeout = m_iqa.Configuration.Sweep.PointTimeout_ms;

            finalSweepPoint.Averaging = m_sweep.HardwareAveraging;
            finalSweepPoint.PowerCheck = false;

            foreach (Transmitter tx in m_iqa.Transmitter.Values)
            {
                double txFreq_kHz;

                // Only transmitters that have an entry in the sweep point and need the synth hack
                // at their target frequency are stepped. Setting Fixing makes Running true while
                // counting as not Sweeping.
                if (sweepPoint.Frequency_kHz.TryGetValue(tx.Synth.ID, out txFreq_kHz) && tx.Synth.IsSynthHackRequired(txFreq_kHz))
                {                    
                    m_state = SweepState.Fixing;                    
                    // Stepping starts from 1.98e6 kHz if the transmitter is below
                    // SYNTH_HACK_START_kHz, and from its current frequency otherwise. If the start
                    // is already at or above the target, nothing is sent.
                    double refFreq_kHz = tx.Frequency_kHz < Synth.SYNTH_HACK_START_kHz ? 1.98e6 : tx.Frequency_kHz; // Start from synth reference frequency.

                    while (refFreq_kHz < txFreq_kHz)
                    {
                        // Each step is capped at the target. Example: from 1.98e6 kHz to 2.005e6
                        // kHz with a step of 10000 kHz, the loop sends 1.99e6, 2.0e6 and 2.005e6.
                        refFreq_kHz = Math.Min(refFreq_kHz + Synth.SYNTH_HACK_STEP_kHz, txFreq_kHz); // Hop by 10MHz

                        finalSweepPoint.Frequency_kHz[tx.Synth.ID] = refFreq_kHz;
                        m_iqa.Client.SetSweepPoint(finalSweepPoint); // Set baseband and A-C frequencies.
                    }
                }
            }

            // The full sweep point goes out last, after any steps, and starts the measurement of
            // this point.
            m_iqa.Client.SetSweepPoint (sweepPoint);
            //even if we stopped sweeping while waiting for settle time, its ok to set final sweep point as that will just throw a message away when fw complains about bad state.

            m_state = SweepState.Sweeping;
            // Resetting here makes a later StopSweep(int) wait until MeasurementInfo confirms the
            // stop.
            m_stoppedResetEvent.Reset ();
        }

        /// <summary>
        /// Runs on the caller's thread while m_lock is held. A handler on another thread that waits
        /// for this Sweeper's lock would block until the call returns.
        /// </summary>
        private void OnMeasurementChanged (EventArgs<Measurement> e)
        {
            MeasurementChanged?.Invoke (this, e);
        }
    }
}
