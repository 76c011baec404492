/*
 * Captures a snapshot of an Iqa's receiver, transmitters and synthesizers when constructed, so
 * consumers can read the values later without touching the hardware objects. Each read that can
 * fail is wrapped so that its exception is stored rather than thrown, and the matching getter
 * rethrows it when that value is read. The nested TxMeasurement and SynthMeasurement types follow
 * the same capture-then-rethrow pattern, and their IsValid flags are folded into the snapshot's
 * own IsValid. Alarm-change flags and alarm counts are combined across the unit and its
 * components, skipping any source whose read fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// MeasurementInfo objects encapsulate measurements and alarms of 
    /// all measurable objects in the IQA at a specific point in time
    /// in order to make them available for public consumption.
    /// </summary>
    public class MeasurementInfo : CoreEvent
    {
        private readonly Byte m_cacheNumber;
        private readonly Int64 m_pollTime;
        private readonly Int32 m_tickCount;

        private readonly Double m_rxFrequency_kHz;
        private readonly Nullable<Double> m_rxPower_dBm;
        private readonly Double m_rxRawPower;
        private readonly Double m_rxTestPortCableLoss_dB;
        /// <summary>
        /// Set when any receiver read in the constructor throws; the Rx getters then rethrow it,
        /// because reads made before the failing one are already stored and would otherwise look
        /// complete.
        /// </summary>
        private readonly Exception m_rxException;

        /// <summary>
        /// TX measurements.
        /// </summary>
        private readonly ReadOnlyDictionary<TransmitterID, TxMeasurement> m_tx;

        /// <summary>
        /// Synthesizer measurements.
        /// </summary>
        private readonly ReadOnlyDictionary<SynthId, SynthMeasurement> m_synth;

        /// <summary>
        /// Not readonly because the internal setters on AlarmsChanged and AlarmsCount can overwrite
        /// the constructor totals after creation.
        /// </summary>
        private Boolean m_alarmsChanged;
        private Int32 m_alarmsCount;

        /// <summary>
        /// True if this MeasurementInfo contains all currently known alarms.
        /// False of there is probably more alarms detected.
        /// </summary>
        private readonly Boolean m_isValid;

        internal MeasurementInfo(Iqa iqa, byte cacheNumber, long pollTime)
        {
            m_cacheNumber = cacheNumber;
            m_pollTime = pollTime;
            // Environment.TickCount is milliseconds since system start as a signed 32-bit value,
            // recorded at capture time next to the caller's pollTime.
            m_tickCount = Environment.TickCount;

            // Starts as None so that if the first receiver read throws, validity is decided by the
            // stored exception instead.
            ReceiverAlarmId rxAlarms = ReceiverAlarmId.None;
            try
            {
                rxAlarms = iqa.Receiver.AlarmFlags;
                m_rxFrequency_kHz = iqa.Receiver.Frequency_kHz;
                m_rxPower_dBm = iqa.Receiver.Power_dBm;
                m_rxRawPower = iqa.Receiver.RawPower;
                m_rxTestPortCableLoss_dB = iqa.Receiver.TestPortCableLoss_dB;
            }
            catch (Exception e)
            {
                m_rxException = e;
            }

            Dictionary<TransmitterID, TxMeasurement> tx = new Dictionary<TransmitterID, TxMeasurement>();
            Dictionary<SynthId, SynthMeasurement> synth = new Dictionary<SynthId, SynthMeasurement>();

            // One entry per transmitter in each dictionary; because the indexer assigns, two
            // transmitters whose synthesizers share an ID leave only the last one.
            foreach (Transmitter t in iqa.Transmitter.Values)
            {
                tx[t.ID] = new TxMeasurement(t);
                synth[t.Synth.ID] = new SynthMeasurement(t.Synth);
            }
            // The receiver local oscillators are added after the loop, so they replace any
            // transmitter synthesizer entry keyed RxLo1 or RxLo2.
            synth[SynthId.RxLo1] = new SynthMeasurement(iqa.Receiver.LO1);
            synth[SynthId.RxLo2] = new SynthMeasurement(iqa.Receiver.LO2);

            // Valid only if the receiver reported no alarm flags, returned a power value and did
            // not throw, and every transmitter and synthesizer entry is valid too; one transmitter
            // with a null Power_dBm makes the whole snapshot invalid.
            m_isValid =
                rxAlarms == ReceiverAlarmId.None
                && m_rxPower_dBm != null
                && m_rxException == null;

            foreach (TxMeasurement tm in tx.Values)
                m_isValid &= tm.IsValid;

            foreach (SynthMeasurement sm in synth.Values)
                m_isValid &= sm.IsValid;

            // The local dictionaries are not referenced after wrapping, so the stored views cannot
            // change.
            m_tx = new ReadOnlyDictionary<TransmitterID, TxMeasurement>(tx);
            m_synth = new ReadOnlyDictionary<SynthId, SynthMeasurement>(synth);

            // Each source is ORed in under its own try with an empty catch, so a failing source
            // adds nothing and the rest are still read; the first line assigns, which matches
            // ORing into the initial false.
            try { m_alarmsChanged = iqa.AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Receiver.AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Receiver.LO1.AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Receiver.LO2.AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx1].AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx2].AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx1].Synth.AlarmsChanged; }
            catch { }
            try { m_alarmsChanged |= iqa.Transmitter[TransmitterID.Tx2].Synth.AlarmsChanged; }
            catch { }

            // Counts are summed the same way; if the first read fails the sum starts from the
            // default zero, so 2 unit alarms, a failing receiver read and 1 Tx1 alarm give 3.
            try { m_alarmsCount = iqa.Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Receiver.Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Receiver.LO1.Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Receiver.LO2.Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx1].Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx2].Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx1].Synth.Alarms.Count; }
            catch { }
            try { m_alarmsCount += iqa.Transmitter[TransmitterID.Tx2].Synth.Alarms.Count; }
            catch { }
        }

        /// <summary>
        /// Gets a value indicating whether the current MeasurementInfo object contains all known IQA Unit alarms and measurements.
        /// </summary>
        public Boolean IsValid
        {
            get { return m_isValid; }
        }

        /// <summary>
        /// Gets the transmitter measurements dictionary.
        /// </summary>
        public ReadOnlyDictionary<TransmitterID, TxMeasurement> Tx
        {
            // Each call wraps the stored read-only view in a further read-only view over the same
            // contents.
            get { return new ReadOnlyDictionary<TransmitterID, TxMeasurement>(m_tx); }
        }

        /// <summary>
        /// Gets the synthesizer measurements dictionary.
        /// </summary>
        public ReadOnlyDictionary<SynthId, SynthMeasurement> Synth
        {
            get { return new ReadOnlyDictionary<SynthId, SynthMeasurement>(m_synth); }
        }

        public Byte CacheNumber
        {
            get { return m_cacheNumber; }
        }

        public Int64 PollTime
        {
            get { return m_pollTime; }
        }

        public Int32 TickCount
        {
            get { return m_tickCount; }
        }

        public Double RxFrequency_kHz
        {
            get
            {
                // Rethrows the receiver exception captured at construction, so a failed capture
                // surfaces when the value is read.
                if (m_rxException != null)
                    throw m_rxException;
                return m_rxFrequency_kHz;
            }
        }

        public Nullable<Double> RxPower_dBm
        {
            get
            {
                if (m_rxException != null)
                    throw m_rxException;
                return m_rxPower_dBm;
            }
        }

        /// <summary>
        /// Power at the input of the DUT, taking into account the external IQA cable loss.
        /// </summary>
        public Nullable<Double> DutRxPower_dBm
        {
            get
            {
                // Reads through RxPower_dBm so a stored receiver exception is thrown here too;
                // cable loss is added, so -50 dBm measured with 1.5 dB loss gives -48.5 dBm.
                Nullable<Double> p = RxPower_dBm;
                if (p == null) return null;
                return p + m_rxTestPortCableLoss_dB;
            }
        }

        public Double RxRawPower
        {
            get
            {
                if (m_rxException != null)
                    throw m_rxException;
                return m_rxRawPower;
            }
        }

        public Boolean AlarmsChanged
        {
            get { return m_alarmsChanged; }
            // Internal setters let code in this assembly replace the constructor totals after the
            // snapshot is built.
            internal set { m_alarmsChanged = value; }
        }

        public Int32 AlarmsCount
        {
            get { return m_alarmsCount; }
            internal set { m_alarmsCount = value; }
        }

        /// <summary>
        /// Represents measurements in IQA Core Specification, section 8.4.2
        /// </summary>
        public class TxMeasurement
        {
            private readonly Nullable<Double> m_power_dBm;
            private readonly Double m_testPortCableLoss_dB;
            private readonly Boolean m_powerOK;
            private readonly Boolean m_powerOn;
            private readonly Exception m_exception;
            /// <summary>
            /// Reads PowerOk, ToneOn, Power_dBm and cable loss in that order; if one throws,
            /// earlier values stay stored and the exception is kept for the getters to rethrow.
            /// </summary>
            internal TxMeasurement(Transmitter tx)
            {
                try
                {
                    m_powerOK = tx.PowerOk;
                    m_powerOn = tx.ToneOn;
                    m_power_dBm = tx.Power_dBm;
                    m_testPortCableLoss_dB = tx.TestPortCableLoss_dB;
                }
                catch (Exception e)
                {
                    m_exception = e;
                }
            }

            public Nullable<Double> Power_dBm
            {
                get
                {
                    if (m_exception != null)
                        throw m_exception;
                    return m_power_dBm;
                }
            }

            public Boolean PowerOk
            {
                get
                {
                    if (m_exception != null)
                        throw m_exception;
                    return m_powerOK;
                }
            }

            public Boolean PowerOn
            {
                get
                {
                    if (m_exception != null)
                        throw m_exception;
                    return m_powerOn;
                }
            }

            /// <summary>
            /// Tx power level at the DUT RF port, taking into account IQA-internal
            /// and the external output IQA cable.
            /// </summary>
			public Nullable<Double> DutPower_dBm
			{
				get 
				{
                    // Cable loss is subtracted here, unlike the receiver side where it is added:
                    // 10 dBm with 1.5 dB loss gives 8.5 dBm.
                    Nullable<Double> p = Power_dBm;
                    if (p == null) return null;
                    return p - m_testPortCableLoss_dB;
				}
			}

            public Boolean IsValid
            {
                // A missing power value makes the transmitter invalid even when no exception
                // occurred.
                get { return m_power_dBm != null && m_exception == null; }
            }
        }

        /// <summary>
        /// Represents measurements in IQA Core Specification, section 8.4.5
        /// </summary>
        public class SynthMeasurement
        {
            private readonly Double m_frequency_kHz;
            private readonly Exception m_exception;

            /// <summary>
            /// Only the frequency is read; a failure is stored and makes IsValid false.
            /// </summary>
            internal SynthMeasurement(Synth synth)
            {
                try
                {
                    m_frequency_kHz = synth.Frequency_kHz;
                }
                catch (Exception e)
                {
                    m_exception = e;
                }
            }

            public Double Frequency_kHz
            {
                get
                {
                    if (m_exception != null)
                        throw m_exception;
                    return m_frequency_kHz;
                }
            }

            public Boolean IsValid
            {
                get { return m_exception == null; }
            }
        }
    }
}
