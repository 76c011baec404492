/*
 * Holds one status snapshot for a single cache number as a CoreEvent: four voltages in millivolts,
 * a cache period and a poll interval in milliseconds, and alarm state. Outside code can only read
 * these values, because every setter is internal to this assembly. The cache number is fixed when
 * the object is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
	public class IQAInfo : CoreEvent
	{
		#region Fields

		private byte m_cacheNumber;

		private UInt16 m_voltPIC_mV;
		private UInt16 m_volt10MHzDetect_mV;
		private UInt16 m_voltage5VA_mV;
		private UInt16 m_voltage26VA_mV;
		private UInt32 m_cachePeriod_ms;
		private UInt32 m_pollInterval_ms;

		private IQAAlarmID m_alarmFlags;
		/// <summary>
		/// Starts as an empty read-only dictionary, so readers get an empty map rather than null
		/// until the internal setter replaces it.
		/// </summary>
		private ReadOnlyDictionary<IQAAlarmID, Alarm> m_alarms = new ReadOnlyDictionary<IQAAlarmID, Alarm>(new Dictionary<IQAAlarmID, Alarm>());

		private bool m_alarmsChanged;

		#endregion


		internal IQAInfo( byte cacheNumber )
		{
			m_cacheNumber = cacheNumber;
		}

		public byte CacheNumber
		{
			get { return m_cacheNumber; }
		}


		#region Member Properties

		public UInt16 VoltPIC_mV
		{
			get { return m_voltPIC_mV; }
			internal set { m_voltPIC_mV = value; }
		}

		public UInt16 Volt10MHzDetect_mV
		{
			get { return m_volt10MHzDetect_mV; }
			internal set { m_volt10MHzDetect_mV = value; }
		}

		public UInt16 Volt5VA_mV
		{
			get { return m_voltage5VA_mV; }
			internal set { m_voltage5VA_mV = value; }
		}

		public UInt16 Volt26VA_mV
		{
			get { return m_voltage26VA_mV; }
			internal set { m_voltage26VA_mV = value; }
		}

		public UInt32 CachePeriod_ms
		{
			get { return m_cachePeriod_ms; }
			internal set { m_cachePeriod_ms = value; }
		}

		public UInt32 PollInterval_ms
		{
			get { return m_pollInterval_ms; }
			internal set { m_pollInterval_ms = value; }
		}

		/// <summary>
		/// Kept internal, unlike Alarms, so outside code sees alarm state only through the
		/// dictionary.
		/// </summary>
		internal IQAAlarmID AlarmFlags
		{
			get { return m_alarmFlags; }
			set { m_alarmFlags = value; }
		}

		public ReadOnlyDictionary<IQAAlarmID, Alarm> Alarms
		{
			get { return m_alarms; }
			internal set { m_alarms = value; }
		}

		public bool AlarmsChanged
		{
			get { return m_alarmsChanged; }
			internal set { m_alarmsChanged = value; }
		}

		#endregion Member Properties
	}
}
