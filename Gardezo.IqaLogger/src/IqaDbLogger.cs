/*
 * Turns events from an IQA unit into rows in named logs: voltages, states, power readings,
 * synthesizer data, sweep points, commands, exceptions and alarms. Start attaches one handler per
 * event source and Stop detaches the same handlers. Each handler converts the raw values in its
 * info object, mostly millivolts to volts, and appends a time-stamped row to the log for that
 * channel. Per-HPA state arrays and per-source alarm snapshots are kept between events, so only
 * ON/OFF changes, state changes and newly raised alarms are written. Alarm lines from every source
 * go through LogAlarm into the one alarms log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gardezo.DLog;
using Gardezo.IqaCore;
using Gardezo.IqaCore.Sweeping;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaLogger
{
    public partial class IqaDbLogger
    {
        // IQA instance
        private readonly Iqa m_iqa;

        // Log Manager instance
        private readonly LogManager m_logManager;

        // Synthesizer logs
        private ILog[] m_synthLog;

        // Tx logs
        private ILog[] m_hpaDataLog;
        /// <summary>
        /// The per-channel arrays are indexed by the integer value of the channel ID; m_hpaDataLog
        /// holds five entries per HPA, one for each FET.
        /// </summary>
        private ILog[] m_hpaTemperatureLog;
        private ILog[] m_hpaStateLog;
        private ILog[] m_hpaEventLog;
        private ILog[] m_transmitterLog;
        private ILog[] m_transmitterDebugLog;

        // Receiver logs
        private ILog m_receiverLog;
        private ILog m_receiverPowerLog;

        // Iqa logs
        private ILog m_variablesLog;
        private ILog m_messagesLog;
        private ILog m_commandsLog;
        private ILog m_firmwareVersionLog;

        // Sweeper log
        private ILog m_sweeperLog;

        // Alarms logs
        private ILog m_alarmsLog;
        /// <summary>
        /// Alarm snapshots from the previous event of each source, used to find alarms that were
        /// not raised before; they must hold a dictionary before the first event that reports
        /// changed alarms, or ContainsKey throws.
        /// </summary>
        private ReadOnlyDictionary<IqaAlarmId, Alarm> m_iqaAlarms;
        private Dictionary<TransmitterID, ReadOnlyDictionary<TransmitterAlarmId, Alarm>> m_transmitterAlarms;
        private ReadOnlyDictionary<ReceiverAlarmId, Alarm> m_receiverAlarms;
        private Dictionary<SynthId, ReadOnlyDictionary<SynthAlarmId, Alarm>> m_synthAlarms;
        private ReadOnlyDictionary<RangerAlarmId, Alarm> m_rangerAlarms;

        // Hpa state
        private readonly bool?[] m_hpaState = new bool?[2];
        /// <summary>
        /// Last logged ON/OFF flag and TxState per HPA; null until the first transmitter event, so
        /// that event always writes both an event row and a state row.
        /// </summary>
        private readonly TxState?[] m_hpaPrevState = new TxState?[2];


        /// <summary>
        /// Class constructor
        /// </summary>
        public IqaDbLogger(Iqa iqa, LogManager logManager)
        {
            m_iqa = iqa;
            m_logManager = logManager;
            CreateLogs();
        }


        /// <summary>
        /// Log Manager
        /// </summary>
        public LogManager LogManager
        {
            get { return m_logManager; }
        }


        /// <summary>
        /// Starts logging
        /// </summary>
        public void Start()
        {
            // Subscribe to Iqa events
            m_iqa.Info += OnIQAInfo;
            m_iqa.Exception += OnException;
            m_iqa.CommandInfo += OnCommandInfo;

            // Subscribe to Transmitter events
            m_iqa.Transmitter[TransmitterID.Tx1].Info += OnTransmitterInfo;
            // Both transmitters share one handler, which tells them apart by info.ID and not by
            // sender; calling Start twice without Stop adds each handler twice, so every row would
            // be written twice.
            m_iqa.Transmitter[TransmitterID.Tx2].Info += OnTransmitterInfo;
            m_iqa.Transmitter[TransmitterID.Tx1].DebugInfo += OnTransmitterDebugInfo;
            m_iqa.Transmitter[TransmitterID.Tx2].DebugInfo += OnTransmitterDebugInfo;

            // Subscribe to Receiver events
            m_iqa.Receiver.Info += OnReceiverInfo;

            // Subscribe to Synthesizer events
            m_iqa.Transmitter[TransmitterID.Tx1].Synth.Info += OnSynthInfo;
            // The two transmitter synthesizers and both receiver LOs share OnSynthInfo, which
            // picks its log and alarm snapshot by info.ID.
            m_iqa.Transmitter[TransmitterID.Tx2].Synth.Info += OnSynthInfo;
            m_iqa.Receiver.LO1.Info += OnSynthInfo;
            m_iqa.Receiver.LO2.Info += OnSynthInfo;

            // Subscribe to Sweeper events
            m_iqa.Sweeper.Info += OnSweepInfo;

            // Subscribe to Ranger events
            try
            {
                // If getting the Ranger or subscribing to it raises InvalidOperationException, the
                // exception is swallowed, Start still completes and no ranger alarms are logged.
                m_iqa.Ranger.Info += OnRangerInfo;
            }
            catch (InvalidOperationException) { }
        }


        /// <summary>
        /// Stops logging
        /// </summary>
        public void Stop()
        {
            // Unsubscribe to IQA events
            m_iqa.Info -= OnIQAInfo;
            m_iqa.Exception -= OnException;
            m_iqa.CommandInfo -= OnCommandInfo;

            // Unsubscribe to Transmitter events
            m_iqa.Transmitter[TransmitterID.Tx1].Info -= OnTransmitterInfo;
            m_iqa.Transmitter[TransmitterID.Tx2].Info -= OnTransmitterInfo;
            m_iqa.Transmitter[TransmitterID.Tx1].DebugInfo -= OnTransmitterDebugInfo;
            m_iqa.Transmitter[TransmitterID.Tx2].DebugInfo -= OnTransmitterDebugInfo;

            // Unsubscribe to Receiver events
            m_iqa.Receiver.Info -= OnReceiverInfo;

            // Unsubscribe to Synthesizer events
            m_iqa.Transmitter[TransmitterID.Tx1].Synth.Info -= OnSynthInfo;
            m_iqa.Transmitter[TransmitterID.Tx2].Synth.Info -= OnSynthInfo;
            m_iqa.Receiver.LO1.Info -= OnSynthInfo;
            m_iqa.Receiver.LO2.Info -= OnSynthInfo;

            // Unsubscribe to Sweeper events
            m_iqa.Sweeper.Info -= OnSweepInfo;

            // Unsubscribe to Ranger events
            try
            {
                // Mirrors Start: the same InvalidOperationException from the Ranger is ignored
                // here.
                m_iqa.Ranger.Info -= OnRangerInfo;
            }
            catch (InvalidOperationException) { }
        }


        /// <summary>
        /// Handles the Core Info event
        /// </summary>
        private void OnIQAInfo(object sender, IqaInfo info)
        {
            // Voltages arrive in millivolts and are divided by 1000.0 so the log holds volts, for
            // example 5012 mV becomes 5.012.
            m_variablesLog.TimeStampedAppend(info.TimeStamp,
                info.PollInterval_ms,
                info.CacheNumber, info.CachePeriod_ms,
                info.Volt5VA_mV / 1000.0,
                info.Volt26VA_mV / 1000.0,
                info.Volt10MHzDetect_mV / 1000.0);

            // Only alarm keys missing from the previous snapshot are logged, so an alarm still
            // active is not repeated, and an alarm that clears writes nothing.
            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<IqaAlarmId, Alarm> item in info.Alarms)
                {
                    if (!m_iqaAlarms.ContainsKey(item.Key))
                    {
                        LogAlarm(info.TimeStamp, "IQA", item.Key.ToString(), item.Value);
                    }
                }
                // The new set replaces the snapshot whether or not anything was logged, so an
                // alarm that clears and later comes back is logged again.
                m_iqaAlarms = info.Alarms;
            }
        }


        /// <summary>
        /// Handles the Core Exception event
        /// </summary>
        private void OnException(object sender, Exception exception)
        {
            // The full exception text, including the stack trace, goes under the "Core Errors"
            // category with no time stamp argument.
            m_messagesLog.Append("Core Errors", exception.ToString());
        }


        /// <summary>
        /// Handles the Core Command Info event
        /// </summary>
        private void OnCommandInfo(Iqa iqa, CommandInfo info)
        {
            m_commandsLog.TimeStampedAppend(info.TimeStamp,
                info.Name,
                info.Count,
                info.IdleTime_ms,
                info.WaitTime_ms, info.RunTime_ms,
                info.Exception);
        }


        /// <summary>
        /// Handles the Tx Info event
        /// </summary>
        private void OnTransmitterInfo(Transmitter transmitter, TransmitterInfo info)
        {
            // The ID cast to int indexes the two-element state arrays and the per-HPA logs; the
            // event text shows id + 1, so index 0 reads "HPA 1".
            int id = (int)info.ID;

            // Every state other than Off counts as ON, so only edges between Off and any other
            // state write an ON or OFF event.
            if (info.State == TxState.Off)
            {
                if ((!m_hpaState[id].HasValue) || m_hpaState[id].Value)
                {
                    m_hpaState[id] = false;
                    m_hpaEventLog[id].TimeStampedAppend(info.TimeStamp, $"HPA {id + 1} OFF");
                }
            }
            else
            {
                if ((!m_hpaState[id].HasValue) || (!m_hpaState[id].Value))
                {
                    m_hpaState[id] = true;
                    m_hpaEventLog[id].TimeStampedAppend(info.TimeStamp, $"HPA {id + 1} ON");
                }
            }

            // Unlike the ON/OFF edge, every change between any two TxState values writes a row
            // with the state's number and name.
            if ((!m_hpaPrevState[id].HasValue) || (m_hpaPrevState[id] != info.State))
            {
                m_hpaPrevState[id] = info.State;
                m_hpaStateLog[id].TimeStampedAppend(info.TimeStamp, (int)info.State, info.State.ToString());
            }

            // At most five FETs are logged; the data log index is id * 5 + j, so HPA index 1, FET
            // 3 goes to entry 8.
            for (int j = 0; (j < 5) && (j < info.FET.Count); j++)
            {
                m_hpaDataLog[id * 5 + j].TimeStampedAppend(info.TimeStamp,
                    info.FET[(FETID)j].VGS_mV / 1000.0,
                    info.FET[(FETID)j].IDS1_mA,
                    info.FET[(FETID)j].IDS2_mA);
            }

            m_hpaTemperatureLog[id].TimeStampedAppend(info.TimeStamp,
                info.Temperature_degC);

            // The preamp level in millivolts is halved, divided by the Ad8312 slope, then Ad8312
            // intercept and Pad.detectors are added and Pad.output subtracted to give dBm.
            double preAmp_dBm = (info.PreAmpLevel_mV * 0.5) / (Ad8312.Slope_mV_per_dB) + Ad8312.Intercept_dBm + Pad.detectors - Pad.output;
            // The raw reading is mapped linearly in one of two ways, chosen by the OemHpa setting;
            // in the non-OEM branch 204.8 gives 20 and 1024 gives 55, and in the OEM branch 358.4
            // gives 30.
            double rawPower_dBm = m_iqa.Configuration.Tx.OemHpa ?
                (info.RawPower_mV * 2500 / 1024d - 875) * 20d / 1125 + 30 :
                ((info.RawPower_mV - 204.8) * (50 - 15)) / (1024.0 - 204.8) + 20;

            // The first column is true only in TxState.RFOn, and a null Power_dBm is written as
            // 9999.
            m_transmitterLog[id].TimeStampedAppend(info.TimeStamp,
                info.State == TxState.RFOn,
                info.AttenuatorValue_mV,
                info.AttenuatorFeedback_mV / 1000.0,
                info.PreAmp1Bias_mV / 1000.0,
                info.PreAmp2Bias_mV / 1000.0,
                info.PreAmpLevel_mV / 1000.0,
                Math.Round(preAmp_dBm, 2),
                info.RawPower_mV / 1000.0,
                rawPower_dBm,
                info.Power_dBm ?? 9999);

            if (info.AlarmsChanged)
            {
                foreach (var item in info.Alarms)
                {
                    // The dictionary indexer throws KeyNotFoundException if no snapshot entry
                    // exists for this transmitter ID.
                    if (!m_transmitterAlarms[info.ID].ContainsKey(item.Key))
                    {
                        LogAlarm(info.TimeStamp, "Transmitter." + info.ID, item.Key.ToString(), item.Value);
                    }
                }
                m_transmitterAlarms[info.ID] = info.Alarms;
            }
        }


        /// <summary>
        /// Handles the Tx Debug Info event
        /// </summary>
        private void OnTransmitterDebugInfo(Transmitter transmitter, TransmitterDebugInfo info)
        {
            // Debug rows go to the log at the transmitter ID's integer index, with values written
            // as received and no unit conversion.
            m_transmitterDebugLog[(int)info.ID].TimeStampedAppend(info.TimeStamp,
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
                info.PowerTime_ms);
        }


        /// <summary>
        /// Handles the Rx Info event
        /// </summary>
        private void OnReceiverInfo(object sender, ReceiverInfo info)
        {
            m_receiverLog.TimeStampedAppend(info.TimeStamp,
                info.Amp1ABias_mV / 1000.0,
                info.Amp1BBias_mV / 1000.0,
                info.Amp2ABias_mV / 1000.0,
                info.Amp2BBias_mV / 1000.0,
                info.AttenuatorOutValue,
                info.AttenuatorValue,
                m_iqa.Receiver.HighBand);

            // Raw power is logged unconverted, and a missing Power_dBm is written as 9999, as in
            // the transmitter log.
            m_receiverPowerLog.TimeStampedAppend(info.TimeStamp, (info.RawPower), info.Power_dBm.HasValue ? info.Power_dBm : 9999);

            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<ReceiverAlarmId, Alarm> item in info.Alarms)
                {
                    if (!m_receiverAlarms.ContainsKey(item.Key))
                    {
                        LogAlarm(info.TimeStamp, "Receiver", item.Key.ToString(), item.Value);
                    }
                }
                m_receiverAlarms = info.Alarms;
            }
        }


        /// <summary>
        /// Handles the Synth Info event
        /// </summary>
        private void OnSynthInfo(object sender, SynthInfo info)
        {
            // Output level uses the same Ad8312 and Pad formula as the transmitter preamp level.
            double outputlevel = (info.OutputLevelVoltage_mV * 0.5) / (Ad8312.Slope_mV_per_dB) + Ad8312.Intercept_dBm + Pad.detectors - Pad.output;
            m_synthLog[(int)info.ID].TimeStampedAppend(info.TimeStamp,
                info.Frequency_kHz / 1000.0,
                info.FreqStep_kHz,
                info.BufferBiasVoltage_mV / 1000.0,
                info.OutputLevelVoltage_mV / 1000.0,
                outputlevel,
                info.LockDetectVoltage_mV / 1000.0);

            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<SynthAlarmId, Alarm> item in info.Alarms)
                {
                    // As with transmitters, a synth ID with no snapshot entry makes the indexer
                    // throw.
                    if (!m_synthAlarms[info.ID].ContainsKey(item.Key))
                    {
                        LogAlarm(info.TimeStamp, "Synth." + info.ID, item.Key.ToString(), item.Value);
                    }
                }
                m_synthAlarms[info.ID] = info.Alarms;
            }
        }


        /// <summary>
        /// Handles the Sweeper Info event
        /// </summary>
        private void OnSweepInfo(Sweeper sweeper, SweepInfo info)
        {
            try
            {
                // TryGetValue leaves the out value at 0 when a key is missing, so a transmitter or
                // LO absent from this sweep point is logged as 0 rather than skipped.
                info.TxPower_dBm.TryGetValue(TransmitterID.Tx1, out double txPower_dBm_Tx1);
                info.TxPower_dBm.TryGetValue(TransmitterID.Tx2, out double txPower_dBm_Tx2);
                info.TxAttenuator_mV.TryGetValue(TransmitterID.Tx1, out ushort txAttenuator_mV_Tx1);
                info.TxAttenuator_mV.TryGetValue(TransmitterID.Tx2, out ushort txAttenuator_mV_Tx2);
                info.Frequency_kHz.TryGetValue(SynthId.Tx1, out double txFrequency_kHz_Tx1);
                info.Frequency_kHz.TryGetValue(SynthId.Tx2, out double txFrequency_kHz_Tx2);
                info.Frequency_kHz.TryGetValue(SynthId.RxLo2, out double rxFrequency_kHz_Rx2);

                m_sweeperLog.TimeStampedAppend(info.TimeStamp,
                    info.RxFrequency_kHz / 1000.0,
                    info.RxRawPower,
                    info.RxPower_dBm,
                    info.RxAttenuator_dB,
                    txPower_dBm_Tx1,
                    txPower_dBm_Tx2,
                    txAttenuator_mV_Tx1,
                    txAttenuator_mV_Tx2,
                    txFrequency_kHz_Tx1 / 1000.0,
                    txFrequency_kHz_Tx2 / 1000.0,
                    rxFrequency_kHz_Rx2 / 1000.0,
                    info.SampleCount,
                    info.PointTime_ms);
            }
            catch (Exception exc)
            {
                // Any failure while building or writing the sweep row goes only to the console
                // with the alarm flags, so one bad point does not stop later sweep events.
                Console.WriteLine("[IQALogger.OnSweeperInfo] logging failed. Alarm Flags: {0}, Exception: {1}", info.AlarmFlags, exc.Message);
            }
        }


        /// <summary>
        /// Handles the Ranger Info event
        /// </summary>
        private void OnRangerInfo(Ranger ranger, RangerInfo info)
        {
            // The Ranger writes only alarms, no data rows, and uses the same new-key check and
            // snapshot replacement as the other sources.
            if (info.AlarmsChanged)
            {
                foreach (KeyValuePair<RangerAlarmId, Alarm> item in info.Alarms)
                {
                    if (!m_rangerAlarms.ContainsKey(item.Key))
                    {
                        LogAlarm(info.TimeStamp, "Ranger", item.Key.ToString(), item.Value);
                    }
                }
                m_rangerAlarms = info.Alarms;
            }
        }


        /// <summary>
        /// Logs an alarm
        /// </summary>
        private void LogAlarm(DateTime timeStamp, string source, string alarmID, Alarm alarm)
        {
            string text;

            // With no value the line is just source and alarm ID, for example
            // "Transmitter.Tx1.<id>"; otherwise it adds the limits, with a null limit shown as
            // "None".
            if (alarm.Value == null)
            {
                text = $"{source}.{alarmID}";
            }
            else
            {
                text = string.Format("{0}.{1} Min:{2} Max:{3} Value:{4}",
                    source,
                    alarmID,
                    alarm.Minimum == null ? "None" : alarm.Minimum.ToString(),
                    alarm.Maximum == null ? "None" : alarm.Maximum.ToString(),
                    alarm.Value.ToString());
            }

            m_alarmsLog.TimeStampedAppend(timeStamp, text);
        }
    }
}
