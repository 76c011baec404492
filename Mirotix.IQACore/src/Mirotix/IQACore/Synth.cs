using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

using Mirotix.IQACore.Sweeping;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
    /// <summary>
    /// Represents a synthesizer on the IQ Analyzer.
    /// </summary>
    public class Synth
    {
        internal const double SYNTH_HACK_START_kHz = 1.99e6;
        internal const double SYNTH_HACK_STEP_kHz = 10000.0;

        private IQA m_iqa;
        private SynthID m_id = SynthID.Tx1;
        private SynthInfo m_info = null;
        private Exception m_exception = new Platform.ConnectionException("Connection closed");
        private bool m_enabled = false;

        private AutoResetEvent m_setFreqResetEvent = new AutoResetEvent(false);
        private AutoResetEvent m_setFreqStepResetEvent = new AutoResetEvent(false);

        private AlarmFilter m_alarmFilter = new AlarmFilter(3);

        public delegate void InfoEventHandler(Synth synth, SynthInfo info);
        public event InfoEventHandler Info = null;

        internal Synth(IQA iqa, SynthID id)
        {
            m_iqa = iqa;
            m_id = id;
            m_info = null;

            iqa.MessageQueue.L0CoreMessage += OnL0CoreMessage;
            iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;
            iqa.Opened += OnOpened;
            iqa.Closed += OnClosed;
        }

        /// <summary>
        /// Gets the IQACore instance to which this synth belongs.
        /// </summary>
        public IQA IQA { get { return m_iqa; } }
        /// <summary>
        /// Gets the identifier for this synth.
        /// </summary>
        public SynthID ID { get { return m_id; } }

        /// <summary>
        /// Gets or sets whether the synth is enabled.
        /// This value can only be set after the connection to the IQA has been opened.
        /// </summary>
        public bool Enabled
        {
            get { return m_enabled; }
            set { SetEnabled(value, true); }
        }

        internal void SetEnabled(bool val, bool setFreq)
        {
            m_enabled = val;
            // RxLO2 is never retuned on enable. Reading Frequency_kHz throws when no SynthInfo has
            // arrived since the connection opened.
            if (setFreq && val && ID != SynthID.RxLO2)
                Frequency_kHz = Frequency_kHz;
        }

        public uint GetRegValue(byte reg)
        {
            return m_iqa.Client.GetSynthRegVal(m_id, reg);
        }

        /// <summary>
        /// Gets or sets the synth frequency, in kHz.
        /// </summary>
        public double Frequency_kHz
        {
            get
            {
                // m_exception starts as a closed-connection exception and is cleared only by a
                // SynthInfo for this synth, so m_info is non-null whenever it is read below.
                if (m_exception != null)
                    throw m_exception;

                return m_info.Frequency_kHz;
            }
            set { SetFrequency(value, true); }
        }

        /// <summary>
        /// Gets or sets the synth tuning step, in kHz.
        /// The tuning step is changed immediately, but only takes affect when the tuning frequency changes.
        /// </summary>
        public double StepFrequency_kHz
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.FreqStep_kHz;
            }
            set
            {
                // The step change takes effect only when the frequency is set again, so the
                // current frequency is re-applied with a lock check.
                m_iqa.Client.SetFrequencyStep(ID, value);
                SetFrequency(Frequency_kHz, true);
            }
        }

        /// <summary>
        /// Gets the buffer amplifier bias voltage for the synth, in mV.
        /// If the connection to the IQA is not open, this method throws a platform exception.
        /// </summary>
        public UInt16 BufferBiasVoltage
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.BufferBiasVoltage_mV;
            }
        }

        /// <summary>
        /// Gets the output level amplifier bias voltage for the synth, in mV.
        /// If the connection to the IQA is not open, this method throws a platform exception.
        /// </summary>
        public UInt16 OutputLevelVoltage
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.OutputLevelVoltage_mV;
            }
        }

        /// <summary>
        /// Gets the VCO control bias voltage for the synth, in mV.
        /// If the connection to the IQA is not open, this method throws a platform exception.
        /// </summary>
        public UInt16 VCOControlVoltage
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.VCOControlVoltage_mV;
            }
        }

        /// <summary>
        /// Gets the PPL lock detect voltage, in mV.
        /// If the connection to the IQA is not open, this method throws a platform exception.
        /// </summary>
        public UInt16 LockDetectVoltage
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.LockDetectVoltage_mV;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the synth's PLL has achieved lock.
        /// If the connection to the IQA is not open, this method throws a platform exception.
        /// </summary>
        public bool IsLocked { get { return LockDetectVoltage >= m_iqa.Configuration.Synth.LockDetectLevel_mV; } }

        /// <summary>
        /// Gets the raw alarm flags for this synth.
        /// </summary>
        internal SynthAlarmID AlarmFlags
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.AlarmFlags;
            }
        }

        /// <summary>
        /// Gets the alarms for this synth.
        /// </summary>
        public ReadOnlyDictionary<SynthAlarmID, Alarm> Alarms
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.Alarms;
            }
        }
        /// <summary>
        /// Returns a value indicating whether the alarms collection has changed
        /// since the last sweep.
        /// </summary>
        internal bool AlarmsChanged
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.AlarmsChanged;
            }
        }

        public override string ToString()
        {
            return string.Format("Synth {0}: {1}/{2} kHz ({3} mV)",
                ID, Frequency_kHz, StepFrequency_kHz, LockDetectVoltage);
        }

        internal void SetFrequency(double freq_kHz, bool checkLock)
        {
            if (IsSynthHackRequired(freq_kHz))
            {
                // When the synth currently sits below the stepping threshold, stepping starts from
                // 1.98e6 kHz so the first step lands at 1.99e6 kHz; otherwise it starts from the
                // present frequency.
                double startingFrequency_kHz = Frequency_kHz < SYNTH_HACK_START_kHz ? 1.98e6 : Frequency_kHz;
                double frequency_kHz = startingFrequency_kHz;

                // The target is reached in steps of at most SYNTH_HACK_STEP_kHz, and only the last
                // step waits for lock. For example, going from 1.98e6 to 2.015e6 kHz sets 1.99e6,
                // 2.0e6, 2.01e6 and then 2.015e6.
                while (frequency_kHz < freq_kHz)
                {
                    frequency_kHz = Math.Min(frequency_kHz + SYNTH_HACK_STEP_kHz, freq_kHz);
                    SetSingleFrequency(frequency_kHz, checkLock && (frequency_kHz == freq_kHz));
                }
            }
            else
            {
                SetSingleFrequency(freq_kHz, checkLock);
            }
        }

        internal bool IsSynthHackRequired(double freq_kHz)
        {
            // Stepping applies only to TxLO1 and Tx2 when the configuration enables it, and only
            // for upward moves that end above SYNTH_HACK_START_kHz. Downward moves and targets at
            // or below the threshold are made in one step.
            if (m_iqa.Configuration.Synth.UseSynthHack && (ID == SynthID.Tx1 || ID == SynthID.Tx2))
                return !(freq_kHz <= SYNTH_HACK_START_kHz || freq_kHz <= Frequency_kHz);

            return false;
        }

        private void SetSingleFrequency(double freq_kHz, bool checkLock)
        {
            m_iqa.Client.SetFrequency(ID, freq_kHz);

            if (!checkLock)
                return;

            int start = Environment.TickCount;

            // The reset happens after the frequency command, so a SynthInfo that arrived before it
            // cannot be mistaken for the response.
            m_setFreqResetEvent.Reset();

            // Wait for a synth info receieved *after* SetFrequency.
            // SynthInfos may be waiting in the message queue as a result of changing frequency
            // when we enter this method.
            int count = 0;
            // Two signals are consumed before lock is judged, because one may come from a
            // SynthInfo already queued when this method was entered. A close or a firmware
            // exception sets m_exception and ends the wait early.
            do
            {
                if (!m_setFreqResetEvent.WaitOne(RemainingLockWait_ms(start)))
                    break;
            } while (++count < 2 && m_exception == null);

            // TickCount is subtracted as an int, so the elapsed time stays correct when the
            // counter wraps. Each wait is limited to the time left, so the check also runs when no
            // SynthInfo arrives.
            while ((!IsLocked) && m_exception == null &&
                   (Environment.TickCount - start) < m_iqa.Configuration.Synth.LockTimeout_ms)
            {
                m_setFreqResetEvent.WaitOne(RemainingLockWait_ms(start));
            }

            // A connection or firmware failure reported during the wait takes precedence over a
            // lock failure.
            if (m_exception != null)
                throw m_exception;

            if (!IsLocked)
                throw new SynthFirmwareException(string.Format("Synth {0} lock failed at {1} kHz ({2}mV).", m_id, freq_kHz, LockDetectVoltage), null, m_id);
        }

        private int RemainingLockWait_ms(int start)
        {
            return Math.Max(0, m_iqa.Configuration.Synth.LockTimeout_ms - (Environment.TickCount - start));
        }

        private void OnL0CoreMessage(IMessage o)
        {
            if (o is SynthInfo && ((SynthInfo)o).ID == ID)
            {
                SynthInfo oldInfo = m_info;
                m_info = ((SynthInfo)o);
                // A fresh SynthInfo clears any earlier firmware or connection exception.
                m_exception = null;
                // Locked is computed against the current configured lock-detect level, which needs
                // m_info already replaced.
                m_info.Locked = IsLocked;
                // Both events wake waiters whenever new info arrives, and they are also set on
                // failure so waiters can observe m_exception.
                m_setFreqResetEvent.Set();
                m_setFreqStepResetEvent.Set();

                // Alarms run last so that the new m_info and its Locked state are in place.
                ProcessAlarms(oldInfo);
            }
            else if (o is SweepInfo && m_info != null && ID != SynthID.RxLO2)
            {
                SweepInfo sweepInfo = (SweepInfo)o;
                // Sweep results update the cached frequency and cache number between SynthInfo
                // messages. RxLO2 is excluded.
                m_info.CacheNumber = sweepInfo.CacheNumber;
                m_info.Frequency_kHz = sweepInfo.Frequency_kHz[ID];
            }
            else if (o is SynthFirmwareException && ((SynthFirmwareException)o).ID == ID)
            {
                // Check to see if the exception is equal to the current exception,
                // and if so, just let it through as "handled".
                SynthFirmwareException fe = (SynthFirmwareException)o;
                // A repeat of the same firmware exception is marked handled instead of replacing
                // the current one. Waiters are woken either way.
                if (fe.Equals(m_exception))
                    fe.Handled = true;
                else
                    m_exception = fe;

                m_setFreqResetEvent.Set();
                m_setFreqStepResetEvent.Set();
            }
        }

        private void ProcessAlarms(SynthInfo oldInfo)
        {
            Configuration.SynthAlarmData alarms = m_iqa.Configuration.Synth.Alarms;

            // On the first SynthInfo, an empty info stands in as the previous state, so every
            // active flag counts as changed.
            if (oldInfo == null)
                oldInfo = new SynthInfo(ID, 0);

            // First, find out the alarm flags that apply to this sweep.
            SynthAlarmID alarms_flags = SynthAlarmID.None;

            // A disabled synth raises no alarms. Its flags still pass through the filter, so
            // existing alarms clear through filtering.
            if (Enabled)
            {
                if (!alarms.BiasVoltageRange_mV.Contains(m_info.BufferBiasVoltage_mV))
                    alarms_flags |= SynthAlarmID.BiasVoltage;

                if (!alarms.OutputVoltageRange_mV.Contains(m_info.OutputLevelVoltage_mV))
                    alarms_flags |= SynthAlarmID.OutputVoltage;

                if (m_info.LockDetectVoltage_mV < m_iqa.Configuration.Synth.LockDetectLevel_mV)
                    alarms_flags |= SynthAlarmID.LockVoltage;
            }
            m_alarmFilter.Filter((ulong)alarms_flags);
            // From here on, only the filtered flags are used, so a condition must persist through
            // the AlarmFilter(3) before it is raised or cleared.
            alarms_flags = (SynthAlarmID)m_alarmFilter.Flags;

            // If our flags haven't changed, just use the old alarm info.
            if (alarms_flags == oldInfo.AlarmFlags)
            {
                // With unchanged flags the previous Alarm objects are carried over, so the
                // recorded voltages stay those from when each alarm was raised.
                m_info.AlarmFlags = oldInfo.AlarmFlags;
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
                return;
            }

            // Second, find out what alarms have changed.
            ulong modified = (ulong)alarms_flags ^ (ulong)oldInfo.AlarmFlags;

            // Copy the existing alarms collection into a new dictionary.
            Dictionary<SynthAlarmID, Alarm> newAlarms = new Dictionary<SynthAlarmID, Alarm>(oldInfo.Alarms);

            bool alarmsChanged = false;

            // Third, re-evaluate everything that has changed, modifying the new dictionary.
            //BiasVoltage
            if ((modified & (ulong)SynthAlarmID.BiasVoltage) != 0)
            {
                alarmsChanged = true;
                if ((alarms_flags & SynthAlarmID.BiasVoltage) != 0)
                {
                    // Add cannot collide here, because a set bit in modified means the flag was
                    // clear before, so the key is absent.
                    newAlarms.Add(SynthAlarmID.BiasVoltage,
                        new Alarm(alarms.BiasVoltageRange_mV.Start,
                        alarms.BiasVoltageRange_mV.End, m_info.BufferBiasVoltage_mV));
                }
                else
                    newAlarms.Remove(SynthAlarmID.BiasVoltage);
            }

            //OutputVoltage
            if ((modified & (ulong)SynthAlarmID.OutputVoltage) != 0)
            {
                alarmsChanged = true;
                if ((alarms_flags & SynthAlarmID.OutputVoltage) != 0)
                {
                    newAlarms.Add(SynthAlarmID.OutputVoltage,
                        new Alarm(alarms.OutputVoltageRange_mV.Start,
                        alarms.OutputVoltageRange_mV.End, m_info.OutputLevelVoltage_mV));
                }
                else
                    newAlarms.Remove(SynthAlarmID.OutputVoltage);
            }

            //LockVoltage
            if ((modified & (ulong)SynthAlarmID.LockVoltage) != 0)
            {
                alarmsChanged = true;
                if ((alarms_flags & SynthAlarmID.LockVoltage) != 0)
                {
                    // The lock alarm has only a lower bound, so its upper limit is null.
                    newAlarms.Add(SynthAlarmID.LockVoltage,
                        new Alarm(m_iqa.Configuration.Synth.LockDetectLevel_mV,
                        null, m_info.LockDetectVoltage_mV));
                }
                else
                    newAlarms.Remove(SynthAlarmID.LockVoltage);
            }

            // Fourth, return the values as our synth info.
            m_info.AlarmFlags = alarms_flags;
            m_info.Alarms = new ReadOnlyDictionary<SynthAlarmID,Alarm>(newAlarms);
            m_info.AlarmsChanged = alarmsChanged;
        }

        private void OnApplicationMessage(IMessage o)
        {
            if (o is SynthInfo && ((SynthInfo)o).ID == ID)
            {
                if (Info != null)
                    Info(this, (SynthInfo)o);
            }
        }

        private void OnOpened(IQA iqa)
        {
            try
            {
                // Enabling retunes to the last known frequency. Failures at open are swallowed so
                // one synth cannot break opening.
                Enabled = true;
            }
            catch { }
        }

        private void OnClosed(IQA iqa, ClosedInfo info)
        {
            // Setting both events releases any thread blocked in SetSingleFrequency, which then
            // throws this exception.
            m_exception = new Platform.ConnectionException(info.Message);
            m_setFreqResetEvent.Set();
            m_setFreqStepResetEvent.Set();
        }
    }
}
