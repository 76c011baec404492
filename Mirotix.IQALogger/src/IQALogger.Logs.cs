/*
 * Fills every log handle and alarm baseline field of the logger in one pass. Each log is requested
 * from m_logManager under a dotted name built from fixed text and enum member names, with its
 * column names and data types. Per-unit logs go into arrays indexed by the unit enum's integer
 * value. Alarm baselines go into maps set to empty read-only dictionaries. Each call replaces
 * every field it assigns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gardezo.DLog;
using Mirotix.IQACore;

namespace Mirotix.IQALogger
{
    public partial class IQALogger
    {
        /// <summary>
        /// Creates every log of the IQA database and empty alarm baselines, so that the first
        /// change of an alarm set logs all alarms then present.
        /// </summary>
        private void CreateLogs()
        {
            // Synthesizer logs, indexed by SynthID
            m_synthLog = new ILog[Enum.GetValues<SynthID>().Length];
            // Keyed by SynthID rather than indexed by it, so this map does not depend on the
            // enum's numbering.
            m_synthAlarms = new Dictionary<SynthID, ReadOnlyDictionary<SynthAlarmID, Alarm>>();
            foreach (SynthID id in Enum.GetValues<SynthID>())
            {
                // The slot is (int)id, so SynthID values must run from 0 to one less than their
                // count, or the store goes out of range. The name is "Synth." followed by the
                // member name.
                m_synthLog[(int)id] = m_logManager.GetLog("Synth." + id,
                    new[] { "Frequency_MHz", "FreqStep_kHz", "BufferBias_V", "OutputLevel_V", "OutputLevel_dBm", "LockDetect_V" },
                    new[] { DataType.REAL });
                // Each synthesizer starts with an empty alarm map rather than null.
                m_synthAlarms[id] = ReadOnlyDictionary<SynthAlarmID, Alarm>.Empty;
            }

            // Transmitter logs, indexed by TransmitterID; five HPA data logs (one per FETID) per transmitter
            m_hpaDataLog = new ILog[2 * 5];
            // Each per-transmitter array has two slots, so the integer values of Tx1 and Tx2 must
            // be 0 and 1.
            m_hpaTemperatureLog = new ILog[2];
            m_hpaStateLog = new ILog[2];
            m_hpaEventLog = new ILog[2];
            m_transmitterLog = new ILog[2];
            m_transmitterDebugLog = new ILog[2];
            m_transmitterAlarms = new Dictionary<TransmitterID, ReadOnlyDictionary<TransmitterAlarmID, Alarm>>();
            // Only Tx1 and Tx2 are visited, not every TransmitterID value, which matches the
            // two-slot arrays.
            foreach (TransmitterID id in new[] { TransmitterID.Tx1, TransmitterID.Tx2 })
            {
                int i = (int)id;
                foreach (FETID fet in Enum.GetValues<FETID>())
                {
                    // The slot is the transmitter's number times five plus the FET's number, so
                    // transmitter 1 with FET 3 uses slot 8. FETID therefore needs exactly five
                    // members numbered 0 to 4.
                    m_hpaDataLog[i * 5 + (int)fet] = m_logManager.GetLog("HPA." + id + "." + fet,
                        new[] { "VGS_V", "IDS1_mA", "IDS2_mA" },
                        new[] { DataType.REAL });
                }
                // Single-column logs use the overload that takes one column name and one type. For
                // Tx2 this log is named HPA.Tx2.Temperature.
                m_hpaTemperatureLog[i] = m_logManager.GetLog("HPA." + id + ".Temperature", "Temperature_degC", DataType.INTEGER);
                // Records each state both as its number and as its name text.
                m_hpaStateLog[i] = m_logManager.GetLog("HPA." + id + ".State",
                    new[] { "State", "Name" },
                    new[] { DataType.INTEGER, DataType.TEXT });
                m_hpaEventLog[i] = m_logManager.GetLog("HPA." + id + ".Events", "Event", DataType.TEXT);
                m_transmitterLog[i] = m_logManager.GetLog("Transmitter." + id,
                    new[] { "OK", "AttenuatorValue_mV", "AttenuatorFeedback_V", "PreAmp1Bias_V", "PreAmp2Bias_V", "PreAmpLevel_V", "PreAmp_dBm", "RawPower_V", "RawPower_dBm", "Power_dBm" },
                    new[] { DataType.INTEGER, DataType.INTEGER, DataType.REAL });
                // Kept apart from the main transmitter log under the .Debug suffix. Its eleven
                // columns each have their own listed type.
                m_transmitterDebugLog[i] = m_logManager.GetLog("Transmitter." + id + ".Debug",
                    new[] { "PowerControlEnabled", "ControlState", "UpdateControl", "PowerOK", "AttenuatorValue_mV", "AttenuatorValueChange_mV", "Power_dBm", "TargetPower_dBm", "Deviation_dB", "Slope", "PowerTime_ms" },
                    new[] { DataType.INTEGER, DataType.INTEGER, DataType.INTEGER, DataType.INTEGER, DataType.REAL, DataType.REAL, DataType.REAL, DataType.REAL, DataType.REAL, DataType.REAL, DataType.INTEGER });
                m_transmitterAlarms[id] = ReadOnlyDictionary<TransmitterAlarmID, Alarm>.Empty;
            }

            // Receiver logs
            m_receiverLog = m_logManager.GetLog("Receiver",
                new[] { "Amp1ABias_V", "Amp1BBias_V", "Amp2ABias_V", "Amp2BBias_V", "AttenuatorOutValue", "AttenuatorValue", "HighBand" },
                new[] { DataType.REAL, DataType.REAL, DataType.REAL, DataType.REAL, DataType.INTEGER });
            m_receiverPowerLog = m_logManager.GetLog("Receiver.Power",
                new[] { "RawPower", "Power_dBm" },
                new[] { DataType.REAL });
            // The receiver, IQA and ranger baselines are single maps rather than per-unit
            // collections.
            m_receiverAlarms = ReadOnlyDictionary<ReceiverAlarmID, Alarm>.Empty;

            // IQA logs
            m_variablesLog = m_logManager.GetLog("IQA",
                new[] { "PollInterval_ms", "CacheNumber", "CachePeriod_ms", "Volt5VA_V", "Volt26VA_V", "Volt10MHzDetect_V" },
                new[] { DataType.INTEGER, DataType.INTEGER, DataType.INTEGER, DataType.REAL });
            m_messagesLog = m_logManager.GetLog("Messages",
                new[] { "Source", "Message" },
                new[] { DataType.TEXT });
            // Six columns, each with its own type: the command's name, count, three timings and
            // exception text.
            m_commandsLog = m_logManager.GetLog("Commands",
                new[] { "Name", "Count", "IdleTime_ms", "WaitTime_ms", "RunTime_ms", "Exception" },
                new[] { DataType.TEXT, DataType.INTEGER, DataType.INTEGER, DataType.INTEGER, DataType.INTEGER, DataType.TEXT });
            // Firmware versions use the single-column text form.
            m_firmwareVersionLog = m_logManager.GetLog("FirmwareVersion", "Version", DataType.TEXT);
            m_iqaAlarms = ReadOnlyDictionary<IQAAlarmID, Alarm>.Empty;
            m_rangerAlarms = ReadOnlyDictionary<RangerAlarmID, Alarm>.Empty;

            // Sweeper log
            m_sweeperLog = m_logManager.GetLog("Sweeper",
                new[] { "RxFrequency_MHz", "RxRawPower", "RxPower_dBm", "RxAttenuator_dB", "Tx1Power_dBm", "Tx2Power_dBm", "Tx1Attenuator_mV", "Tx2Attenuator_mV", "Tx1Frequency_MHz", "Tx2Frequency_MHz", "RxLO2Frequency_MHz", "SampleCount", "PointTime_ms" },
                new[] { DataType.REAL, DataType.REAL, DataType.REAL, DataType.INTEGER, DataType.REAL, DataType.REAL, DataType.INTEGER, DataType.INTEGER, DataType.REAL, DataType.REAL, DataType.REAL, DataType.INTEGER, DataType.INTEGER });

            // Alarms log
            m_alarmsLog = m_logManager.GetLog("Alarms", "Alarm", DataType.TEXT);
        }
    }
}
