/*
 * Carries one transmitter's readings as a CoreEvent. The ID is fixed when the object is created.
 * Every other value can be read publicly but set only inside the assembly. Both dictionaries start
 * as empty read-only wrappers, so readers see an empty collection rather than null before any data
 * is assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
    /// <summary>
    /// Contains information about a Transmitter.
    /// </summary>
    public class TransmitterInfo : CoreEvent
    {
        /// <summary>
        /// Only the ID and cache number are set here; the other values keep their defaults (zero, a
        /// null Power_dBm and empty dictionaries) until they are assigned.
        /// </summary>
        internal TransmitterInfo(TransmitterID id, byte cacheNumber)
        {
            m_id = id;
            m_cacheNumber = cacheNumber;
        }

        private TransmitterID m_id;
        public TransmitterID ID { get { return m_id; } }

        private byte m_cacheNumber;
        public byte CacheNumber { get { return m_cacheNumber; } internal set { m_cacheNumber = value; } }

        /// <summary>
        /// Setting FET replaces the whole read-only collection, because the wrapper itself cannot
        /// be changed.
        /// </summary>
        private ReadOnlyDictionary<FETID, FETInfo> m_fets = new ReadOnlyDictionary<FETID, FETInfo>(new Dictionary<FETID, FETInfo>());
        public ReadOnlyDictionary<FETID, FETInfo> FET { get { return m_fets; } internal set { m_fets = value; } }

        private TxState m_state;
        public TxState State { get { return m_state; } internal set { m_state = value; } }

        private UInt16 m_rawPower_mV;
        public UInt16 RawPower_mV { get { return m_rawPower_mV; } internal set { m_rawPower_mV = value; } }

        /// <summary>
        /// Nullable, so a power that has not been set reads as null rather than as 0 dBm.
        /// </summary>
        private Nullable<Double> m_power_dBm;
        public Nullable<Double> Power_dBm { get { return m_power_dBm; } internal set { m_power_dBm = value; } }

        /// <summary>
        /// A signed byte limits the temperature to -128 through 127 °C.
        /// </summary>
        private SByte m_temperature_degC;
        public SByte Temperature_degC { get { return m_temperature_degC; } internal set { m_temperature_degC = value; } }

        private TransmitterAlarmID m_alarmFlags;
        /// <summary>
        /// Unlike the other values, the raw flags are fully internal; outside code sees the alarms
        /// only through Alarms.
        /// </summary>
        internal TransmitterAlarmID AlarmFlags { get { return m_alarmFlags; } set { m_alarmFlags = value; } }

        private ReadOnlyDictionary<TransmitterAlarmID, Alarm> m_alarms = new ReadOnlyDictionary<TransmitterAlarmID, Alarm>(new Dictionary<TransmitterAlarmID, Alarm>());
        public ReadOnlyDictionary<TransmitterAlarmID, Alarm> Alarms { get { return m_alarms; } internal set { m_alarms = value; } }

        private bool m_alarmsChanged;
        /// <summary>
        /// Defaults to false until the assembly sets it.
        /// </summary>
        public bool AlarmsChanged { get { return m_alarmsChanged; } internal set { m_alarmsChanged = value; } }

        private UInt16 m_attenuatorValue_mV;
        public UInt16 AttenuatorValue_mV { get { return m_attenuatorValue_mV; } internal set { m_attenuatorValue_mV = value; } }

        private UInt16 m_attenuatorFeedback_mV;
        public UInt16 AttenuatorFeedback_mV { get { return m_attenuatorFeedback_mV; } internal set { m_attenuatorFeedback_mV = value; } }

        private UInt16 m_preAmpLevel_mV;
        public UInt16 PreAmpLevel_mV { get { return m_preAmpLevel_mV; } internal set { m_preAmpLevel_mV = value; } }

        private UInt16 m_preAmp1Bias_mV;
        public UInt16 PreAmp1Bias_mV { get { return m_preAmp1Bias_mV; } internal set { m_preAmp1Bias_mV = value; } }

        private UInt16 m_preAmp2Bias_mV;
        public UInt16 PreAmp2Bias_mV { get { return m_preAmp2Bias_mV; } internal set { m_preAmp2Bias_mV = value; } }

        private double m_frequency_kHz;
        public double Frequency_kHz { get { return m_frequency_kHz; } internal set { m_frequency_kHz = value; } }
    }
}
