/*
 * Holds one receiver status report: cache number, raw and calibrated power, frequency, requested
 * and reported attenuation, four amplifier bias voltages, and the bias alarm state. Receiver fills
 * in power, frequency and attenuator output on arrival, then recomputes AlarmFlags, Alarms and
 * AlarmsChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
	public class ReceiverInfo : CoreEvent
	{
		private ReceiverAlarmID m_alarmFlags;
		private bool m_alarmsChanged;
        /// <summary>
        /// Starts as an empty read-only dictionary, so a fresh instance can serve as a no-alarm
        /// previous state without null checks.
        /// </summary>
        private ReadOnlyDictionary<ReceiverAlarmID, Alarm> m_alarms =
            new ReadOnlyDictionary<ReceiverAlarmID, Alarm>(new Dictionary<ReceiverAlarmID, Alarm>());

		private byte m_cacheNumber;

		private double m_rawPower;
		/// <summary>
		/// Attenuation reported by the hardware or sweep, as opposed to AttenuatorOutValue, which
		/// is the last value Receiver requested.
		/// </summary>
		private ushort m_attValue;
        private byte m_attOutValue;
        private ushort m_amp1ABias_mV;
        private ushort m_amp1BBias_mV;
        private ushort m_amp2ABias_mV;
        private ushort m_amp2BBias_mV;

		/// <summary>
		/// Null when calibration yields no power for this frequency and attenuation.
		/// </summary>
		private double? m_power_dBm;
		private double m_frequency_kHz;

		internal ReceiverInfo( byte cacheNumber)
		{
			m_cacheNumber = cacheNumber;
		}

		public byte CacheNumber { get { return m_cacheNumber; } internal set { m_cacheNumber = value; } }

        /// <summary>
        /// Internal, so outside the assembly alarm state is only visible through Alarms and
        /// AlarmsChanged.
        /// </summary>
        internal ReceiverAlarmID AlarmFlags { get { return m_alarmFlags; } set { m_alarmFlags = value; } }
        public ReadOnlyDictionary<ReceiverAlarmID, Alarm> Alarms { get { return m_alarms; } internal set { m_alarms = value; } }
        /// <summary>
        /// True only when the report that set it changed at least one alarm compared with the
        /// previous report.
        /// </summary>
        public bool AlarmsChanged { get { return m_alarmsChanged; } internal set { m_alarmsChanged = value; } }

        public double RawPower { get { return m_rawPower; } internal set { m_rawPower = value; } }
        public byte AttenuatorOutValue { get { return m_attOutValue; } internal set { m_attOutValue = value; } }
		public ushort AttenuatorValue { get { return m_attValue; } internal set { m_attValue = value; } }
        public ushort Amp1ABias_mV { get { return m_amp1ABias_mV; } internal set { m_amp1ABias_mV = value; } }
        public ushort Amp1BBias_mV { get { return m_amp1BBias_mV; } internal set { m_amp1BBias_mV = value; } }
        public ushort Amp2ABias_mV { get { return m_amp2ABias_mV; } internal set { m_amp2ABias_mV = value; } }
        public ushort Amp2BBias_mV { get { return m_amp2BBias_mV; } internal set { m_amp2BBias_mV = value; } }
		public double? Power_dBm { get { return m_power_dBm; } internal set { m_power_dBm = value; } }
		public double Frequency_kHz { get { return m_frequency_kHz; } internal set { m_frequency_kHz = value; } }
	}
}
