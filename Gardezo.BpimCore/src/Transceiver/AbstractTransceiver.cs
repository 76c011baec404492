/*
 * Wraps an iQA instrument object as a PIM transceiver. Start opens the connection under a lock,
 * clears alarms, and powers and biases the transmitters; Stop closes the connection and shuts down
 * logging. OnMeasurementComplete handles each completed measurement: it refreshes the RF-on flag,
 * reconciles the alarm list, completes or fails the pending tasks handed out by WaitForTonesOff
 * and WaitForPowerOk, and raises PimUpdated once the receiver frequency has settled. Ranger
 * members forward to an optional RTF ranger for return loss sweeps and DTP calibration, and
 * AvoidSpur computes transmitter offsets that move an in-band spur. The nested IQATransmitter and
 * IqaSweeper classes adapt the iQA transmitter and sweeper to the ITransmitter and ISweeper
 * interfaces.
 */
using Gardezo.BpimCommon;
using static Gardezo.BpimCommon.MeasurementPoint;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using static Gardezo.RtfCore.Calibration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IqaSweep = Gardezo.IqaCore.Sweeping;
using RtfReflectometer = Gardezo.RtfCore.Reflectometer;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// Class that represents a transceiver instument
    /// </summary>
    public class AbstractTransceiver : ITransceiver
    {
        /// <summary>
        /// Serializes Start, Stop and CheckTransceiverPower, so opening, closing and power checking
        /// of the connection never overlap with each other.
        /// </summary>
        private readonly object m_communicationLock = new object();

        /// <summary>
        /// Passed to Iqa.Open in Start and to Iqa.CheckPower in CheckTransceiverPower.
        /// </summary>
        protected string m_connectionString;
        /// <summary>
        /// Only its parent directory is used: OnRangerOpened looks for ranger configuration files
        /// in an "RTF" folder under it.
        /// </summary>
        protected string m_configPath;
        /// <summary>
        /// Holds one DTP calibration file per ranger, named by the ranger serial number plus
        /// ".xml". OnRangerOpened reads it and OnDtpCalibrationResult writes it.
        /// </summary>
        protected string m_dtpCalibrationDir;
        protected string m_logPath;

        /// <summary>
        /// Backing field for AlarmOn. It is set from the alarm count each time a measurement
        /// reports changed alarms.
        /// </summary>
        protected bool m_alarmOn;

        /// <summary>
        /// Tick count of the last measurement whose receiver frequency differed from the set point.
        /// PimUpdated is raised only after more than 100 ms have passed since then. Because it
        /// starts at construction time, the first 100 ms after construction are also suppressed.
        /// </summary>
        private int m_rxFreqSettlingTime = Environment.TickCount;

        /// <summary>
        /// Created and started when LogEnabled turns on; stopped and its log manager disposed when
        /// LogEnabled turns off and in Stop.
        /// </summary>
        private IqaLogger.IqaDbLogger m_iqaLogger;

        private bool m_logEnabled;
        /// <summary>
        /// Receiver high-band setting saved by StartReturnLossSweep before it switches bands, and
        /// restored by StopReturnLossSweep.
        /// </summary>
        private bool m_highBand;

        private TransceiverCalibration m_calibration;

        /// <summary>
        /// True while CheckTransceiverPower is running its check; it can also be written through
        /// the CheckingPower property.
        /// </summary>
        private bool m_CheckingPower = false;
        /// <summary>
        /// Recomputed only when a measurement reports changed alarms. It is true when any
        /// transmitter reports the InterlockOpen alarm, and it fails a pending power-ok wait.
        /// </summary>
        private bool m_interlockDoorOpen = false;
        private bool m_rfOn;

        /// <summary>
        /// Guards the tones-off completion source and its start tick, which are touched from caller
        /// threads, the measurement handler and OnClosed.
        /// </summary>
        private readonly object m_tonesOffLock = new object();
        /// <summary>
        /// Null when no tones-off wait is pending. Otherwise every caller of WaitForTonesOff shares
        /// this single source until it is completed, faulted or timed out; each of those outcomes
        /// resets it to null.
        /// </summary>
        private TaskCompletionSource<bool> m_tonesOffTaskCompletionSource;
        /// <summary>
        /// Tick count when the current tones-off wait was created. The 10000 ms timeout in
        /// OnMeasurementComplete is measured from here.
        /// </summary>
        private int m_tonesOffTickCount;

        private readonly object m_powerOkLock = new object();
        /// <summary>
        /// Same sharing rule as the tones-off source, but it completes when transmitter power
        /// matches the commanded state and is stable. It also fails when the interlock opens.
        /// </summary>
        private TaskCompletionSource<bool> m_powerOkTaskCompletionSource;
        /// <summary>
        /// Tick count when the current power-ok wait was created. The 10000 ms timeout is measured
        /// from this value, not from each caller.
        /// </summary>
        private int m_powerOkTickCount;


        /// <summary>
        /// Gets the instrument serial number
        /// </summary>
        public string SerialNumber { get; protected set; }

        /// <summary>
        /// Gets the firmware version
        /// </summary>
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets the device ID. The device ID is unique to the instrument. The device ID is typically made up of the serial number of the instrument (displayed on the instrument) together with the serial numbers of instrument modules.
        /// </summary>
        public string DeviceId { get; protected set; }

        /// <summary>
        /// Gets the PNP identifier of the parent device that the instrument is attached
        /// </summary>
        public string ParentPnpId { get; protected set; }

        /// <summary>
        /// Gets a object that represents the iQA
        /// </summary>
        public IqaCore.Iqa Iqa { get; protected set; }

        /// <summary>
        /// Enable transmitter and receiver frequency synthesizers
        /// </summary>
        /// <param name="enabled">true to enable; otherwise, false</param>
        public void EnableSynths(bool enabled)
        {
            // The transmitters are handled in the order Tx1, Tx2, then the receiver. A
            // ConnectionException from any of them is swallowed and skips the ones after it.
            Logger?.LogInfo($"[AbstractTransceiver] Enable Synths: {enabled}");
            try
            {
                // Each synth is written only when its state differs from the request, so repeated
                // calls send no redundant commands.
                if (Iqa.Transmitter[TransmitterID.Tx1].Enabled != enabled)
                {
                    Iqa.Transmitter[TransmitterID.Tx1].Enabled = enabled;
                }

                if (Iqa.Transmitter[TransmitterID.Tx2].Enabled != enabled)
                {
                    Iqa.Transmitter[TransmitterID.Tx2].Enabled = enabled;
                }

                if (Iqa.Receiver.Enabled != enabled)
                {
                    Iqa.Receiver.Enabled = enabled;
                }
            }
            catch (ConnectionException) { }
        }

        /// <summary>
        /// Enable receiver frequency synthesizer
        /// </summary>
        /// <param name="enabled">true to enable; otherwise, false</param>
        public void EnableRxSynths(bool enabled)
        {
            // Unlike EnableSynths, this writes without comparing first and lets a
            // ConnectionException reach the caller.
            Iqa.Receiver.Enabled = enabled;
        }

        /// <summary>
        /// Occurs when the connection to the instrument has been closed
        /// </summary>
        public event EventHandler<EventArgs<IqaCore.ClosedInfo>> Closed;

        /// <summary>
        /// Occurs when instrument is updated with an IM point measurement
        /// </summary>
        public event EventHandler<PimUpdatedEventArgs> PimUpdated;

        /// <summary>
        /// Raises the connection Closed event
        /// </summary>
        /// <param name="e"></param>
        protected void OnClosed(EventArgs<IqaCore.ClosedInfo> e)
        {
            // Pending power-ok and tones-off waits fail on a lost connection so that callers do
            // not block until the timeout.
            lock (m_tonesOffLock)
            {
                // After the source is faulted it is reset to null, so the next WaitForTonesOff
                // call creates a fresh source instead of returning the faulted task.
                if (m_tonesOffTaskCompletionSource != null)
                {
                    m_tonesOffTaskCompletionSource.SetException(new ConnectionException("Connection lost waiting for tones off sync"));
                    m_tonesOffTaskCompletionSource = null;
                }
            }
            lock (m_powerOkLock)
            {
                if (m_powerOkTaskCompletionSource != null)
                {
                    m_powerOkTaskCompletionSource.SetException(new ConnectionException("Connection lost waiting for power ok sync"));
                    m_powerOkTaskCompletionSource = null;
                }
            }
            // Closed is raised only after both pending waits have been faulted.
            Closed?.Invoke(this, e);
        }

        /// <summary>
        /// Handles the completion of a measurement
        /// </summary>
        /// <param name="iqa">The iQA object that performed the measurment</param>
        /// <param name="info">The measurement info</param>
        protected void OnMeasurementComplete(IqaCore.Iqa iqa, IqaCore.MeasurementInfo info)
        {
            try
            {
                // RfOn is refreshed before anything else, so RfOnChanged fires ahead of any alarm
                // or PimUpdated events for this measurement.
                UpdateRfOn();
                // The alarm list is reconciled only when the measurement flags a change. Otherwise
                // Alarms, AlarmOn and m_interlockDoorOpen keep their previous values.
                if (info.AlarmsChanged)
                {
                    AlarmOn = info.AlarmsCount > 0;
                    // Check changes to alarms
                    List<string> oldAlarms = new List<string>(Alarms.Select(a => a.Name));

                    // Collects the name of every alarm reported now: firmware, receiver, the four
                    // synths and every transmitter. The removal pass below compares the old names
                    // against this list.
                    List<string> currentAlarms = new List<string>();
                    foreach (var alarm in Iqa.Alarms)
                    {
                        // AddAlarm records the name and raises AlarmAdded at once for a name that
                        // is new. Additions are therefore reported during the scan, and removals
                        // only after it.
                        AddAlarm(currentAlarms, new FirmwareAlarmDefinition((UInt64)alarm.Key, alarm.Value));
                    }

                    foreach (var alarm in Iqa.Receiver.Alarms)
                    {
                        AddAlarm(currentAlarms, new RxAlarmDefinition((UInt64)alarm.Key, alarm.Value));
                    }
                    // Covers both transmitter synths and both receiver local oscillators. Each
                    // synth alarm is keyed by its synth ID as well as its alarm code.
                    foreach (var synth in new IqaCore.Synth[]
                        {
                            Iqa.Transmitter[TransmitterID.Tx1].Synth,
                            Iqa.Transmitter[TransmitterID.Tx2].Synth,
                            Iqa.Receiver.LO1,
                            Iqa.Receiver.LO2
                        })
                    {
                        foreach (var kvp in synth.Alarms)
                        {
                            AddAlarm(currentAlarms, new SynthAlarmDefinition(synth.ID, (UInt64)kvp.Key, kvp.Value));
                        }
                    }
                    // A local flag is used so that m_interlockDoorOpen is written once, after
                    // every transmitter has been scanned.
                    var interlockDoorOpen = false;
                    // Iterates every value of the TransmitterID enum, and indexes Iqa.Transmitter
                    // with each one.
                    foreach (var id in Enum.GetValues(typeof(TransmitterID)))
                    {
                        foreach (var alarm in Iqa.Transmitter[(TransmitterID)id].Alarms)
                        {
                            // The transmitter alarm definition also receives the configured OEM
                            // HPA setting.
                            AddAlarm(currentAlarms, new TxAlarmDefinition((TransmitterID)id, (UInt64)alarm.Key, alarm.Value, Configuration.Tx.OemHpa));

                            // InterlockOpen = 0x10000000
                            if ((long)alarm.Key == (long)IqaCore.TransmitterAlarmId.InterlockOpen)
                            {
                                interlockDoorOpen = true;
                            }
                        }
                    }
                    m_interlockDoorOpen = interlockDoorOpen;
                    // Example: the old names are {A, B} and the current names are {B, C}. C was
                    // added during the scan, A is removed here with AlarmRemoved raised, and B is
                    // left untouched. RemoveAll drops every entry that carries the removed name.
                    foreach (string name in oldAlarms)
                    {
                        if (!currentAlarms.Contains(name))
                        {
                            Alarms.RemoveAll(a => a.Name == name);
                            OnAlarmRemoved(name);
                        }
                    }
                }
                // This runs for every measurement, valid or not. The checks are made in priority
                // order: an open interlock faults the wait; a wait older than 10000 ms times out;
                // and when both transmitters are commanded off and reported off, the wait
                // completes because there is no power to stabilize.
                lock (m_powerOkLock)
                {
                    if (m_powerOkTaskCompletionSource != null)
                    {
                        if (m_interlockDoorOpen)
                        {
                            m_powerOkTaskCompletionSource.SetException(new Exception("Interlock door opened"));
                            m_powerOkTaskCompletionSource = null;
                            Logger?.LogDebug("PowerOkTask - Interlock door opened");
                        }
                        else if (Environment.TickCount - m_powerOkTickCount > 10000)
                        {
                            m_powerOkTaskCompletionSource.SetException(new TimeoutException("Timed out waiting for power ok sync"));
                            m_powerOkTaskCompletionSource = null;
                            Logger?.LogDebug("PowerOkTask Timed out");
                        }
                        else if (!Tx[TransmitterID.Tx1].CommandedOnState && !info.Tx[TransmitterID.Tx1].PowerOn
                            && !Tx[TransmitterID.Tx2].CommandedOnState && !info.Tx[TransmitterID.Tx2].PowerOn)
                        {
                            m_powerOkTaskCompletionSource.SetResult(true);
                            m_powerOkTaskCompletionSource = null;
                            Logger?.LogDebug($"PowerOkTaskComplete. Tones are off");
                        }
                    }
                }
                lock (m_tonesOffLock)
                {
                    // The tones-off wait times out only when a measurement arrives, so without
                    // measurements the task finishes only when the connection closes.
                    if (m_tonesOffTaskCompletionSource != null && Environment.TickCount - m_tonesOffTickCount > 10000)
                    {
                        m_tonesOffTaskCompletionSource.SetException(new TimeoutException("Timed out waiting for tones off sync"));
                        m_tonesOffTaskCompletionSource = null;
                        Logger?.LogDebug("TonesOffTask Timed out");
                    }
                }
                // An invalid measurement goes only through the timeout checks above. It completes
                // no wait and publishes no point.
                if (info.IsValid)
                {
                    // The tones-off wait completes on the first valid measurement that reports
                    // both transmitters powered off.
                    if (!info.Tx[TransmitterID.Tx1].PowerOn && !info.Tx[TransmitterID.Tx2].PowerOn)
                    {
                        lock (m_tonesOffLock)
                        {
                            if (m_tonesOffTaskCompletionSource != null)
                            {
                                m_tonesOffTaskCompletionSource.SetResult(true);
                                m_tonesOffTaskCompletionSource = null;
                                Logger?.LogDebug($"TonesOffTaskComplete");
                            }
                        }
                    }

                    // The power-ok wait completes when each transmitter's reported power-on
                    // matches its commanded state and each reports PowerOk. Example: Tx1 is
                    // commanded on and reported on, Tx2 is commanded off and reported off, and
                    // both report PowerOk, so the wait completes.
                    if (info.Tx[TransmitterID.Tx1].PowerOn == Tx[TransmitterID.Tx1].CommandedOnState && info.Tx[TransmitterID.Tx1].PowerOk
                        && info.Tx[TransmitterID.Tx2].PowerOn == Tx[TransmitterID.Tx2].CommandedOnState && info.Tx[TransmitterID.Tx2].PowerOk)
                    {
                        lock (m_powerOkLock)
                        {
                            if (m_powerOkTaskCompletionSource != null)
                            {
                                m_powerOkTaskCompletionSource.SetResult(true);
                                m_powerOkTaskCompletionSource = null;
                                Logger?.LogDebug($"PowerOkTaskComplete");
                            }
                        }
                    }

                    // The check is exact equality with the set point. Example: a mismatched
                    // measurement at tick 5000 resets the settle time, so a matching measurement
                    // at 5080 is dropped and one at 5120 is published.
                    if (info.RxFrequency_kHz == Iqa.Receiver.FrequencySetPoint_kHz)
                    {
                        if (Environment.TickCount - m_rxFreqSettlingTime > 100)
                        {
                            // The point mixes values taken from the measurement (PowerOn,
                            // DutPower) with live wrapper values (frequency, setpoint,
                            // temperature, PowerOk). If a measured DutPower_dBm has no value,
                            // .Value throws, and the general catch forwards that exception to the
                            // Exception event.
                            var tx = new Dictionary<TransmitterID, MeasurementTxData>();

                            foreach (var txId in Enum.GetValues(typeof(TransmitterID)))
                            {
                                tx[(TransmitterID)txId] = new MeasurementTxData(
                                    info.Tx[(TransmitterID)txId].PowerOn,
                                    Tx[(TransmitterID)txId].Frequency_kHz,
                                    info.Tx[(TransmitterID)txId].DutPower_dBm.Value,
                                    Tx[(TransmitterID)txId].DutPowerSetpoint_dBm,
                                    Tx[(TransmitterID)txId].Temperature_degC,
                                    Tx[(TransmitterID)txId].PowerOk);
                            }

                            // The point is stamped with the measurement's own tick count, not with
                            // the time it was published.
                            PimUpdated?.Invoke(this, new PimUpdatedEventArgs(
                                info.TickCount,
                                new MeasurementPoint(
                                    info.RxFrequency_kHz,
                                    info.DutRxPower_dBm.Value,
                                    tx)));
                        }
                        else
                        {
                            Logger?.LogDebug($"MeasurementComplete - Not valid. Waiting for frequency to settle, Expected F: {Iqa.Receiver.FrequencySetPoint_kHz}");
                        }
                    }
                    else
                    {
                        Logger?.LogDebug($"MeasurementComplete - Not valid. Info F: {info.RxFrequency_kHz}, Expected F: {Iqa.Receiver.FrequencySetPoint_kHz}");
                        // Restarts the settle window, so a retuned receiver needs more than 100 ms
                        // of matching measurements before points are published again.
                        m_rxFreqSettlingTime = Environment.TickCount;
                    }
                }
                else
                {
                    Logger?.LogDebug($"MeasurementComplete - Not valid. F: {info.RxFrequency_kHz}, P: {info.DutRxPower_dBm.GetValueOrDefault()}");
                }
            }
            catch (ConnectionException)
            {
                Logger?.LogWarning("[AbstractTransceiver.OnMeasurementComplete] Connection lost");
            }
            catch (Exception e)
            {
                OnException(new EventArgs<Exception>(e));
            }
        }

        //
        // Alarms
        //

        /// <summary>
        /// Gets a list of alarms that currently apply to this instrument
        /// </summary>
        public List<AlarmDefinition> Alarms { get; protected set; }

        /// <summary>
        /// Occurs when an alarm is added
        /// </summary>
        public event EventHandler<AlarmEventArgs> AlarmAdded;

        /// <summary>
        /// Occurs when an alarm is removed
        /// </summary>
        public event EventHandler<string> AlarmRemoved;

        /// <summary>
        /// Occurs when an exception (e.g. from background polling) is caught
        /// </summary>
        public event EventHandler<EventArgs<Exception>> Exception;

        /// <summary>
        /// Gets a value indicating if there are any instrument alarms that apply
        /// </summary>
        protected bool AlarmOn
        {
            get => m_alarmOn;
            set
            {
                if (m_alarmOn != value)
                {
                    m_alarmOn = value;
                }
            }
        }

        /// <summary>
        /// The name is always added to the list, even when it is a duplicate. Alarms gets the
        /// definition and AlarmAdded fires only when no entry with that name exists yet, so this
        /// path keeps at most one entry per name.
        /// </summary>
        private void AddAlarm(List<string> names, AlarmDefinition alarmDefinition)
        {
            names.Add(alarmDefinition.Name);
            if (!Alarms.Any(a => a.Name == alarmDefinition.Name))
            {
                Alarms.Add(alarmDefinition);
                OnAlarmAdded(new AlarmEventArgs(alarmDefinition));
            }
        }

        private void OnAlarmAdded(AlarmEventArgs e)
        {
            AlarmAdded?.Invoke(this, e);
        }

        private void OnAlarmRemoved(string name)
        {
            AlarmRemoved?.Invoke(this, name);
        }

        /// <summary>
        /// Raises the Exception event
        /// </summary>
        /// <param name="e"></param>
        protected void OnException(EventArgs<Exception> e)
        {
            Exception?.Invoke(this, e);
        }
        //
        // IqaLogger
        //

        /// <summary>
        /// Gets the LevelledLogger used by the core assembly for logging internal messages
        /// </summary>
        public LevelledLogger Logger => Iqa.Logger;

        /// <summary>
        /// Gets the file name of the DLOG database file backing the IQA logger
        /// (Only available when LogEnabled = true)
        /// </summary>
        public string DLogFileName { get; protected set; }

        /// <summary>
        /// Gets the file name of the iQA core logging
        /// (Only available when LogEnabled = true)
        /// </summary>
        public string CoreLogFileName { get; protected set; }

        /// <summary>
        /// Gets the file name of the RTF return loss sweep log file. 
        /// The log file is created at the start of a sweep. 
        /// This is null if ReturnLossSweepLoggingEnabled is disabled
        /// (Only available when LogEnabled = true)
        /// </summary>
        public string ReturnLossLogFileName { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating if logging is enabled for instument
        /// </summary>
        public bool LogEnabled
        {
            get => m_logEnabled;
            set
            {
                if (m_logEnabled != value)
                {
                    m_logEnabled = value;
                    // Enabling opens a log manager on DLogFileName with a 10 MB database cap and a
                    // 50 MB archive cap, wraps it in a database logger for the iQA, and starts it.
                    if (value)
                    {
                        Logger?.LogDebug("Enabling iQA logging - " + SerialNumber);
                        try
                        {
                            Gardezo.DLog.LogManager logManager = new Gardezo.DLog.LogManager(DLogFileName)
                            {
                                MaxDatabaseSize_megabytes = 10,
                                MaxArchiveSize_megabytes = 50
                            };

                            m_iqaLogger = new IqaLogger.IqaDbLogger(Iqa, logManager);
                            // Errors raised by the log manager are written to the core logger
                            // rather than thrown.
                            m_iqaLogger.LogManager.Exception += delegate (Exception exception)
                            {
                                Logger?.LogError("IQA DLog Exception.", exception);
                            };
                            m_iqaLogger.Start();

                        }
                        catch (Exception e)
                        {
                            // A failure to create the DLOG file is only logged. Core logging below
                            // is still enabled.
                            Logger?.LogDebug($"Unable to create DLOG file - {SerialNumber}. {e}");
                        }

                        Iqa.Logger.Enabled = true;
                    }
                    else
                    {
                        Logger?.LogDebug("Disabling iQA logging - " + SerialNumber);
                        // Disabling stops the database logger and disposes its log manager if one
                        // was created. The core logger is turned off either way.
                        m_iqaLogger?.Stop();
                        m_iqaLogger?.LogManager.Dispose();
                        Iqa.Logger.Enabled = false;
                    }
                }
            }
        }
        //
        // Ranger
        //
        /// <summary>
        /// Gets the list of supported ranger models
        /// </summary>
        public List<string> SupportedRtfModels { get; protected set; }

        /// <summary>
        /// Gets or sets the ranger serial number. The serial number is used by the instrument to automatically 
        /// reconnect on next power on. Setting this will immediately close the current connection (if any) and attempt to connect to the 
        /// new ranger serial number. 
        /// Set to empty string for no Ranger
        /// </summary>
        public string LinkedRtfSerial
        {
            get
            {
                // With no ranger the getter returns an empty string, and the setter ignores the
                // value.
                if (Ranger == null)
                {
                    return "";
                }
                return Ranger.LinkedRtfSerial;
            }
            set
            {
                if (Ranger != null)
                {
                    // A new serial restarts the link in this order: deactivate, store the serial,
                    // then activate. The cast selects the SerialPort overload of Activate. The
                    // ranger's status is then copied, and LinkedRangerChanged is raised with the
                    // new serial.
                    if (Ranger.LinkedRtfSerial != value)
                    {
                        Logger?.LogInfo("[AbstractTransceiver] Updating LinkedRTFSerial. Instrument: " + SerialNumber + ", RTF: " + value);
                        Ranger.Deactivate();
                        Ranger.LinkedRtfSerial = value;
                        Ranger.Activate((SerialPort)null);
                        RangerStatus = Ranger.Status;
                        LinkedRangerChanged?.Invoke(this, new EventArgs<string>(value));
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the ranger IP address.The IP address is used by the instrument to automatically reconnect on next power on. 
        /// Setting this will immediately close the current connection (if any) and attempt to connect to the new ranger IP address. 
        /// Set to empty string for no Ranger
        /// </summary>
        public string LinkedRtfIpAddress
        {
            get
            {
                if (Ranger == null)
                {
                    return "";
                }
                return Ranger.LinkedRtfIpAddress;
            }
            set
            {
                if (Ranger != null)
                {
                    // Same restart sequence as the serial setter, but activation passes the new
                    // address together with a fixed port string. RangerStatus is not copied here;
                    // it changes only through OnRangerStatusChanged.
                    if (Ranger.LinkedRtfIpAddress != value)
                    {
                        Logger?.LogInfo("[AbstractTransceiver] Updating LinkedRTFIPAddress. Instrument: " + SerialNumber + ", RTF: " + value);
                        Ranger.Deactivate();
                        Ranger.LinkedRtfIpAddress = value;
                        Ranger.Activate(value, "9997");
                        LinkedRangerChanged?.Invoke(this, new EventArgs<string>(value));
                    }
                }
            }
        }

        /// <summary>
        /// Gets an object that represents the RTF ranger attached to the instrument. This will be null if there is no ranger attached
        /// </summary>
        public IqaCore.Ranger Ranger
        {
            // Every ranger member in this class checks this for null before using it. Return loss
            // sweeps throw InvalidOperationException when it is null.
            get;
            protected set;
        }

        /// <summary>
        /// Gets the current Ranger model. 
        /// Set to empty string if no ranger
        /// </summary>
        public string RangerModel => Ranger != null ? Ranger.Model : "";

        /// <summary>
        /// Raised when ranger DTP calibration is saved
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnDtpCalibrationResult(object sender, DtpCalibrationEventArgs e)
        {
            // On success, the sweeper's DTP calibration is written to the per-ranger file that
            // OnRangerOpened reads, with the duration taken from the RTF configuration for the
            // ranger's model. Write failures and calibration failures are both logged, not thrown.
            if (e.Exception == null)
            {
                try
                {
                    string calFileName = Path.Combine(m_dtpCalibrationDir, Ranger.SerialNumber + ".xml");
                    Iqa.Sweeper.DtpCalibration.Write(calFileName, Iqa.Configuration.RTF[Ranger.Model].DTPCalDuration_hrs);
                    Logger?.LogInfo("[AbstractTransceiver] DTP Calibration Saved: " + calFileName);
                }
                catch (Exception ex)
                {
                    Logger?.LogError("[AbstractTransceiver] Error saving DTP Calibration.", ex);
                }
            }
            else
            {
                Logger?.LogError("[AbstractTransceiver] DTP Calibration Exception.", e.Exception);
            }
        }

        /// <summary>
        /// Raised when Ranger calibration transfer complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="mode"></param>
        /// <param name="exception"></param>
        protected void OnRangerCalibrationTransferComplete(object sender, TransferMode mode, Exception exception)
        {
            // A successful transfer is not logged; only a failure is.
            if (exception != null)
            {
                Logger?.LogError("[AbstractTransceiver] Failed to load Ranger Calibration.", exception);
            }
        }

        /// <summary>
        /// Raised when linked RTF changes
        /// </summary>
        public event EventHandler<EventArgs<string>> LinkedRangerChanged;

        /// <summary>
        /// Raised when an RL sample result is available
        /// </summary>
        public event RtfReflectometer.ResultEventHandler RangerReturnLossResult
        {
            add
            {
                // The handler is attached to the reflectometer only when a ranger exists at the
                // moment of subscription. A subscription made with no ranger is dropped and is not
                // attached when a ranger appears later.
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Result += value;
                }
            }
            remove
            {
                // Removal goes to whatever ranger is current, so it only detaches the handler if
                // that ranger is the one it was added to.
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Result -= value;
                }
            }
        }

        /// <summary>
        /// Raised when an RL sweep or calibration sweep is progressing, such as when a new step is available
        /// </summary>
        public event RtfReflectometer.ProgressEventHandler RangerReturnLossProgress
        {
            // Same rule as the result event: the progress handler attaches only when a ranger
            // exists when it is subscribed.
            add
            {
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Progress += value;
                }
            }
            remove
            {
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Progress -= value;
                }
            }
        }

        /// <summary>
        /// Raised when an RL sweep or calibration sweep is stopped. This could be because the sweep completed, or was stopped by a StopSweep command.
        /// Check the EventArgs GotRange and Aborted members to determine if the sweep was successful
        /// </summary>
        public event EventHandler<RtfCore.StoppedEventArgs> RangerReturnLossStopped
        {
            // Same rule again for the stopped event: with no ranger present, both add and remove
            // do nothing.
            add
            {
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Stopped += value;
                }
            }
            remove
            {
                if (Ranger != null)
                {
                    Ranger.Reflectometer.Stopped -= value;
                }
            }
        }

        /// <summary>
        /// Start a Return Loss sweep
        /// </summary>
        /// <param name="freqRange_kHz"></param>
        /// <param name="range_m"></param>
        /// <param name="velocityFactor"></param>
        /// <param name="calcDistance"></param>
        /// <param name="continuous"></param>
        /// <param name="internalSynth"></param>
        /// <param name="interpolatePeaks"></param>
        /// <param name="calcProny"></param>
        public void StartReturnLossSweep(Gardezo.Platform.Range freqRange_kHz, double range_m, double velocityFactor,
                 bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny)
        {
            Logger?.LogInfo("[AbstractTransceiver] Start RL Sweep");
            // With no ranger, this throws before the receiver band or the synths are changed.
            if (Ranger == null)
            {
                throw new InvalidOperationException("Unable to perform Return Loss sweep. RTF is not available");
            }

            // The reflectometer's step for the requested range and velocity factor is rounded down
            // to whole kHz; for example, 1234.7 becomes 1234. This line is outside the try block,
            // so its exceptions reach the caller.
            double step_kHz = Math.Floor(Ranger.Reflectometer.CalculateFrequencyStep_kHz(range_m, velocityFactor));
            try
            {
                // The current band is saved first so StopReturnLossSweep can restore it. The
                // receiver is then switched to the return loss band configured for the ranger's
                // model.
                m_highBand = Iqa.Receiver.HighBand;
                Iqa.Receiver.HighBand = Iqa.Configuration.RTF[Ranger.Model].RLRxHighBand;
                // Turns off both transmitter synths and the receiver synth. StopReturnLossSweep
                // restores only the receiver band, not the synths.
                EnableSynths(false);

                Ranger.Reflectometer.StartSweep(freqRange_kHz, step_kHz, velocityFactor, calcDistance, continuous, internalSynth, interpolatePeaks, calcProny);
            }
            catch (ConnectionException) { }
        }

        /// <summary>
        /// Stops a currently running Return Loss sweep
        /// </summary>
        public void StopReturnLossSweep()
        {
            Logger?.LogInfo("[AbstractTransceiver] Stop RL Sweep");
            if (Ranger == null)
            {
                throw new InvalidOperationException("Unable to stop Return Loss sweep. RTF is not available");
            }

            try
            {
                // The sweep is stopped before the band is restored. A ConnectionException from
                // StopSweep is swallowed, and the band is then left as the sweep set it.
                Ranger.Reflectometer.StopSweep();
                Iqa.Receiver.HighBand = m_highBand;
            }
            catch (ConnectionException) { }
        }

        /// <summary>
        /// Handler of the ranger object events
        /// </summary>
        protected void OnRangerError(IqaCore.Ranger sender, string message, Exception e)
        {
            // The message is always logged as a warning. The exception, when present, is logged
            // separately as an error.
            Logger?.LogWarning("[AbstractTransceiver] " + sender.Model + " Ranger Error - " + message);
            if (e != null)
            {
                Logger?.LogError("[AbstractTransceiver] " + sender.Model + " Ranger Error.", e);
            }
        }

        /// <summary>
        /// Gets the current state of the ranger
        /// </summary>
        public IqaCore.Ranger.State RangerStatus
        {
            get;
            protected set;
        }

        /// <summary>
        /// Raised when ranger status changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="status"></param>
        protected void OnRangerStatusChanged(IqaCore.Ranger sender, IqaCore.Ranger.State status)
        {
            Logger?.LogInfo($"[AbstractTransceiver] {sender.Model} Status changed - {status}");
            // RangerStatus is updated from this event and from the serial setter.
            RangerStatus = status;
        }

        /// <summary>
        /// Raised when ranger registers a status update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="description"></param>
        /// <param name="progress"></param>
        protected void OnRangerStatusUpdate(RtfCore.RTF sender, string description, int progress)
        {
            Logger?.LogInfo($"[AbstractTransceiver] {sender.Model} Status Update:{description}:{progress}");
        }

        /// <summary>
        /// Raised when ranger has been opened
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnRangerOpened(object sender, EventArgs e)
        {
            Logger?.LogInfo($"[AbstractTransceiver] Ranger opened {Ranger.SerialNumber} in {Ranger.Status} state");
            // An unsupported model, or a configuration with an empty monitor port range, is
            // reported as a ranger error. In that case no calibration or configuration is loaded.
            if (!SupportedRtfModels.Contains(Ranger.Model) || Iqa.Configuration.Rx.MonitorPortRange_kHz.IsEmpty)
            {
                OnRangerError(Ranger, $"RTF ({Ranger.Model}) is not supported by this instrument ({Iqa.Configuration.Model})", null);
                return;
            }

            // The DTP calibration is loaded from the per-ranger file when it exists. An unreadable
            // file is reported and replaced by an empty calibration, and a missing file also gives
            // an empty calibration.
            string dtpCalFileName = Path.Combine(m_dtpCalibrationDir, Ranger.SerialNumber + ".xml");
            if (File.Exists(dtpCalFileName))
            {
                try
                {
                    Iqa.Sweeper.DtpCalibration = new DtpCalibration(dtpCalFileName);
                }
                catch (Exception ex)
                {
                    OnRangerError(Ranger, "Error reading DtpCalibration file (" + dtpCalFileName + "). Continuing with an empty cal", ex);
                    Iqa.Sweeper.DtpCalibration = new DtpCalibration();
                }
            }
            else
            {
                Iqa.Sweeper.DtpCalibration = new DtpCalibration();
            }


            try
            {
                // Example: a config path of C:\cfg\iqa.xml with model ModelA and an empty build
                // gives C:\cfg\RTF\ModelA-A.xml. A null or empty build defaults to "A".
                DirectoryInfo di = Directory.GetParent(m_configPath);
                string build = string.IsNullOrEmpty(Ranger.Build) ? "A" : Ranger.Build;
                string configFileName = Path.Combine(di.FullName, "RTF", Ranger.Model + "-" + build + ".xml");
                Ranger.Configuration.Read(configFileName);
            }
            catch (Exception ex)
            {
                OnRangerError(Ranger, "Error reading ranger configuration file", ex);
            }

            // Each loading step reports its own failure through OnRangerError and does not stop
            // the steps after it.
            try
            {
                Ranger.Calibration.Load();
            }
            catch (Exception ex)
            {
                OnRangerError(Ranger, "Error reading ranger calibration from device", ex);
            }
        }

        /// <summary>
        /// Raised when ranger has been closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        /// <param name="e"></param>
        protected void OnRangerClosed(IqaCore.Ranger sender, string message, Exception e)
        {
            Logger?.LogInfo("[AbstractTransceiver] " + sender.Model + " Ranger Closed - " + message);
            if (e != null)
            {
                Logger?.LogError("[AbstractTransceiver] " + sender.Model + " Ranger Error", e);
            }
        }
        /// <summary>
        /// Gets the instrument configuration
        /// </summary>
        public TransceiverConfiguration Configuration { get; protected set; }

        /// <summary>
        /// Gets or sets the calibration parameters used by the instrument
        /// </summary>
        public TransceiverCalibration Calibration
        {
            get => m_calibration;
            set
            {
                // The value is always stored. It is pushed to the iQA only when both the iQA and
                // the value are non-null, so assigning null leaves the iQA's previous calibration
                // in place.
                m_calibration = value;
                if (Iqa != null && value != null)
                {
                    Iqa.Calibration = value;
                }
            }
        }
        /// <summary>
        /// Gets a value indicating if the PIM transceiver supports attenuated return loss (ACE)
        /// </summary>
        public virtual bool IsAceSupported => true;

        /// <summary>
        /// Start communication with the instrument. 
        /// </summary>
        public virtual void Start()
        {
            Logger?.LogInfo("[BPIMCore.AbstractTransceiver] Calling Start");
            // The steps run in order: open (which returns the firmware version), clear alarms,
            // then power and bias the transmitters. Any exception propagates to the caller after
            // the lock is released.
            lock (m_communicationLock)
            {
                FirmwareVersion = Iqa.Open(m_connectionString);
                Iqa.ClearAlarms();
                PowerAndBiasTransmitters();
            }

            Logger?.LogInfo("[BPIMCore.AbstractTransceiver] Start Complete");
        }

        /// <summary>
        /// Open and close instrument connection to check power
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckTransceiverPower()
        {
            lock (m_communicationLock)
            {
                // The flag is raised only for the duration of the power check. The check uses the
                // same connection string as Start.
                m_CheckingPower = true;
                var ret = Iqa.CheckPower(m_connectionString);
                m_CheckingPower = false;
                return ret;
            }
        }

        /// <summary>
        /// Stop communication with the instrument. This will call Close on the current instrument channel
        /// </summary>
        public virtual void Stop()
        {
            // Closes the connection and shuts down the database logger under the same lock as
            // Start. The m_logEnabled flag behind LogEnabled is not changed here.
            lock (m_communicationLock)
            {
                Logger?.LogInfo("[AbstractTransceiver] Stop()");
                Iqa.Close();
                m_iqaLogger?.Stop();
                m_iqaLogger?.LogManager.Dispose();
                Iqa.Logger.Enabled = false;
            }
        }

        /// <summary>
        /// Gets a value indicating if the communication port has been opened
        /// </summary>
        public bool IsOpen => Iqa.IsOpen;

        /// <summary>
        /// Check if the specified Rx frequency is affected by a third order intermodulation spur from the current TX frequency settings
        /// </summary>
        /// <param name="rxFreq_kHz"></param>
        /// <returns></returns>
        public bool IsSpurGenerated(double rxFreq_kHz)
        {
            // This uses the iQA transmitters' actual frequencies, which include any spur avoidance
            // offset, not the wrapper frequencies that have the offset removed.
            return IsSpurGenerated(Iqa.Transmitter[TransmitterID.Tx1].Frequency_kHz, Iqa.Transmitter[TransmitterID.Tx2].Frequency_kHz, rxFreq_kHz);
        }

        /// <summary>
        /// Check if a third order intermodulation spur is generated by the specified transmit and receive frequencies
        /// </summary>
        /// <param name="tone1Freq_kHz"></param>
        /// <param name="tone2Freq_kHz"></param>
        /// <param name="rxFreq_kHz"></param>
        /// <returns></returns>
        public bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
        {
            return Iqa.Receiver.IsSpurGenerated(tone1Freq_kHz, tone2Freq_kHz, rxFreq_kHz);
        }

        /// <summary>
        /// Get generatede frequency offsets and whether an offset is required to move the IM product out of band
        /// </summary>
        ///  <param name="tone1Freq_kHz">Tx 1 frequecny</param>
        /// <param name="tone2Freq_kHz">Tx 2 frequecny</param>
        /// <param name="imProduct">IM product order and frequency scheme to use</param>
        /// <returns></returns>
        public Dictionary<TransmitterID, double> AvoidSpur(double tone1Freq_kHz, double tone2Freq_kHz, Product imProduct)
        {
            // Both offsets start at zero, and the returned dictionary always has Tx1 and Tx2 keys.
            // Zero offsets mean no change: either no spur, an out-of-band receive frequency, no
            // matching frequency spacing, or avoidance that failed.
            double offset1Khz = 0;
            double offset2Khz = 0;

            bool tx1HighBand = false;
            bool tx2HighBand = false;

            // The receive frequency comes from the IM product's order and side applied to the two
            // tones.
            double rxFreqKhz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz, tone2Freq_kHz);

            if (!IsSpurGenerated(tone1Freq_kHz, tone2Freq_kHz, rxFreqKhz))
            {
                Logger?.LogInfo($"No {imProduct} spur generated at Tx: ({tone1Freq_kHz}, {tone2Freq_kHz}) Offsets set to 0");
                return new Dictionary<TransmitterID, double>
                    {
                        { TransmitterID.Tx1, offset1Khz },
                        { TransmitterID.Tx2, offset2Khz }
                    };
            }

            // This check uses the transceiver Configuration's receiver bands. The later checks use
            // Iqa.Configuration.
            if (!Configuration.Rx.LowBand_kHz.Contains(rxFreqKhz) && !Configuration.Rx.HighBand_kHz.Contains(rxFreqKhz))
            {
                Logger?.LogInfo($"Rx frequency {rxFreqKhz} generated at Tx: ({tone1Freq_kHz}, {tone2Freq_kHz}) is not in band. Offsets set to 0");
                return new Dictionary<TransmitterID, double>
                    {
                        { TransmitterID.Tx1, offset1Khz },
                        { TransmitterID.Tx2, offset2Khz }
                    };
            }

            // Only one tone is moved, by 100 kHz, depending on which pair of frequencies is
            // exactly 180000 kHz apart: the two tones (high side moves Tx2 down, low side moves
            // Tx1 up), the receive frequency and tone 1 (Tx2 down), or the receive frequency and
            // tone 2 (Tx1 up). If no pair matches, both offsets stay zero.
            if (Math.Abs(tone1Freq_kHz - tone2Freq_kHz) == 180000)
            {
                if (imProduct.Side == ProductSide.High)
                {
                    offset2Khz = -100;
                }
                else
                {
                    offset1Khz = 100;
                }
            }
            else if (Math.Abs(rxFreqKhz - tone1Freq_kHz) == 180000)
            {
                offset2Khz = -100;
            }
            else if (Math.Abs(rxFreqKhz - tone2Freq_kHz) == 180000)
            {
                offset1Khz = 100;
            }

            // The band that contains the original tone decides which band the shifted tone must
            // stay in. If the shift would leave that band, only the sign is flipped and the
            // flipped value is not rechecked. Example: a tone at the top edge of the low band with
            // a +100 offset gets -100. A tone in neither band keeps its offset and is treated as
            // low band later.
            if (Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz))
            {
                if (!Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset1Khz))
                {
                    offset1Khz = -offset1Khz;
                }
            }
            else if (Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz))
            {
                tx1HighBand = true;
                if (!Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset1Khz))
                {
                    offset1Khz = -offset1Khz;
                }
            }

            // Tx2 follows the same band and sign-flip rule as Tx1, and records whether it sits in
            // its high band.
            if (Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz))
            {
                if (!Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset2Khz))
                {
                    offset2Khz = -offset2Khz;
                }
            }
            else if (Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz))
            {
                tx2HighBand = true;
                if (!Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset2Khz))
                {
                    offset2Khz = -offset2Khz;
                }
            }

            // The receive frequency is recomputed with the offsets applied. It must stay in the
            // same receiver band that the unshifted receive frequency was in.
            double offsetRxFreqKhz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz + offset1Khz, tone2Freq_kHz + offset2Khz);

            if ((Iqa.Configuration.Rx.LowBand_kHz.Contains(rxFreqKhz) && !Iqa.Configuration.Rx.LowBand_kHz.Contains(offsetRxFreqKhz))
            || (Iqa.Configuration.Rx.HighBand_kHz.Contains(rxFreqKhz) && !Iqa.Configuration.Rx.HighBand_kHz.Contains(offsetRxFreqKhz)))
            {
                Logger?.LogInfo($"Offset results in Rx ({offsetRxFreqKhz}) outside of band - ({Iqa.Configuration.Rx.LowBand_kHz}). Switching Tx offsets");
                // When the shifted receive frequency leaves its band, the nonzero offset, with its
                // current sign, is moved to the other tone. This happens only if that tone plus
                // the offset stays inside the tone's own band; otherwise the offsets are kept as
                // they are.
                if (offset1Khz != 0)
                {
                    if ((tx2HighBand && Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset1Khz))
                        || (!tx2HighBand && Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset1Khz)))
                    {
                        offset2Khz = offset1Khz;
                        offset1Khz = 0;

                    }
                }
                else if (offset2Khz != 0)
                {
                    if ((tx1HighBand && Iqa.Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset2Khz))
                        || (!tx1HighBand && Iqa.Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset2Khz)))
                    {
                        offset1Khz = offset2Khz;
                        offset2Khz = 0;
                    }
                }

                offsetRxFreqKhz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz + offset1Khz, tone2Freq_kHz + offset2Khz);

                // The final check accepts either receiver band. If neither contains the result,
                // both offsets are reset to zero and the spur is left in place.
                if (!Iqa.Configuration.Rx.LowBand_kHz.Contains(offsetRxFreqKhz) && !Iqa.Configuration.Rx.HighBand_kHz.Contains(offsetRxFreqKhz))
                {
                    Logger?.LogWarning("Spur avoidance unsuccessful. Corrected Rx frequency is outside of the available bands");
                    offset1Khz = 0;
                    offset2Khz = 0;
                }
            }

            return new Dictionary<TransmitterID, double>
                {
                    { TransmitterID.Tx1, offset1Khz },
                    { TransmitterID.Tx2, offset2Khz }
                };
        }

        /// <summary>
        /// Gets or sets the receiver frequency
        /// </summary>
        public double ReceiverFrequency_kHz
        {
            get => Iqa.Receiver.Frequency_kHz;
            set
            {
                try
                {
                    // The value is written when either the readback or the set point differs.
                    // Example: the set point already equals the value but the receiver reads 100
                    // kHz off, so the frequency is sent again. Connection errors are logged at
                    // debug level, not thrown.
                    if (Iqa.Receiver.Frequency_kHz != value
                        || Iqa.Receiver.FrequencySetPoint_kHz != value)
                    {
                        Iqa.Receiver.Frequency_kHz = value;
                    }
                }
                catch (ConnectionException e)
                {
                    Logger?.LogDebug($"Error setting Rx frequency. {e}");
                }
            }
        }

        /// <summary>
        /// Exposes the flag that CheckTransceiverPower raises during its check. External code can
        /// also set it directly.
        /// </summary>
        public bool CheckingPower
        {
            get => m_CheckingPower;
            set => m_CheckingPower = value;
        }
        /// <summary>
        /// Gets or sets the receiver test port cable loss compensation
        /// </summary>
        public double RxTestPortCableLoss_dB
        {
            get => Iqa.Receiver.TestPortCableLoss_dB;
            set => Iqa.Receiver.TestPortCableLoss_dB = value;
        }
        /// <summary>
        /// Enables short 20ms Rx polling
        /// </summary>
        public bool EnableFastRxPoll
        {
            // WaitForPowerOk and IQATransmitter.SetTargetPower turn this off while they wait and
            // set it to true afterwards, whatever it was before. IqaSweeper restores its previous
            // value instead.
            get => Iqa.EnableFastRxPoll;
            set => Iqa.EnableFastRxPoll = value;
        }

        /// <summary>
        /// Enables and disables the use of attennuator and 30dB Low Noise Amp. For test purposes only
        /// </summary>
        public bool RxAttennuatorControlEnabled
        {
            get => Iqa.Receiver.AttenuatorControlEnabled;
            set => Iqa.Receiver.AttenuatorControlEnabled = value;
        }

        /// <summary>
        /// Gets if the instrument has an interlock module fitted. If fitted the interlock module is invulnerable when
        /// connected an instrument
        /// </summary>
        public bool InterlockModuleFitted => Iqa.InterlockModuleFitted;

        /// <summary>
        /// Gets if interlock is open
        /// </summary>
        public bool InterlockDoorOpen => m_interlockDoorOpen;

        //
        // Tx
        //
        /// <summary>
        /// Gets ITransmitters for Tx1 and Tx2
        /// </summary>
        public Dictionary<TransmitterID, ITransmitter> Tx { get; protected set; }
        /// <summary>
        /// Power the Tx modules connected to the transceiver and apply gate-bias.
        /// </summary>
        public void PowerAndBiasTransmitters()
        {
            // Find max bias mode from calibration.
            foreach (var kvp in Iqa.Transmitter)
            {
                // Each transmitter gets the highest bias mode listed in its calibration before the
                // iQA powers and biases them. An empty list of calibration bias modes makes Max
                // throw InvalidOperationException.
                kvp.Value.BiasMode = kvp.Value.CalibrationBiasModes.Max();
            }
            Iqa.PowerAndBiasTransmitters();
        }

        /// <summary>
        /// Raised when the RF on state changes
        /// </summary>
        public event EventHandler<EventArgs<bool>> RfOnChanged;

        /// <summary>
        /// Gets a value indicating if RF is on. This is true if either Tx1 or Tx2 are on and above the RF_ON power level
        /// </summary>
        public bool RfOn
        {
            get => m_rfOn;
            private set
            {
                // RfOnChanged is raised only on a transition, not on every update.
                if (m_rfOn != value)
                {
                    m_rfOn = value;
                    RfOnChanged?.Invoke(this, new EventArgs<bool>(value));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating if RF tones are commanded on
        /// </summary>
        public bool RfCommandedOn => Tx[TransmitterID.Tx1].CommandedOnState || Tx[TransmitterID.Tx2].CommandedOnState;

        /// <summary>
        /// Update the IsOn state
        /// </summary>
        protected void UpdateRfOn()
        {
            try
            {
                // Reads the live tone state of both transmitters, not the state reported by the
                // last measurement.
                RfOn = Tx[TransmitterID.Tx1].On || Tx[TransmitterID.Tx2].On;
            }
            catch (ConnectionException)
            {
                RfOn = false;
            }
        }

        /// <summary>
        /// Returns task that completes when tones are off in the next measurement.
        /// </summary>
        public Task WaitForTonesOff()
        {
            // Blocks the calling thread, checking every 10 ms until both tones read off, and
            // throws TimeoutException after more than 500 checks. Only then is the shared task
            // returned; it completes on the next valid measurement with both transmitters powered
            // off.
            var count = 0;
            while (Tx[TransmitterID.Tx1].On || Tx[TransmitterID.Tx2].On)
            {
                Thread.Sleep(10);
                count++;
                if(count > 500)
                {
                    throw new TimeoutException("Failed to switch off transmitters within 5 seconds");
                }
            }
            lock (m_tonesOffLock)
            {
                // A caller that arrives while a wait is pending gets the same task, and the start
                // tick is not reset. The 10000 ms timeout therefore counts from the first caller.
                if (m_tonesOffTaskCompletionSource is null)
                {
                    m_tonesOffTickCount = Environment.TickCount;
                    m_tonesOffTaskCompletionSource = new TaskCompletionSource<bool>();
                }
                return m_tonesOffTaskCompletionSource.Task;
            }
        }

        /// <summary>
        /// Returns task that completes when tone power levels are stable (InvalidEvents=0)
        /// </summary>
        public Task WaitForPowerOk()
        {
            // Fast Rx polling is turned off while this blocks until both wrappers report PowerOk.
            // PowerOk also requires the transmitter to be biased and not in a bias change.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            EnableFastRxPoll = false;
            while (!Tx[TransmitterID.Tx1].PowerOk || !Tx[TransmitterID.Tx2].PowerOk)
            {
                // A closed connection ends the wait with ConnectionException. After 10000 ms it
                // ends with TimeoutException, with fast polling switched back on first.
                if (!IsOpen)
                {
                    throw new ConnectionException("Instrument connection has been lost");
                }
                if (stopwatch.ElapsedMilliseconds > 10000)
                {
                    EnableFastRxPoll = true;
                    throw new TimeoutException("Timeout waiting for transmitter power to stabilize");
                }
                Thread.Sleep(10);
            }
            EnableFastRxPoll = true;
            lock (m_powerOkLock)
            {
                // The shared-task rule is the same as for tones off. The returned task completes
                // only when a valid measurement shows the commanded power states with PowerOk.
                if (m_powerOkTaskCompletionSource is null)
                {
                    m_powerOkTickCount = Environment.TickCount;
                    m_powerOkTaskCompletionSource = new TaskCompletionSource<bool>();
                }
                return m_powerOkTaskCompletionSource.Task;
            }
        }


        #region ISweeper
        /// <summary>
        /// Gets the ISweeper associated with this instance
        /// </summary>
        public ISweeper Sweeper { get; protected set; }

        #endregion ISweeper

        #region ITransmitter
        /// <summary>
        /// IQA transmitter wrapper
        /// </summary>
        protected class IQATransmitter : ITransmitter
        {
            /// <summary>
            /// The wrapped iQA transmitter. All hardware reads and writes in this class go through
            /// it.
            /// </summary>
            readonly IqaCore.Transmitter m_transmitter;
            readonly IqaCore.PollingResetEvent m_pollingResetEvent;
            readonly LevelledLogger m_logger;
            /// <summary>
            /// The last transmitter state seen from transmitter Info or sweeper Info events.
            /// StateChanged reports this cached value.
            /// </summary>
            IqaCore.TxState m_state;
            /// <summary>
            /// The last value requested through SetToneOn. OnMeasurementComplete compares it with
            /// the measured power-on state.
            /// </summary>
            bool m_commandedOnState;
            /// <summary>
            /// Added to the requested frequency when writing to the hardware, and subtracted when
            /// reading back.
            /// </summary>
            double m_spurAvoidanceOffset_kHz;
            /// <summary>
            /// The frequency requested by callers, without the spur offset. It is re-applied when
            /// the offset changes and returned when a read fails.
            /// </summary>
            double m_setFrequency_kHz;
            /// <summary>
            /// True during a bias change in SetTargetPower. It forces Biased, and so PowerOk, to
            /// false.
            /// </summary>
            bool m_biasing = false;

            private TransmitterID m_txId => m_transmitter.ID;

            /// <summary>
            /// Serializes SetTargetPower calls on this transmitter, so two bias-change sequences
            /// cannot interleave.
            /// </summary>
            readonly object m_powerSetLock = new object();

            public IQATransmitter(IqaCore.Transmitter transmitter)
            {
                m_transmitter = transmitter;
                m_logger = m_transmitter?.Iqa?.Logger;
                m_state = IqaCore.TxState.Off;

                // State updates come from both transmitter polling and sweep Info events, so the
                // cached state keeps moving while a sweep is running.
                m_transmitter.Info += OnTransmitterInfo;
                m_pollingResetEvent = new IqaCore.PollingResetEvent(m_transmitter.Iqa);

                m_transmitter.Iqa.Sweeper.Info += OnSweeperInfo;
            }

            private void OnTransmitterInfo(IqaCore.Transmitter transmitter, IqaCore.TransmitterInfo info)
            {
                try
                {
                    m_logger?.LogDebug($"TX {transmitter.ID} info. TxState {State}, m_State {m_state}, info.State: {info.State}, Power: {info.Power_dBm}");
                    // StateChanged is raised only when the reported state differs from the cached
                    // one. Exceptions, including those thrown by handlers, are logged and not
                    // rethrown.
                    if (m_state != info.State)
                    {
                        m_logger?.LogDebug($"Transmitter {m_txId} state changed from {m_state} to {info.State}. m_biasing: {m_biasing}");

                        m_state = info.State;
                        StateChanged?.Invoke(this, new EventArgs<IqaCore.TxState>(m_state));
                    }
                }
                catch (Exception e)
                {
                    m_logger?.LogError("[AbstractTransceiver.OnTransmitterInfo]", e);
                }
            }

            private void OnSweeperInfo(IqaSweep.Sweeper sweeper, IqaSweep.SweepInfo info)
            {
                m_logger?.LogDebug($"[OnSweeperInfo] {info}");
                // Acts only when the sweep info carries a state for this transmitter that differs
                // from the cached one. There is no try block here, so handler exceptions reach the
                // sweeper.
                if (info.TxState.TryGetValue(m_txId, out IqaCore.TxState txState)
                    && m_state != txState)
                {
                    m_logger?.LogDebug($"{m_txId} state changed from {m_state} to {txState} (m_biasing: {m_biasing})");
                    m_state = txState;
                    StateChanged?.Invoke(this, new EventArgs<IqaCore.TxState>(m_state));
                }
            }

            /// <summary>
            /// Returns a new list on each call, so callers can modify it without affecting the
            /// transmitter.
            /// </summary>
            public List<int> CalibrationBiasModes => new List<int>(m_transmitter.CalibrationBiasModes);

            public void SetTargetPower(double dutTargetPower_dBm, double cableLoss_dB)
            {
                lock (m_powerSetLock)
                {
                    m_logger?.LogDebug($"Transmitter {m_txId} Setting DUT power from {m_transmitter.DutTargetPower_dBm}dBm to {dutTargetPower_dBm}dBm"
                                        + $" and cable loss from {m_transmitter.TestPortCableLoss_dB}dB to {cableLoss_dB}dB");
                    // If both the DUT power and the cable loss are unchanged, the method returns
                    // before touching fast polling or bias.
                    if (dutTargetPower_dBm == m_transmitter.DutTargetPower_dBm && cableLoss_dB == m_transmitter.TestPortCableLoss_dB)
                    {
                        // Do nothing
                        return;
                    }
                    m_transmitter.Iqa.EnableFastRxPoll = false;
                    // The hardware target includes the cable loss; for example, 43 dBm at the DUT
                    // plus 0.5 dB of cable loss gives 43.5 dBm.
                    double newTargetPower_dBm = dutTargetPower_dBm + cableLoss_dB;
                    int currentBias = m_transmitter.BiasMode;

                    // Picks the first bias mode, in list order, that is strictly greater than the
                    // new target. Example: with modes [40, 44, 47], a target of 43.5 selects 44; a
                    // target of 47 matches none, so the current bias is kept.
                    int expectedBias = currentBias;
                    foreach (var bias in CalibrationBiasModes)
                    {
                        if (newTargetPower_dBm < bias)
                        {
                            expectedBias = bias;
                            break;
                        }
                    }

                    // A bias change needs the tone off. If the tone is on, the sequence is: turn
                    // it off (5 s limit), set the power, wait one poll, wait for bias, then turn
                    // the tone back on (5 s limit). If the tone is already off, the power is set
                    // and two polls are awaited without checking bias.
                    if (expectedBias != currentBias)
                    {
                        m_logger?.LogInfo($"[AbstractTransceiver] Setting {m_txId} Target power from {m_transmitter.TargetPower_dBm} to {newTargetPower_dBm}. "
                                        + $"Bias change from {currentBias} to {expectedBias} required.");

                        m_biasing = true;

                        // Wait 2 polls in case we have just switched on the tone and the last measurement was polled immediately before switch on.
                        m_pollingResetEvent.Reset(2);
                        m_pollingResetEvent.Wait(200);

                        // Switch off tone
                        if (On)
                        {
                            m_logger?.LogInfo($"Transmitter {m_txId} tone is on when bias change is required. Switching Tone off");
                            // SetToneOn also updates the commanded state, so during the bias
                            // change CommandedOnState reads false until the tone is switched back
                            // on.
                            SetToneOn(false);
                            int tickCount = Environment.TickCount;
                            while (On)
                            {
                                m_pollingResetEvent.Reset(1);
                                m_pollingResetEvent.Wait(100);
                                if (Environment.TickCount - tickCount > 5000)
                                {
                                    m_transmitter.Iqa.EnableFastRxPoll = true;
                                    m_biasing = false;
                                    throw new TimeoutException($"Timed out while waiting for transmitter {m_txId} to switch off");
                                }
                            }

                            // Set new power
                            m_logger?.LogDebug($"Transmitter {m_txId} tone switched off. Setting new power level");
                            m_transmitter.SetTargetPower(dutTargetPower_dBm, cableLoss_dB);

                            // Wait last off power reading to propagate.
                            m_pollingResetEvent.Reset(1);
                            m_pollingResetEvent.Wait(200);

                            // Wait for bias
                            m_logger?.LogDebug($"Transmitter {m_txId}. Waiting for bias");
                            // This loop has no time limit; it ends only when the transmitter
                            // reports biased.
                            while (!m_transmitter.Biased)
                            {
                                m_pollingResetEvent.Reset(1);
                                m_pollingResetEvent.Wait(200);
                            }

                            // Switch tone on
                            m_logger?.LogDebug($"Transmitter {m_txId} Biased {m_transmitter.Biased}. Switching Tone on again");
                            SetToneOn(true);

                            tickCount = Environment.TickCount;
                            while (!On)
                            {
                                m_pollingResetEvent.Reset(1);
                                m_pollingResetEvent.Wait(100);
                                if (Environment.TickCount - tickCount > 5000)
                                {
                                    m_transmitter.Iqa.EnableFastRxPoll = true;
                                    m_biasing = false;
                                    throw new TimeoutException($"Timed out while waiting for transmitter {m_txId} to switch on");
                                }
                            }
                        }
                        else
                        {
                            m_logger?.LogDebug($"Transmitter {m_txId} tone is off. Setting new power level. State {State}, m_State {m_state}");
                            m_transmitter.SetTargetPower(dutTargetPower_dBm, cableLoss_dB);

                            m_pollingResetEvent.Reset(2);
                            m_pollingResetEvent.Wait(200);
                            m_logger?.LogDebug($"Transmitter {m_txId}. Waiting for bias. State {State}, m_State {m_state}, Biased {m_transmitter.Biased}.");
                        }
                        // The biasing flag is cleared here on the normal path, and before a
                        // timeout exception is thrown.
                        m_biasing = false;
                        m_logger?.LogInfo($"[AbstractTransceiver] {m_txId} Target power set to {dutTargetPower_dBm}. Bias {BiasMode}. Tx is {On}");
                    }
                    else
                    {
                        m_logger?.LogDebug($"Transmitter {m_txId} no bias change required. Setting new power level");
                        // Without a bias change the power is written at once, and there are no
                        // poll waits or tone switching.
                        m_transmitter.SetTargetPower(dutTargetPower_dBm, cableLoss_dB);
                    }
                    // Fast Rx polling is set to true on both paths, whatever it was before this
                    // call.
                    m_transmitter.Iqa.EnableFastRxPoll = true;
                }
            }

            public double DutPowerSetpoint_dBm => m_transmitter.DutTargetPower_dBm;

            public event EventHandler<EventArgs<IqaCore.TxState>> StateChanged;

            public IqaCore.TxState State
            {
                get
                {
                    try
                    {
                        // On a lost connection the state reads as Off instead of throwing.
                        return m_transmitter.State;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} TxState - Connection lost");
                        return IqaCore.TxState.Off;
                    }
                }
            }

            public bool On
            {
                get
                {
                    try
                    {
                        // On a lost connection this reads as false, which also ends the
                        // wait-for-off loops in SetTargetPower and WaitForTonesOff.
                        return m_transmitter.ToneOn;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} On - Connection lost");
                        return false;
                    }
                }
            }

            public void SetToneOn(bool toneOn)
            {
                // The request is recorded before the write, so CommandedOnState reflects it even
                // when the write fails on a lost connection.
                m_commandedOnState = toneOn;
                try
                {
                    m_logger?.LogDebug($"Setting {m_txId} : {toneOn}");
                    var changed = toneOn != m_transmitter.ToneOn;
                    m_transmitter.ToneOn = toneOn;
                    // The event carries the cached state, which may not yet reflect the new tone
                    // setting until the next Info event updates it.
                    if (changed)
                    {
                        // For responsiveness, fire the source StateChanged changed event
                        StateChanged?.Invoke(this, new EventArgs<IqaCore.TxState>(m_state));
                    }
                }
                catch (ConnectionException)
                {
                    m_logger?.LogWarning($"Unable to set {m_txId} On ({toneOn}) - Connection lost");
                }
            }

            public bool CommandedOnState => m_commandedOnState;

            public bool Enabled
            {
                get => m_transmitter.Enabled;
                set => m_transmitter.Enabled = value;
            }

            public bool HpaOn
            {
                get
                {
                    try
                    {
                        // Reads and writes of the HPA flag are logged and skipped on a lost
                        // connection. A failed read returns false.
                        return m_transmitter.HPAOn;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} HPA On - Connection lost");
                        return false;
                    }
                }
                set
                {
                    try
                    {
                        m_transmitter.HPAOn = value;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to set {m_txId} HPA On ({value}) - Connection lost");
                    }
                }
            }

            public double SpurAvoidanceOffset_kHz
            {
                get => m_spurAvoidanceOffset_kHz;
                set
                {
                    // On a change, the stored requested frequency is re-applied with the new
                    // offset. Example: requested 1800000 kHz with the offset changed from 0 to
                    // -100 writes 1799900 kHz to the hardware.
                    if (value != m_spurAvoidanceOffset_kHz)
                    {
                        m_spurAvoidanceOffset_kHz = value;
                        Frequency_kHz = m_setFrequency_kHz;
                        m_logger?.LogDebug($"Setting {m_txId} offset to {m_spurAvoidanceOffset_kHz}. "
                                        + $"Set Frequency to {m_setFrequency_kHz}, Actual Frequency to {m_transmitter.Frequency_kHz}");
                    }
                }
            }

            public double Frequency_kHz
            {
                get
                {
                    try
                    {
                        // Callers see the requested frequency, without the offset. On a lost
                        // connection the last requested value is returned.
                        return m_transmitter.Frequency_kHz - SpurAvoidanceOffset_kHz;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} Frequency - Connection lost");
                        return m_setFrequency_kHz;
                    }
                }
                set
                {
                    m_setFrequency_kHz = value;
                    try
                    {
                        // Writes only when the hardware frequency differs from the requested value
                        // plus the offset, and the requested value is stored even when the write
                        // fails.
                        if (m_transmitter.Frequency_kHz != (value + SpurAvoidanceOffset_kHz))
                        {
                            m_transmitter.Frequency_kHz = value + SpurAvoidanceOffset_kHz;
                        }
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to set {m_txId} Frequency ({value}) - Connection lost");
                    }
                }
            }

            public void SetFrequencyWithSpurAvoidance(double frequency_kHz, double spurAvoidanceOffset_kHz)
            {
                // Sets the frequency and the offset together, with a single hardware write.
                // Setting SpurAvoidanceOffset_kHz and then Frequency_kHz separately could write
                // twice.
                m_setFrequency_kHz = frequency_kHz;
                m_spurAvoidanceOffset_kHz = spurAvoidanceOffset_kHz;
                try
                {
                    if (m_transmitter.Frequency_kHz != (m_setFrequency_kHz + m_spurAvoidanceOffset_kHz))
                    {
                        m_transmitter.Frequency_kHz = m_setFrequency_kHz + m_spurAvoidanceOffset_kHz;
                    }
                }
                catch (ConnectionException)
                {
                    m_logger?.LogWarning($"Unable to set {m_txId} Frequency - Connection lost");
                }
            }

            public double? DutPower_dBm
            {
                get
                {
                    try
                    {
                        // Null means the read failed on a lost connection.
                        return m_transmitter.DutPower_dBm;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} power - Connection lost");
                        return null;
                    }
                }
            }

            /// <summary>
            /// Because Biased is false during a bias change, WaitForPowerOk keeps waiting through
            /// the whole SetTargetPower sequence.
            /// </summary>
            public bool PowerOk => Biased && m_transmitter.PowerOk;

            public bool OnAndPowerOk => On && PowerOk;

            public bool Biased
            {
                get
                {
                    try
                    {
                        // The bias-change flag is checked first, so the hardware is not read at
                        // all while SetTargetPower is changing bias.
                        return !m_biasing && m_transmitter.Biased;
                    }
                    catch (ConnectionException)
                    {
                        m_logger?.LogWarning($"Unable to read {m_txId} Biased - Connection lost");
                        return false;
                    }
                }
            }

            public int BiasMode => m_transmitter.BiasMode;

            public double Temperature_degC
            {
                get
                {
                    try
                    {
                        return m_transmitter.Temperature_degC;
                    }
                    catch (ConnectionException)
                    {
                        // On a lost connection this returns 0 without logging; that value then
                        // appears in published measurement points.
                        return 0;
                    }
                }
            }
            public double TestPortCableLoss_dB => m_transmitter.TestPortCableLoss_dB;
        }
        #endregion ITransmitter

        #region ISweeper
        /// <summary>
        /// Adapts the iQA sweeper to ISweeper. All events are forwarded directly, so handlers are
        /// attached to the underlying sweeper itself.
        /// </summary>
        protected class IqaSweeper : ISweeper
        {
            private readonly IqaCore.Sweeping.Sweeper m_sweeper;
            private readonly IqaCore.PollingResetEvent m_pollingResetEvent;
            private readonly LevelledLogger m_logger;

            public IqaSweeper(IqaCore.Sweeping.Sweeper sweeper)
            {
                m_sweeper = sweeper;
                m_logger = m_sweeper?.IQA?.Logger;
                // The polling reset event lets StartSweep and StopSweep wait for a given number of
                // completed polls.
                m_pollingResetEvent = new IqaCore.PollingResetEvent(m_sweeper.IQA);
            }

            public event EventHandler<SweepEventArgs> Result
            {
                add => m_sweeper.Result += value;
                remove => m_sweeper.Result -= value;
            }

            public event EventHandler<DtpSweepEventArgs> DtpResult
            {
                add => m_sweeper.DtpResult += value;
                remove => m_sweeper.DtpResult -= value;
            }

            public event EventHandler<DtpCalibrationEventArgs> DtpCalibrationResult
            {
                add => m_sweeper.DtpCalibrationResult += value;
                remove => m_sweeper.DtpCalibrationResult -= value;
            }

            public event EventHandler<EventArgs<Measurement>> MeasurementChanged
            {
                add => m_sweeper.MeasurementChanged += value;
                remove => m_sweeper.MeasurementChanged -= value;
            }



            public bool Running => m_sweeper.Running;
            public int SweepNumber => m_sweeper.SweepNumber;
            public string LogFileName => m_sweeper.LogFileName;

            /// <summary>
            /// Read-only here. OnRangerOpened replaces the calibration directly on the iQA sweeper.
            /// </summary>
            public DtpCalibration DtpCalibration => m_sweeper.DtpCalibration;

            public void StartDtpCalibration(DtpSweep dtpSweep)
            {
                m_sweeper.StartDTPCalibration(dtpSweep);
            }

            public void StartSweep(Sweep sweep)
            {
                // Fast polling is turned off for the two-poll wait and then set back to its
                // previous value, before the sweep starts.
                var enableFastRxPoll = m_sweeper.IQA.EnableFastRxPoll;
                m_sweeper.IQA.EnableFastRxPoll = false;

                // Wait 2 polls in case we have just switched on the tone and the last measurement was polled immediately before switch on.
                m_pollingResetEvent.Reset(2);
                m_pollingResetEvent.Wait();

                m_sweeper.IQA.EnableFastRxPoll = enableFastRxPoll;

                m_sweeper.StartSweep(sweep);
            }

            public void StopSweep(bool checkAlarms = false, bool legacyBehaviour = false)
            {
                // The legacy stop requests the stop and returns without waiting.
                if (legacyBehaviour)
                {
                    m_sweeper.StopSweep();
                    return;
                }
                // Waits up to 1000 ms for the sweep to stop. If it does not stop in time, a
                // warning is logged and the method continues.
                if (!m_sweeper.StopSweep(1000))
                {
                    m_logger.LogWarning($"[AbstractTransceiver] Failed to stop sweep in 1 second.");
                }
                // With checkAlarms set, the method waits for two more polls, with fast polling
                // off, so alarm state from after the stop has been read before it returns. Fast
                // polling is then set back to its previous value.
                if (checkAlarms)
                {
                    var enableFastRxPoll = m_sweeper.IQA.EnableFastRxPoll;
                    m_sweeper.IQA.EnableFastRxPoll = false;
                    m_pollingResetEvent.Reset(2);
                    m_pollingResetEvent.Wait();

                    m_sweeper.IQA.EnableFastRxPoll = enableFastRxPoll;
                }
            }
        }
        #endregion ISweeper
    }
}
