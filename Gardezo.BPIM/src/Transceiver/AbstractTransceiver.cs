/*
 * Implements ITransceiver on top of an IQA core instrument and an optional Ranger (RTF)
 * reflectometer. IQA, Ranger, Alarms, Tx, Sweeper and the m_ path fields have protected setters
 * and are read throughout, so they must be populated before use. The protected On... handlers
 * react to ranger and measurement events. OnMeasurementComplete keeps RFOn current and reconciles
 * Alarms, raising AlarmAdded and AlarmRemoved. Start, Stop and CheckTransceiverPower serialize on
 * m_communicationLock, and return-loss sweeps save the receiver HighBand on start and restore it
 * on stop. The nested IQATransmitter and IQASweeper adapt the core transmitter and sweeper to the
 * platform interfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;
using Gardezo.RtfCore;
using static Gardezo.RtfCore.Calibration;

namespace Gardezo.BPIM.Transceiver
{
    public class AlarmEventArgs : EventArgs
    {
        
        /// <summary>
        /// Alarm is left null when the args announce a removal.
        /// </summary>
        public AlarmEventArgs(string name, Alarm alarm = null)
        {
            Name = name;
            Alarm = alarm;
        }

        public string Name { get; private set; }
        public Alarm Alarm {get; private set; }
    }

    public class AbstractTransceiver : ITransceiver
    {
        /// <summary>
        /// A successful result is written to &lt;dtp dir&gt;/&lt;Ranger serial&gt;.xml, the same
        /// file OnRangerOpened reads back, with a duration taken from the RTF configuration for the
        /// ranger's model. A failure is only logged.
        /// </summary>
        protected void OnDTPCalibrationResult(object sender, DTPCalibrationEventArgs e)
        {
            if (e.Exception == null)
            {
                string fileName = Path.Combine(m_dtpCalibrationDir, Ranger.SerialNumber + ".xml");
                IQA.Sweeper.DTPCalibration.Write(fileName, IQA.Configuration.RTF[Ranger.Model].DTPCalDuration_hrs);
                Logger.Log("[AbstractTransceiver] DTP Calibration Saved: {0}", fileName);
            }
            else
            {
                Logger.Log("[AbstractTransceiver] DTP Calibration Exception: {0}", e.Exception);
            }
        }

        protected void OnRangerCalibrationTransferComplete(object sender, TransferMode mode, Exception exception)
        {
            if (exception != null)
            {
                Logger.Log("[AbstractTransceiver] Failed to load Ranger Calibration: {0}", exception);
            }
        }

        //RLSweeper Wrappers

        public event Reflectometer.ResultEventHandler RangerRLResult
        {
            // These accessors forward to Ranger.Reflectometer. A handler added while Ranger is
            // null is not stored anywhere, so it never fires for a Ranger assigned later.
            add
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Result += value;
            }

            remove
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Result -= value;
            }
        }

        public event Reflectometer.ProgressEventHandler RangerRLProgress
        {
            add
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Progress += value;
            }

            remove
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Progress -= value;
            }
        }

        public event System.EventHandler<StoppedEventArgs> RangerRLStopped
        {
            add
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Stopped += value;
            }

            remove
            {
                if (Ranger != null)
                    Ranger.Reflectometer.Stopped -= value;
            }
        }
        


        public void PowerAndBiasTransmitters()
        {
            IQA.PowerAndBiasTransmitters();
        }

        /// <summary>
        /// Each unit is written only if its state differs, in the order Tx1, Tx2, Receiver. A
        /// ConnectionException stops the sequence and is swallowed, leaving the remaining units
        /// unchanged.
        /// </summary>
        public void EnableSynths(bool enabled)
        {
            Logger.Log(String.Format("[AbstractTransceiver] Enable Synths: {0}", enabled));

            try
            {
                if (IQA.Transmitter[TransmitterID.Tx1].Enabled != enabled)
                    IQA.Transmitter[TransmitterID.Tx1].Enabled = enabled;

                if (IQA.Transmitter[TransmitterID.Tx2].Enabled != enabled)
                    IQA.Transmitter[TransmitterID.Tx2].Enabled = enabled;

                if (IQA.Receiver.Enabled != enabled)
                    IQA.Receiver.Enabled = enabled;
            }
            catch (ConnectionException)
            {
            }

        }


        /// <summary>
        /// Unlike EnableSynths, this has no catch, so a ConnectionException reaches the caller.
        /// </summary>
        public void EnableRxSynths(bool enabled)
        {
            IQA.Receiver.Enabled = enabled;
        }

        public void StartRLSweep(Range freqRange_kHz, double range_m, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny)
        {
            Logger.Log("[AbstractTransceiver] Start RL Sweep");

            if (Ranger == null)
                throw new InvalidOperationException("Unable to perform Return Loss sweep. RTF is not available");

            // Computed outside the try, so errors here propagate. The step is floored to whole
            // kHz, so a computed 12.7 kHz becomes 12.
            double step_kHz = Math.Floor(Ranger.Reflectometer.CalculateFrequencyStep_kHz(range_m, velocityFactor));

            try
            {
                // Saved for StopRLSweep to restore. Starting twice without a stop saves the
                // already-switched band instead of the original.
                m_highBand = IQA.Receiver.HighBand;
                IQA.Receiver.HighBand = IQA.Configuration.RTF[Ranger.Model].RLRxHighBand;

                // All synths are disabled before the reflectometer sweep starts. A
                // ConnectionException anywhere in this block is swallowed, so the sweep may
                // silently not start.
                EnableSynths(false);

                Ranger.Reflectometer.StartSweep(freqRange_kHz, step_kHz, velocityFactor, calcDistance, continuous, internalSynth, interpolatePeaks, calcProny);
            }
            catch (ConnectionException)
            {
            }
        }

        public void StopRLSweep()
        {
            Logger.Log("[AbstractTransceiver] Stop RL Sweep");

            if (Ranger == null)
                throw new InvalidOperationException("Unable to stop Return Loss sweep. RTF is not available");

            try
            {
                // If StopSweep throws a ConnectionException, the HighBand restore is skipped.
                Ranger.Reflectometer.StopSweep();
                IQA.Receiver.HighBand = m_highBand;
            }
            catch (ConnectionException)
            {
            }
        }

        protected void OnRangerError(Mirotix.IQACore.Ranger sender, string message, Exception e)
        {
            Logger.Log("[AbstractTransceiver] {0} Ranger Error - {1}", sender.Model, message);

            if(e != null)
                Logger.Log("[AbstractTransceiver] {0} Ranger Error - {1}", sender.Model, e);
        }

        /// <summary>
        /// Updated by status-change events and after a LinkedRTFSerial change.
        /// </summary>
        public Mirotix.IQACore.Ranger.State RangerStatus { get; protected set; }

        protected void OnRangerStatusChanged(Mirotix.IQACore.Ranger sender, Mirotix.IQACore.Ranger.State status)
        {
            Logger.Log("[AbstractTransceiver] {0} Status changed - {1}", sender.Model, status);
            RangerStatus = status;
        }

        protected void OnRangerStatusUpdate(RTF sender, string description, int progress)
        {
            Logger.Log("[AbstractTransceiver] {0} Status Update:{1}:{2}", sender.Model, description, progress);
        }

        protected void OnRangerOpened(object sender, EventArgs e)
        {
            Logger.Log("[AbstractTransceiver] Ranger opened {0} in {1} state", Ranger.SerialNumber, Ranger.Status);

            // An unsupported model, or an instrument with an empty monitor-port range, is reported
            // as an error and ends the handler before any calibration or configuration is loaded.
            if (!SupportedRTFs.Contains(Ranger.Model) || IQA.Configuration.Rx.MonitorPortRange_kHz.IsEmpty)
            {
                OnRangerError(Ranger, string.Format("RTF ({0}) is not supported by this instrument ({1})", Ranger.Model, IQA.Configuration.Model), null);
                return;
            }

            // A missing per-serial file gives a fresh DTPCalibration instead of an error.
            string fileName = Path.Combine(m_dtpCalibrationDir, Ranger.SerialNumber + ".xml");
            if (File.Exists(fileName))
                IQA.Sweeper.DTPCalibration = new DTPCalibration(fileName);
            else
                IQA.Sweeper.DTPCalibration = new DTPCalibration();


            // The config path is the parent of m_configPath, then "RTF", then
            // "<Model>-<Build>.xml", with an empty Build treated as "A". For example, model M with
            // no build reads RTF\M-A.xml.
            DirectoryInfo cd = Directory.GetParent(m_configPath);
            string build = String.IsNullOrEmpty(Ranger.Build) ? "A" : Ranger.Build;
            string filepath = Path.Combine(cd.ToString(), "RTF", String.Format("{0}-{1}.xml", Ranger.Model, build));


            // The configuration read and the calibration load each have their own try, so a
            // failure in one still lets the other run; both failures go through OnRangerError.
            try
            {
                Ranger.Configuration.Read(filepath);
            }
            catch (Exception exception)
            {
                OnRangerError(Ranger, "Error reading ranger configuration file", exception);
            }

            // read in the calibration data
            try
            {
                Ranger.Calibration.Load();
            }
            catch (Exception exception)
            {
                OnRangerError(Ranger, "Error reading ranger calibration from device", exception);
            }
        }

        protected void OnRangerClosed(Mirotix.IQACore.Ranger sender, string message, Exception e)
        {
            Logger.Log("[AbstractTransceiver] {0} Ranger Closed - {1}", sender.Model, message);

            if (e != null)
                Logger.Log("[AbstractTransceiver] {0} Ranger Error - {1}", sender.Model, e);
        }

        /// <summary>
        /// Keyed by composed alarm names (see OnMeasurementComplete); the values are the Alarm
        /// objects stored when each name first appeared.
        /// </summary>
        public Dictionary<string, Alarm> Alarms { get; protected set; }
        

        public event EventHandler<AlarmEventArgs> AlarmAdded;
        public event EventHandler<AlarmEventArgs> AlarmRemoved;

        public event EventHandler<Gardezo.Platform.EventArgs<Exception>> Exception;

        public event EventHandler<Gardezo.Platform.EventArgs<ClosedInfo>> Closed;

        public event System.EventHandler<Gardezo.Platform.EventArgs<double>> PimUpdated;


        /// <summary>
        /// RFOn is refreshed on every measurement, but the alarm set is rebuilt only when
        /// info.AlarmsChanged. Names are the IQA alarm id, or space-joined prefixes such as
        /// "Receiver &lt;id&gt;", "Synth &lt;synth id&gt; &lt;id&gt;" and "Transmitter Tx1
        /// &lt;id&gt;".
        /// </summary>
        protected void OnMeasurementComplete(Mirotix.IQACore.IQA iqa, MeasurementInfo info)
        {
            UpdateRFOn();

            if (info.AlarmsChanged)
            {
                AlarmOn = info.AlarmsCount > 0;

                // The keys are copied before AddAlarm mutates Alarms, so the removal pass below
                // does not enumerate the live dictionary.
                var oldAlarmNames = new List<string>(Alarms.Keys);
                var newAlarmNames = new List<string>();

                foreach (KeyValuePair<IQAAlarmID, Alarm> entry in IQA.Alarms)
                {
                    AddAlarm(newAlarmNames, entry.Key.ToString(), entry.Value);
                }

                foreach (KeyValuePair<ReceiverAlarmID, Alarm> entry in IQA.Receiver.Alarms)
                {
                    AddAlarm(newAlarmNames, string.Join(" ", "Receiver", entry.Key), entry.Value);
                }

                // Covers both transmitter synths plus the receiver's two LOs.
                Mirotix.IQACore.Synth[] synths = { IQA.Transmitter[TransmitterID.Tx1].Synth, IQA.Transmitter[TransmitterID.Tx2].Synth, IQA.Receiver.LO1, IQA.Receiver.LO2 };

                foreach (Mirotix.IQACore.Synth synth in synths)
                {
                    foreach (KeyValuePair<SynthAlarmID, Alarm> entry in synth.Alarms)
                    {
                        AddAlarm(newAlarmNames, string.Join(" ", "Synth", synth.ID, entry.Key), entry.Value);
                    }
                }

                // Iterates every TransmitterID value, so IQA.Transmitter must hold an entry for
                // each.
                foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
                {
                    foreach (KeyValuePair<TransmitterAlarmID, Alarm> entry in IQA.Transmitter[txID].Alarms)
                    {
                        AddAlarm(newAlarmNames, string.Join(" ", "Transmitter", txID, entry.Key), entry.Value);
                    }
                }

                
                // A name present before but not reported in this pass is removed, and AlarmRemoved
                // is raised with a null Alarm.
                foreach (string name in oldAlarmNames)
                {
                    if (!newAlarmNames.Contains(name))
                    {
                        Alarms.Remove(name);
                        OnAlarmRemoved(new AlarmEventArgs(name));
                    }
                } 
            }


            if (info.RxPower_dBm.HasValue)
            {
                if (PimUpdated != null)
                    PimUpdated(this, new Gardezo.Platform.EventArgs<double>(info.DUTRxPower_dBm.Value));
            }
        }

        /// <summary>
        /// The name is always recorded so the removal pass keeps it. Only a new name is stored and
        /// announced, and an existing entry keeps its original Alarm object.
        /// </summary>
        private void AddAlarm(List<string> names, string name, Alarm alarm)
        {
            names.Add(name);

            if(!Alarms.ContainsKey(name))
            {
                Alarms.Add(name, alarm);
                OnAlarmAdded(new AlarmEventArgs(name, alarm));
                
            }
        }

        private void OnAlarmAdded(AlarmEventArgs e)
        {
            if (AlarmAdded != null)
                AlarmAdded(this, e);
        }

        private void OnAlarmRemoved(AlarmEventArgs e)
        {
            if (AlarmRemoved != null)
                AlarmRemoved(this, e);
        }

        protected void OnException(Gardezo.Platform.EventArgs<Exception> e)
        {
            if (Exception != null)
                Exception(this, e);
        }

        protected void OnClosed(Gardezo.Platform.EventArgs<ClosedInfo> e)
        {
            if (Closed != null)
                Closed(this, e);
        }

        /// <summary>
        /// Taken from IQA, so every member that logs needs IQA set first.
        /// </summary>
        public Logger Logger { get { return IQA.Logger;} }

        /// <summary>
        /// The lock keeps open, alarm clearing and transmitter power-up from interleaving with Stop
        /// or CheckTransceiverPower.
        /// </summary>
        public virtual void Start()
        {
            Logger.Log("[BPIMCore.AbstractTransceiver] Calling Start");

            lock (m_communicationLock)
            {
                IQA.Open(m_connectionString);

                IQA.ClearAlarms();
                IQA.PowerAndBiasTransmitters();
            }
            Logger.Log("[BPIMCore.AbstractTransceiver] Start Complete");
        }

        /// <summary>
        /// CheckingPower is raised around the device query. Any failure reaches callers as a base
        /// Exception carrying only the original message.
        /// </summary>
        public virtual bool CheckTransceiverPower()
        {
            lock (m_communicationLock)
            {
                try
                {
                    m_CheckingPower = true;
                    bool flag = IQA.CheckPower(m_connectionString);
                    m_CheckingPower = false;
                    return flag;
                }
                catch (Exception exp) {
                    throw new Exception(exp.Message);
                }
                      
            }
        }
        /// <summary>
        /// Stops and disposes the DLog logger and disables core logging. It leaves m_logEnabled
        /// unchanged, so setting LogEnabled to true afterwards is ignored until it is first set
        /// false.
        /// </summary>
        public virtual void Stop()
        {
            lock (m_communicationLock)
            {
                Logger.Log("[AbstractTransceiver] Stop()");

                IQA.Close();

                if (m_iqaLogger != null)
                {
                    m_iqaLogger.Stop();
                    m_iqaLogger.LogManager.Dispose();
                }

                IQA.Logger.Enabled = false;

            }
        }
        

        public bool IsOpen
        {
            get { return IQA.IsOpen; }
        }

        public event System.EventHandler<Gardezo.Platform.EventArgs<bool>> RFOnChanged;

        private bool m_rfOn = false;

        /// <summary>
        /// The private setter raises RFOnChanged only on an actual transition; BPIM uses this event
        /// to drive FrontEnd.RFOn.
        /// </summary>
        public bool RFOn 
        {
            get { return m_rfOn; }

            private set
            {
                if (m_rfOn != value)
                {
                    m_rfOn = value;

                    if (RFOnChanged != null)
                        RFOnChanged(this, new Gardezo.Platform.EventArgs<bool>(value));
                }
            }
        }



        protected void UpdateRFOn()
        {
            try
            {
                // RF counts as on if either tone is on; losing the connection is treated as off.
                RFOn = Tx[TransmitterID.Tx1].On || Tx[TransmitterID.Tx2].On;
            }
            catch (ConnectionException)
            {
                RFOn = false;
            }
        }
        

        protected bool m_alarmOn = false;

        /// <summary>
        /// Set from the alarm count in OnMeasurementComplete; assigning an unchanged value has no
        /// effect.
        /// </summary>
        protected bool AlarmOn
        {
            get { return m_alarmOn; }

            set
            {
                if (m_alarmOn != value)
                {
                    m_alarmOn = value;
                }
            }
        }

        public bool IsSpurGenerated(double rxFreq_kHz)
        {
            // Uses the transmitters' current frequencies; the overload below takes explicit tone
            // frequencies.
            return IsSpurGenerated(IQA.Transmitter[TransmitterID.Tx1].Frequency_kHz, IQA.Transmitter[TransmitterID.Tx2].Frequency_kHz, rxFreq_kHz);
        }

        public bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
        {
            return IQA.Receiver.IsSpurGenerated(tone1Freq_kHz, tone2Freq_kHz, rxFreq_kHz);
        }

        public double ReceiverFrequency_kHz
        {
            get { return IQA.Receiver.Frequency_kHz; }
            set { IQA.Receiver.Frequency_kHz = value; }
        }

        /// <summary>
        /// Guards Start, Stop and CheckTransceiverPower against running at the same time.
        /// </summary>
        private object m_communicationLock = new object();

        #region ITransceiver Members

        public string SerialNumber { get; protected set; }

        public string DeviceId { get; protected set; }

        public string ParentPnpId { get; protected set; }

        public Mirotix.IQACore.IQA IQA { get; protected set; }

        public List<string> SupportedRTFs { get; protected set; }

        public string LinkedRTFSerial
        {
            // Reads as an empty string when there is no Ranger, and the setter is ignored in that
            // case or when the value is unchanged.
            get { return Ranger == null ? "" : Ranger.LinkedRTFSerial; }

            set
            {
                if (Ranger != null && Ranger.LinkedRTFSerial != value)
                {
                    Logger.Log(String.Format("[AbstractTransceiver] Updating LinkedRTFSerial. Instrument: {0}, RTF: {1}", SerialNumber, value));
                    // Changing the link requires deactivating the ranger, updating it and
                    // reactivating it; RangerStatus is then re-read because the reactivation may
                    // change it.
                    Ranger.Deactivate();
                    Ranger.LinkedRTFSerial = value;
                    Ranger.Activate((System.IO.Ports.SerialPort)null);
                    RangerStatus = Ranger.Status;
                }
            }
        }

        public string LinkedRTFIPaddress
        {
            get { return Ranger == null ? "" : Ranger.LinkedRTFIPaddress; }

            set
            {
                if (Ranger != null && Ranger.LinkedRTFIPaddress != value)
                {
                    Logger.Log(String.Format("[AbstractTransceiver] Updating LinkedRTFIPAddress. Instrument: {0}, RTF: {1}", SerialNumber, value));
                    Ranger.Deactivate();
                    Ranger.LinkedRTFIPaddress = value;
                    // Reactivates over the network using the new address and a fixed port string.
                    // Unlike the serial setter, this does not refresh RangerStatus.
                    Ranger.Activate(value, "9997");
                }
            }
        }

        public Ranger Ranger { get; protected set; }

        public String RangerModel { get { return (Ranger != null) ? Ranger.Model : ""; } }

        public TransceiverConfiguration Configuration { get; protected set; }

        public TransceiverCalibration Calibration { get; protected set; }

        public Dictionary<TransmitterID, ITransmitter> Tx { get; protected set; }

        public ISweeper Sweeper { get; protected set; }

        public string DLogFileName { get; protected set; }

        public string CoreLogFileName { get; protected set; }

        public string RLLogFileName { get; protected set; }

        /// <summary>
        /// Acts only on a change of value. Enabling starts a DLog capped at 5 MB database and 20 MB
        /// archive, plus a core text log. A DLog failure is printed, and core logging is still
        /// attempted.
        /// </summary>
        public bool LogEnabled
        {
            get { return m_logEnabled; }

            set
            {
                if (m_logEnabled != value)
                {
                    m_logEnabled = value;

                    if (value)
                    {
                        Console.WriteLine("Enabling iQA logging - " + SerialNumber);

                        

                        //enable iQA logging to a file
                        try
                        {
                            Gardezo.DLog.LogManager logManager = new Gardezo.DLog.LogManager(DLogFileName)
                            {
                                MaxDatabaseSize_megabytes = 5,
                                MaxArchiveSize_megabytes = 20
                            };

                            m_iqaLogger = new Mirotix.IQALogger.IQALogger(IQA, logManager);
                            
                            m_iqaLogger.LogManager.Exception += new Gardezo.DLog.LogManager.ExceptionEventHandler((DLogException) =>
                                {
                                    Logger.Log("IQA DLog Exception: {0}", DLogException); 
                                } );

                            m_iqaLogger.Start();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Unable to create DLOG file - {0}. {1}", SerialNumber, e);
                        }


                        try
                        {
                            // A writer is created only when none exists and a file name is set.
                            // StreamWriter(path) overwrites any existing file, and any failure
                            // here leaves the core logger disabled.
                            if (IQA.Logger.Stream == null && !String.IsNullOrWhiteSpace(CoreLogFileName))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(CoreLogFileName));
                                IQA.Logger.Stream = new StreamWriter(CoreLogFileName);
                            }
                                
                            IQA.Logger.Enabled = true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Unable to create Core log file - {0}. {1}", SerialNumber, e);
                            IQA.Logger.Enabled = false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Disabling iQA logging - " + SerialNumber);

                        // The stream is closed and cleared on disable, so the next enable opens a
                        // new writer.
                        if (m_iqaLogger != null)
                        {
                            m_iqaLogger.Stop();
                            m_iqaLogger.LogManager.Dispose();
                        }
                        
                        IQA.Logger.Enabled = false;
                        if (IQA.Logger.Stream != null)
                            IQA.Logger.Stream.Close();
                        IQA.Logger.Stream = null;
                    }
                }
            }
        }

        #endregion


        #region Private Members

        protected string m_connectionString;
        protected string m_configPath;
        protected string m_dtpCalibrationDir;
        protected string m_logPath;

        /// <summary>
        /// Adapts a core transmitter to ITransmitter. State is cached from the transmitter's Info
        /// events and reads Off until the first event arrives; the other members pass straight
        /// through.
        /// </summary>
        protected class IQATransmitter : ITransmitter
        {
            private Mirotix.IQACore.Transmitter m_transmitter;
            private Mirotix.IQACore.TxState m_State;

            public IQATransmitter(Mirotix.IQACore.Transmitter transmitter)
            {
                m_transmitter = transmitter;
                m_State = Mirotix.IQACore.TxState.Off;

                m_transmitter.Info+=new Mirotix.IQACore.Transmitter.InfoEventHandler(OnTransmitterInfo);
            }

            private void OnTransmitterInfo(Mirotix.IQACore.Transmitter acting_class, Mirotix.IQACore.TransmitterInfo info)
            {
                m_State = info.State;
            }

            #region ITransmitter Members

            public double PowerSetpoint_dBm
            {
                // The setpoint maps to the core DUT target power, not a raw output level.
                get { return m_transmitter.DUTTargetPower_dBm; }
                set { m_transmitter.DUTTargetPower_dBm = value; }
            }

            public Mirotix.IQACore.TxState State
            {
                get { return m_State; }
            }
            
            public bool On
            {
                get { return m_transmitter.ToneOn; }

                set
                {
                    m_transmitter.ToneOn = value;
                    Console.WriteLine("{0} : {1}",m_transmitter.ID, value);
                }
            }

            public bool Enabled
            {
                get { return m_transmitter.Enabled; }
                set { m_transmitter.Enabled = value; }
            }

            public bool HPAOn
            {
                get { return m_transmitter.HPAOn; }
                set { m_transmitter.HPAOn = value; }
            }

            public double Frequency_kHz
            {
                get { return m_transmitter.Frequency_kHz; }
                set { m_transmitter.Frequency_kHz = value; }
            }

            public double? Power_dBm
            {
                get { return m_transmitter.DUTPower_dBm; }
            }

            public bool PowerOK
            {
                get { return m_transmitter.PowerOK; }
            }

            public double Temperature_degC
            {
                get { return m_transmitter.Temperature_degC; }
            }

            public double TestPortCableLoss_dB
            {
                get { return m_transmitter.TestPortCableLoss_dB; }
                set { m_transmitter.TestPortCableLoss_dB = value; }
            }

            #endregion
        }

        /// <summary>
        /// Adapts the core sweeper to ISweeper by forwarding its events and members. StartSweep
        /// blocks on a polling reset event before the sweep begins.
        /// </summary>
        protected class IQASweeper : ISweeper
        {
            private Mirotix.IQACore.Sweeping.Sweeper m_sweeper;

            private Mirotix.IQACore.PollingResetEvent m_pollingResetEvent;

            public IQASweeper(Mirotix.IQACore.Sweeping.Sweeper sweeper)
            {
                m_sweeper = sweeper;
                m_pollingResetEvent = new Mirotix.IQACore.PollingResetEvent(m_sweeper.IQA);
            }

            #region ISweeper Members

            public event EventHandler<Gardezo.Platform.Pim.SweepEventArgs> Result
            {
                add { m_sweeper.Result += new EventHandler<Gardezo.Platform.Pim.SweepEventArgs>(value); }
                remove { m_sweeper.Result -= new EventHandler<Gardezo.Platform.Pim.SweepEventArgs>(value); }
            }

            public event EventHandler<DTPSweepEventArgs> DTPResult
            {
                add { m_sweeper.DTPResult += new EventHandler<DTPSweepEventArgs>(value); }
                remove { m_sweeper.DTPResult -= new EventHandler<DTPSweepEventArgs>(value); }
            }


            public event EventHandler<DTPCalibrationEventArgs> DTPCalibrationResult
            {
                add { m_sweeper.DTPCalibrationResult += new EventHandler<DTPCalibrationEventArgs>(value); }
                remove { m_sweeper.DTPCalibrationResult -= new EventHandler<DTPCalibrationEventArgs>(value); }
            }

            public event EventHandler<Gardezo.Platform.EventArgs<Gardezo.Platform.Pim.Measurement>> MeasurementChanged
            {
                add { m_sweeper.MeasurementChanged += new EventHandler<Gardezo.Platform.EventArgs<Gardezo.Platform.Pim.Measurement>>(value); }
                remove { m_sweeper.MeasurementChanged -= new EventHandler<Gardezo.Platform.EventArgs<Gardezo.Platform.Pim.Measurement>>(value); }
            }

            public bool Running { get { return m_sweeper.Running; } }

            public int SweepNumber { get { return m_sweeper.SweepNumber; } }

            public string LogFileName { get { return m_sweeper.LogFileName; } }


            public Gardezo.Platform.Pim.DtpCalibration DtpCalibration { get { return m_sweeper.DTPCalibration; } }

            public void StartDTPCalibration(DTPSweep dtpSweep)
            {
                m_sweeper.StartDTPCalibration(dtpSweep);
            }
            

            public void StartSweep(Gardezo.Platform.Pim.Sweep sweep)
            {
                // The caller is blocked in Wait until the reset event is released, and only then
                // does the core sweep start.
                m_pollingResetEvent.Reset(2);
                m_pollingResetEvent.Wait();

                m_sweeper.StartSweep(sweep);
            }

            public void StopSweep()
            {
                m_sweeper.StopSweep();
            }
            #endregion

            
        }
        #endregion

        /// <summary>
        /// Created on each enable of LogEnabled; stopped by Stop and by disabling LogEnabled.
        /// </summary>
        Mirotix.IQALogger.IQALogger m_iqaLogger;

        /// <summary>
        /// Receiver HighBand saved by StartRLSweep and written back by StopRLSweep.
        /// </summary>
        private bool m_highBand = false;

        private bool m_logEnabled = false;

        /// <summary>
        /// Set around the query in CheckTransceiverPower and also writable through CheckingPower.
        /// </summary>
        private bool m_CheckingPower = false;

        public bool CheckingPower
        {
            set { m_CheckingPower = value; }
            get { return m_CheckingPower; }
        }

        public double RxTestPortCableLoss_dB
        {
            get { return IQA.Receiver.TestPortCableLoss_dB; }
            set { IQA.Receiver.TestPortCableLoss_dB = value; }
        }

    }
}
