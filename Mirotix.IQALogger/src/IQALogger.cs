/*
 * Records hardware telemetry from an IQA instance into a set of DLog logs. The constructor keeps
 * the IQA and the LogManager and runs CreateLogs. Start then attaches handlers to events on the
 * IQA, both transmitters, the receiver, four synthesizers, the sweeper and, if one exists, the
 * ranger; Stop detaches the same handlers. Each handler converts units and appends one
 * time-stamped row to the log for its source, choosing among per-unit log arrays by the numeric ID
 * in the event data. Alarm-carrying events are checked against the last alarm set kept per source,
 * so only newly appearing alarms reach the alarms log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gardezo.DLog;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;

namespace Mirotix.IQALogger
{
    public partial class IQALogger
    {
        /// <summary>
        /// Source of every subscribed event. Start and Stop reach each component through it, so it
        /// must be the same instance between the two calls.
        /// </summary>
        private IQA m_iqa;
        private LogManager m_logManager;

        public IQALogger(IQA iqa, LogManager logManager)
        {
            this.m_iqa = iqa;
            this.m_logManager = logManager;

            // CreateLogs runs before Start can attach any handler, so whatever it prepares is in
            // place before the first event arrives.
            this.CreateLogs();
        }

        public Gardezo.DLog.LogManager LogManager
        {
            get
            {
                return this.m_logManager;
            }
        }

        /// <summary>
        /// Each call adds another subscription. Calling Start twice without Stop makes every event
        /// logged twice, so pair each Start with one Stop.
        /// </summary>
        public void Start()
        {
            this.m_iqa.Info += new IQA.InfoEventHandler(this.OnIQAInfo);
            this.m_iqa.Exception += new IQA.ExceptionEventHandler(this.OnException);
            this.m_iqa.CommandInfo += new IQA.CommandInfoEventHandler(this.OnCommandInfo);
            // Both transmitters share one handler, which tells them apart by info.ID rather than
            // by sender.
            this.m_iqa.Transmitter[TransmitterID.Tx1].Info += new Transmitter.InfoEventHandler(this.OnTransmitterInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].Info += new Transmitter.InfoEventHandler(this.OnTransmitterInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx1].DebugInfo += new Transmitter.DebugInfoEventHandler(this.OnTransmitterDebugInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].DebugInfo += new Transmitter.DebugInfoEventHandler(this.OnTransmitterDebugInfo);
            this.m_iqa.Receiver.Info += new Receiver.InfoEventHandler(this.OnReceiverInfo);
            // The two transmitter synths and the receiver's LO1 and LO2 all share OnSynthInfo,
            // which picks its log by info.ID.
            this.m_iqa.Transmitter[TransmitterID.Tx1].Synth.Info += new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].Synth.Info += new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Receiver.LO1.Info += new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Receiver.LO2.Info += new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Sweeper.Info += new Mirotix.IQACore.Sweeping.Sweeper.InfoEventHandler(this.OnSweepInfo);

            try
            {
                m_iqa.Ranger.Info += new Ranger.InfoEventHandler(this.OnRangerInfo);
            }
            catch (System.InvalidOperationException)
            {
                // if no ranger exists then this property thows InvalidOperationException
            }
        }

        /// <summary>
        /// Removal uses fresh delegate instances. C# matches delegates by target and method, so
        /// these detach the ones Start attached, and removing a handler that was never attached
        /// does nothing.
        /// </summary>
        public void Stop()
        {
            this.m_iqa.Info -= new IQA.InfoEventHandler(this.OnIQAInfo);
            this.m_iqa.Exception -= new IQA.ExceptionEventHandler(this.OnException);
            this.m_iqa.CommandInfo -= new IQA.CommandInfoEventHandler(this.OnCommandInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx1].Info -= new Transmitter.InfoEventHandler(this.OnTransmitterInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].Info -= new Transmitter.InfoEventHandler(this.OnTransmitterInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx1].DebugInfo -= new Transmitter.DebugInfoEventHandler(this.OnTransmitterDebugInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].DebugInfo -= new Transmitter.DebugInfoEventHandler(this.OnTransmitterDebugInfo);
            this.m_iqa.Receiver.Info -= new Receiver.InfoEventHandler(this.OnReceiverInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx1].Synth.Info -= new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Transmitter[TransmitterID.Tx2].Synth.Info -= new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Receiver.LO1.Info -= new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Receiver.LO2.Info -= new Synth.InfoEventHandler(this.OnSynthInfo);
            this.m_iqa.Sweeper.Info -= new Mirotix.IQACore.Sweeping.Sweeper.InfoEventHandler(this.OnSweepInfo);
            try
            {
                // The empty catch mirrors Start: without a ranger, no handler was attached.
                m_iqa.Ranger.Info -= new Ranger.InfoEventHandler(this.OnRangerInfo);
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        private void OnIQAInfo(Object sender, IQAInfo info)
        {
            // Millivolt readings are divided by 1000 so volts are logged; for example, 5020 mV
            // becomes 5.02.
            m_variablesLog.TimeStampedAppend(info.TimeStamp,
                                             info.PollInterval_ms,
                                             info.CacheNumber,
                                             info.CachePeriod_ms,
                                             info.Volt5VA_mV/1000.0,
                                             info.Volt26VA_mV/1000.0,
                                             info.Volt10MHzDetect_mV/1000.0);

            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<IQAAlarmID, Alarm> pair in info.Alarms)
                {
                    // Only alarms missing from the previous set are logged. An alarm that stays
                    // active is logged once, when it first appears, and a cleared alarm produces
                    // no entry.
                    if (!this.m_iqaAlarms.ContainsKey(pair.Key))
                        this.LogAlarm(info.TimeStamp, "IQA", pair.Key.ToString(), pair.Value);
                }
                // Replacing the stored set makes this snapshot the baseline for the next change.
                this.m_iqaAlarms = info.Alarms;
            }
        }

        private void OnException(Object sender, Exception exception)
        {
            // Exception.ToString gives the type, message and stack trace, all appended with the
            // label "Core Errors".
            this.m_messagesLog.Append("Core Errors", exception.ToString());
        }

        private void OnCommandInfo(IQA iqa, CommandInfo info)
        {
            this.m_commandsLog.TimeStampedAppend
            (
                info.TimeStamp,
                info.Name,
                info.Count,
                info.IdleTime_ms,
                info.WaitTime_ms,
                info.RunTime_ms,
                info.Exception
            );
        }
        /// <summary>
        /// Last logged on/off flag per transmitter, indexed by (int)TransmitterID. Null means
        /// nothing has been logged yet, so the first report always writes an ON or OFF entry.
        /// </summary>
        bool?[] m_hpaState = new bool?[2];
        /// <summary>
        /// Last logged TxState per transmitter. Unlike m_hpaState, it records every change of
        /// state, not just on/off flips.
        /// </summary>
        TxState?[] m_hpaPrevState = new TxState?[2];
        private void OnTransmitterInfo(Mirotix.IQACore.Transmitter transmitter, TransmitterInfo info)
        {
            // The two-element arrays above and the per-transmitter log arrays are all indexed with
            // this value, so it has to be 0 or 1.
            int i = (int)info.ID;

            if (info.State == TxState.Off)
            {
                // Any state other than TxState.Off counts as on. An entry appears only on a flip,
                // and the label is one-based, so index 0 writes "HPA 1 OFF".
                if (!m_hpaState[i].HasValue || m_hpaState[i].Value == true)
                {
                    m_hpaState[i] = false;
                    m_hpaEventLog[i].TimeStampedAppend(info.TimeStamp, string.Format("HPA {0} OFF", i + 1));
                }
            }
            else
            {
                if (!m_hpaState[i].HasValue || m_hpaState[i].Value == false)
                {
                    m_hpaState[i] = true;
                    m_hpaEventLog[i].TimeStampedAppend(info.TimeStamp, string.Format("HPA {0} ON", i + 1));
                }
            }

            // Logs the numeric and named state on each change. A move between two non-Off states
            // gets a row here but no entry in the HPA event log.
            if (!m_hpaPrevState[i].HasValue || m_hpaPrevState[i] != info.State)
            {
                m_hpaPrevState[i] = info.State;
                m_hpaStateLog[i].TimeStampedAppend(info.TimeStamp, (int)info.State, info.State.ToString());
            }

            // Data logs are flattened at five per transmitter: FET j of transmitter i goes to
            // entry i*5+j, so transmitter index 1, FET 2 lands in entry 7. FETs past the fifth are
            // ignored, and a shorter FET list leaves the remaining entries unwritten.
            for (int j = 0; j < 5 && j < info.FET.Count; j++)
            {
                 m_hpaDataLog[i * 5 + j].TimeStampedAppend(info.TimeStamp, info.FET[(FETID)j].VGS_mV / 1000.0,
                                                         info.FET[(FETID)j].IDS1_mA,
                                                         info.FET[(FETID)j].IDS2_mA);
            }
            m_hpaTemperatureLog[i].TimeStampedAppend(info.TimeStamp, info.Temperature_degC);

            // Linear conversion of the preamp level, then the PAD offsets are applied. For
            // example, 1947 mV gives 1947*0.5/19.47 = 50, and 50 - 52.4 = -2.4, before adding
            // PAD.detectors and subtracting PAD.output.
            double power_dBm = info.PreAmpLevel_mV * 0.5 / 19.47 + -52.4 + PAD.detectors - PAD.output;
            // Linear map of raw power: 204.8 mV gives 20 dBm, and 1024 mV gives
            // (819.2*35/819.2)+20 = 55 dBm.
            double rawpower_dBm = (info.RawPower_mV - 204.8) * 35 / 819.2 + 20 ;
            // The first column is true only in the RFOn state. A missing measured power is written
            // as 9999 rather than left empty.
            m_transmitterLog[i].TimeStampedAppend(info.TimeStamp, 
                                                  info.State == TxState.RFOn, 
                                                  info.AttenuatorValue_mV, 
                                                  info.AttenuatorFeedback_mV/1000.0,
                                                  info.PreAmp1Bias_mV/1000.0,
                                                  info.PreAmp2Bias_mV/1000.0,
                                                  info.PreAmpLevel_mV/1000.0,
                                                  Math.Round(power_dBm,2),
                                                  info.RawPower_mV/1000.0,
                                                  rawpower_dBm,
                                                  info.Power_dBm.HasValue ? info.Power_dBm : 9999);


            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<TransmitterAlarmID, Alarm> pair in info.Alarms)
                {
                    // Alarm history is kept per transmitter, so the same alarm ID on Tx1 and Tx2
                    // is tracked separately. The source is written as "Transmitter." plus the ID
                    // name.
                    if (!this.m_transmitterAlarms[info.ID].ContainsKey(pair.Key))
                        this.LogAlarm(info.TimeStamp, "Transmitter." + info.ID.ToString(), pair.Key.ToString(), pair.Value);
                }
                this.m_transmitterAlarms[info.ID] = info.Alarms;
            }

            
        }

        private void OnTransmitterDebugInfo(Mirotix.IQACore.Transmitter transmitter, TransmitterDebugInfo info)
        {
            // Debug rows go to the log for this transmitter's ID, with the power-control loop
            // values passed through unconverted.
            this.m_transmitterDebugLog[(int)info.ID].TimeStampedAppend
            (
                info.TimeStamp,
                info.PowerControlEnabled,
                info.ControlState,
                info.UpdateControl,
                info.PowerOK,
                info.AttenuatorValue_mV,
                info.AttenuatorValueChange_mV,
                info.Power_dBm,
                info.TargetPower_dBm,
                info.Deviation_dB,
                info.Slope,
                info.PowerTime_ms
            );
        }

        private void OnReceiverInfo(Object sender, ReceiverInfo info)
        {
            // HighBand is read from the live receiver when the event is handled, not from the info
            // snapshot.
            m_receiverLog.TimeStampedAppend(info.TimeStamp,
                                            info.Amp1ABias_mV/1000.0,
                                            info.Amp1BBias_mV/1000.0,
                                            info.Amp2ABias_mV/1000.0,
                                            info.Amp2BBias_mV/1000.0,
                                            info.AttenuatorOutValue,
                                            info.AttenuatorValue,
                                            m_iqa.Receiver.HighBand);


            // A missing power is written as 9999, as for the transmitters.
            m_receiverPowerLog.TimeStampedAppend(info.TimeStamp,
                                            info.RawPower,
                                            info.Power_dBm.HasValue ? info.Power_dBm : 9999);
            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<ReceiverAlarmID, Alarm> pair in info.Alarms)
                {
                    if (!this.m_receiverAlarms.ContainsKey(pair.Key))
                        this.LogAlarm(info.TimeStamp, "Receiver", pair.Key.ToString(), pair.Value);
                }
                this.m_receiverAlarms = info.Alarms;
            }
        }

        private void OnSynthInfo(Object sender, SynthInfo info)
        {
            // Same conversion as the transmitter preamp level, applied here to the synth's
            // output-level voltage.
            double power_dBm = info.OutputLevelVoltage_mV * 0.5 / 19.47 + -52.4 + PAD.detectors - PAD.output;

            // Frequency goes from kHz to MHz, so 14250000 kHz becomes 14250. The step is logged in
            // kHz unchanged.
            m_synthLog[(int)info.ID].TimeStampedAppend(info.TimeStamp,
                                                       info.Frequency_kHz/1000.0,
                                                       info.FreqStep_kHz,
                                                       info.BufferBiasVoltage_mV/1000.0,
                                                       info.OutputLevelVoltage_mV/1000.0,
                                                       power_dBm,
                                                       info.LockDetectVoltage_mV/1000.0);
            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<SynthAlarmID, Alarm> pair in info.Alarms)
                {
                    // Each synth ID keeps its own alarm baseline, and its source is labelled
                    // "Synth." plus the ID name.
                    if (!this.m_synthAlarms[info.ID].ContainsKey(pair.Key))
                        this.LogAlarm(info.TimeStamp, "Synth." + info.ID.ToString(), pair.Key.ToString(), pair.Value);
                }
                this.m_synthAlarms[info.ID] = info.Alarms;
            }
        }

        private void OnSweepInfo(Mirotix.IQACore.Sweeping.Sweeper sweeper, Mirotix.IQACore.Sweeping.SweepInfo info)
        {
            // Any failure while reading the sweep data or appending the row is caught, so it does
            // not propagate back to the sweeper's event raise. The row is dropped and only a
            // console line with the alarm flags remains.
            try
            {
                // Only the Tx1, Tx2 and RxLO2 synth frequencies are logged, each converted from
                // kHz to MHz.
                this.m_sweeperLog.TimeStampedAppend
                (
                  info.TimeStamp,
                  info.RxFrequency_kHz / 1000.0,
                  info.RxRawPower,
                  info.RxPower_dBm,
                  info.RxAttenuator_dB,
                  info.TxPower_dBm[TransmitterID.Tx1],
                  info.TxPower_dBm[TransmitterID.Tx2],
                  info.TxAttenuator_mV[TransmitterID.Tx1],
                  info.TxAttenuator_mV[TransmitterID.Tx2],
                  (double)info.Frequency_kHz[SynthID.Tx1] / 1000.0,
                  (double)info.Frequency_kHz[SynthID.Tx2] / 1000.0,
                  (double)info.Frequency_kHz[SynthID.RxLO2] / 1000.0,
                  info.SampleCount,
                  info.PointTime_ms
                );
            }
            catch (Exception exception)
            {
                Console.WriteLine("[IQALogger.OnSweeperInfo] logging failed. Alarm Flags: {0}, Exception: {1}", info.AlarmFlags, exception.Message);
            }
        }

        private void OnRangerInfo(Ranger ranger, RangerInfo info)
        {
            // The ranger contributes alarms only; no data row is written for it.
            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<RangerAlarmID, Alarm> pair in info.Alarms)
                {
                    if (!this.m_rangerAlarms.ContainsKey(pair.Key))
                        this.LogAlarm(info.TimeStamp, "Ranger", pair.Key.ToString(), pair.Value);
                }
                this.m_rangerAlarms = info.Alarms;
            }
        }

        /// <summary>
        /// Builds one alarm line. With a value, source "Receiver", Min 1, no Max and Value 3 give
        /// "Receiver.&lt;id&gt; Min:1 Max:None Value:3". Without a value, only "source.id" is
        /// written, even if limits are set.
        /// </summary>
        private void LogAlarm(DateTime timeStamp, String source, String alarmID, Alarm alarm)
        {
            String str;
            if (alarm.Value.HasValue)
                str = String.Format("{0}.{1} Min:{2} Max:{3} Value:{4}", source, alarmID, alarm.Minimum.HasValue ? alarm.Minimum.ToString() : "None", alarm.Maximum.HasValue ? alarm.Maximum.ToString() : "None", alarm.Value.ToString());
            else
                str = String.Format("{0}.{1}", source, alarmID);

            this.m_alarmsLog.TimeStampedAppend(timeStamp, str);
        }  

        /// <summary>
        /// Per-unit log arrays are indexed by the integer value of the unit's ID, except the HPA
        /// data array, which is indexed by transmitter*5+FET.
        /// </summary>
        private ILog[] m_synthLog;
        private ILog[] m_hpaDataLog;
        private ILog[] m_hpaTemperatureLog;
        private ILog[] m_hpaStateLog;
        private Gardezo.DLog.ILog[] m_hpaEventLog;
        private ILog[] m_transmitterLog;
        private ILog[] m_transmitterDebugLog;
        private ILog m_receiverLog;
        private ILog m_receiverPowerLog;
        private ILog m_variablesLog;
        private ILog m_messagesLog;
        private ILog m_commandsLog;
        private ILog m_firmwareVersionLog;
        private ILog m_sweeperLog;
        private ILog m_alarmsLog;


        /// <summary>
        /// Last seen alarm set per source. Handlers compare each changed snapshot against these so
        /// that only newly appearing alarms are logged.
        /// </summary>
        private ReadOnlyDictionary<IQAAlarmID, Alarm> m_iqaAlarms;
        /// <summary>
        /// Keyed by unit ID, so each transmitter keeps an independent alarm baseline, and each
        /// synth does too.
        /// </summary>
        private Dictionary<TransmitterID, ReadOnlyDictionary<TransmitterAlarmID, Alarm>> m_transmitterAlarms;
        private ReadOnlyDictionary<ReceiverAlarmID, Alarm> m_receiverAlarms;
        private Dictionary<SynthID, ReadOnlyDictionary<SynthAlarmID, Alarm>> m_synthAlarms;
        private ReadOnlyDictionary<RangerAlarmID, Alarm> m_rangerAlarms;
    }
}
