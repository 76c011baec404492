/*
 * Snapshot of the core's status for one update, carried as a CoreEvent. It holds a cache number
 * fixed at construction, supply and detector voltages in millivolts, the cache period and poll
 * interval, and the alarm state. Values are filled through internal setters, so only this assembly
 * can change them. After a snapshot arrives, Iqa overwrites its AlarmFlags, Alarms and
 * AlarmsChanged in ProcessAlarms, so these fields describe the change against the previous
 * snapshot rather than raw core data.
 */
#nullable enable

using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    public class IqaInfo : CoreEvent
    {
        public byte CacheNumber { get { return m_cacheNumber; } }

        public ushort VoltPIC_mV
        {
            get
            {
                return m_voltPIC_mV;
            }
            internal set
            {
                m_voltPIC_mV = value;
            }
        }

        public ushort Volt10MHzDetect_mV
        {
            get
            {
                return m_volt10MHzDetect_mV;
            }
            internal set
            {
                m_volt10MHzDetect_mV = value;
            }
        }

        public ushort Volt5VA_mV
        {
            get
            {
                return m_voltage5VA_mV;
            }
            internal set
            {
                m_voltage5VA_mV = value;
            }
        }

        public ushort Volt26VA_mV
        {
            get
            {
                return m_voltage26VA_mV;
            }
            internal set
            {
                m_voltage26VA_mV = value;
            }
        }

        public uint CachePeriod_ms
        {
            get
            {
                return m_cachePeriod_ms;
            }
            internal set
            {
                m_cachePeriod_ms = value;
            }
        }

        public uint PollInterval_ms
        {
            get
            {
                return m_pollInterval_ms;
            }
            internal set
            {
                m_pollInterval_ms = value;
            }
        }

        /// <summary>
        /// Raw alarm bits. Once Iqa has processed the snapshot, they no longer include
        /// InterlockModuleFitted.
        /// </summary>
        internal IqaAlarmId AlarmFlags
        {
            get
            {
                return m_alarmFlags;
            }
            set
            {
                m_alarmFlags = value;
            }
        }

        /// <summary>
        /// Starts as an empty read-only dictionary, so Alarms is never null, even in the empty
        /// snapshot ProcessAlarms creates when no earlier one exists.
        /// </summary>
        ReadOnlyDictionary<IqaAlarmId, Alarm> m_alarms = new ReadOnlyDictionary<IqaAlarmId, Alarm>(new Dictionary<IqaAlarmId, Alarm>());

        public ReadOnlyDictionary<IqaAlarmId, Alarm> Alarms
        {
            get
            {
                return m_alarms;
            }
            internal set
            {
                m_alarms = value;
            }
        }

        /// <summary>
        /// True only when processing found alarm flags that differ from the previous snapshot's.
        /// </summary>
        public bool AlarmsChanged
        {
            get
            {
                return m_alarmsChanged;
            }
            internal set
            {
                m_alarmsChanged = value;
            }
        }

        readonly byte m_cacheNumber;
        ushort m_voltPIC_mV;
        ushort m_volt10MHzDetect_mV;
        ushort m_voltage5VA_mV;
        ushort m_voltage26VA_mV;
        uint m_cachePeriod_ms;
        uint m_pollInterval_ms;
        IqaAlarmId m_alarmFlags;
        bool m_alarmsChanged;

        internal IqaInfo(byte cacheNumber)
        {
            m_cacheNumber = cacheNumber;
        }
    }
}
