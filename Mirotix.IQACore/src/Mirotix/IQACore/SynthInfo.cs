/*
 * Holds one synthesizer status report tied to a SynthID: cache number, frequency and step,
 * monitored voltages, lock state, and alarm state. Setters are internal, so only code in the core
 * assembly fills in a report, and public readers see alarms through the read-only Alarms
 * dictionary and AlarmsChanged.
 */
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mirotix.IQACore
{
    public class SynthInfo : CoreEvent
    {
        /// <summary>
        /// Fixed at construction and has no setter, so a report always refers to the same synth.
        /// </summary>
        private SynthID m_id;

        private byte m_cacheNumber;

        // query attributes
        private double m_frequency_kHz;
        private double m_freqStep_kHz;
        private ushort m_bufferBiasVoltage_mV;
        private ushort m_outputLevelVoltage_mV;
        private ushort m_vcoControlVoltage_mV;
        private ushort m_lockDetectVoltage_mV;
        private bool m_locked;

        // alarm attributes
        private SynthAlarmID m_alarmFlags;
        private bool m_alarmsChanged;
        /// <summary>
        /// Starts as an empty read-only dictionary, so a new report reads as having no alarms
        /// instead of null.
        /// </summary>
        private ReadOnlyDictionary<SynthAlarmID, Alarm> m_alarms =
            new ReadOnlyDictionary<SynthAlarmID, Alarm>(new Dictionary<SynthAlarmID, Alarm>());

        internal SynthInfo(SynthID id, byte cacheNumber)
        {
            m_id = id;
            m_cacheNumber = cacheNumber;
        }

        public SynthID ID { get { return m_id; } }
        public byte CacheNumber { get { return m_cacheNumber; } internal set { m_cacheNumber = value; } }
        public double Frequency_kHz { get { return m_frequency_kHz; } internal set { m_frequency_kHz = value; } }
        public double FreqStep_kHz { get { return m_freqStep_kHz; } internal set { m_freqStep_kHz = value; } }
        public ushort BufferBiasVoltage_mV { get { return m_bufferBiasVoltage_mV; } internal set { m_bufferBiasVoltage_mV = value; } }
        public ushort OutputLevelVoltage_mV { get { return m_outputLevelVoltage_mV; } internal set { m_outputLevelVoltage_mV = value; } }
        public ushort VCOControlVoltage_mV { get { return m_vcoControlVoltage_mV; } internal set { m_vcoControlVoltage_mV = value; } }
        public ushort LockDetectVoltage_mV { get { return m_lockDetectVoltage_mV; } internal set { m_lockDetectVoltage_mV = value; } }
        /// <summary>
        /// Stored alongside LockDetectVoltage_mV; nothing here derives one from the other.
        /// </summary>
        public bool Locked { get { return m_locked; } internal set { m_locked = value; } }

        /// <summary>
        /// Raw flags stay internal, while the public side exposes Alarms and AlarmsChanged.
        /// </summary>
        internal SynthAlarmID AlarmFlags { get { return m_alarmFlags; } set { m_alarmFlags = value; } }
        public ReadOnlyDictionary<SynthAlarmID, Alarm> Alarms { get { return m_alarms; } internal set { m_alarms = value; } }
        public bool AlarmsChanged { get { return m_alarmsChanged; } internal set { m_alarmsChanged = value; } }
    }
}
