/*
 * One receiver status reading: raw and calibrated power, RF frequency, commanded and reported
 * attenuator values, four amplifier bias voltages, and alarm flags with their Alarm details. All
 * setters are internal, so code outside the core only reads it. Receiver fills the derived fields
 * once the reading arrives and updates power, frequency and attenuator in place for sweep results.
 * Alarms starts as an empty read-only dictionary, so it is never null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    public class ReceiverInfo : CoreEvent
    {
        /// <summary>
        /// Only the cache number is set; other fields keep their defaults (zero, null power, no
        /// flags).
        /// </summary>
        internal ReceiverInfo(byte cacheNumber)
        {
            m_cacheNumber = cacheNumber;
        }

        byte m_cacheNumber;
        /// <summary>
        /// Cache number: Index of the results returned by QRY_BATCHED_RESULTS. Not used in Analysis mode.
        /// </summary>
        public byte CacheNumber
        {
            get { return m_cacheNumber; }
            internal set { m_cacheNumber = value; }
        }

        ReceiverAlarmId m_alarmFlags;
        /// <summary>
        /// Raw alarms collected in L0
        /// </summary>
        internal ReceiverAlarmId AlarmFlags
        {
            get { return m_alarmFlags; }
            set { m_alarmFlags = value; }
        }

        /// <summary>
        /// Starts empty so that Receiver.ProcessAlarms can copy it even for the first reading.
        /// </summary>
        ReadOnlyDictionary<ReceiverAlarmId, Alarm> m_alarms = new ReadOnlyDictionary<ReceiverAlarmId, Alarm>(new Dictionary<ReceiverAlarmId, Alarm>());
        public ReadOnlyDictionary<ReceiverAlarmId, Alarm> Alarms
        {
            get { return m_alarms; }
            internal set { m_alarms = value; }
        }

        bool m_alarmsChanged;
        /// <summary>
        /// True if Alarms changed since last update
        /// </summary>
        public bool AlarmsChanged
        {
            get { return m_alarmsChanged; }
            internal set { m_alarmsChanged = value; }
        }

        double m_rawPower;
        public double RawPower
        {
            get { return m_rawPower; }
            internal set { m_rawPower = value; }
        }

        /// <summary>
        /// Backs AttenuatorValue below; AttenuatorOutValue uses m_attOutValue.
        /// </summary>
        ushort m_attValue;
        /// <summary>
        /// Attenuation commanded by Receiver, copied into each reading.
        /// </summary>
        public byte AttenuatorOutValue
        {
            internal set { m_attOutValue = value; }
            get { return m_attOutValue; }
        }

        byte m_attOutValue;
        /// <summary>
        /// Attenuator value as reported by the hardware; Receiver.Attenuator_dB casts it to byte.
        /// </summary>
        public ushort AttenuatorValue
        {
            internal set { m_attValue = value; }
            get { return m_attValue; }
        }

        ushort m_amp1ABias_mV;
        public ushort Amp1ABias_mV
        {
            internal set { m_amp1ABias_mV = value; }
            get { return m_amp1ABias_mV; }
        }

        ushort m_amp1BBias_mV;
        public ushort Amp1BBias_mV
        {
            internal set { m_amp1BBias_mV = value; }
            get { return m_amp1BBias_mV; }
        }

        ushort m_amp2ABias_mV;
        public ushort Amp2ABias_mV
        {
            internal set { m_amp2ABias_mV = value; }
            get { return m_amp2ABias_mV; }
        }

        ushort m_amp2BBias_mV;
        public ushort Amp2BBias_mV
        {
            internal set { m_amp2BBias_mV = value; }
            get { return m_amp2BBias_mV; }
        }

        /// <summary>
        /// Null when calibration gives no power for this reading.
        /// </summary>
        double? m_power_dBm;
        public double? Power_dBm
        {
            internal set { m_power_dBm = value; }
            get { return m_power_dBm; }
        }

        /// <summary>
        /// RF frequency, computed by Receiver from LO1 plus the signed IF.
        /// </summary>
        double m_frequency_kHz;
        public double Frequency_kHz
        {
            internal set { m_frequency_kHz = value; }
            get { return m_frequency_kHz; }
        }
    }
}
