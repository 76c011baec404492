/*
 * Drives an Iqa unit's receiver and turns its status messages into calibrated power readings.
 * Tuning puts the first local oscillator one signed intermediate frequency away from the requested
 * RF, and sets the band switch. The attenuator and band switch are commanded through the Iqa
 * client. Incoming ReceiverInfo and SweepInfo messages arrive through the Iqa message queue, where
 * OnL0CoreMessage computes calibrated power, runs automatic attenuator control and filters bias
 * alarms. Getters for power, alarms and attenuator rethrow a stored exception from construction
 * until the first ReceiverInfo, and again after a firmware error or a close. OnOpened resets
 * attenuator and band and re-enables LO1.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.IqaCore.Sweeping;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// Control and read the L0 receiver
    /// </summary>
    public class Receiver
    {
        /// <summary>
        /// Default intermediate frequency. With a Plus sign, an RF of 1,000,000 kHz puts LO1 at
        /// 910,000 kHz.
        /// </summary>
        public const uint INTERMEDIATE_FREQUENCY_kHz = 90000;

        /// <summary>
        /// Per band, configuration picks whether the intermediate frequency is added to the LO1
        /// frequency (Plus) or subtracted from it (Minus) to give the RF frequency.
        /// </summary>
        public enum Sign
        {
            Plus,
            Minus
        }

        /// <summary>
        /// GetIntermediateFrequency_kHz applies the band's sign to this value and truncates the
        /// result to int.
        /// </summary>
        public double IntermediateFrequency_kHz { get; set; } = INTERMEDIATE_FREQUENCY_kHz;

        /// <summary>
        /// Reads and writes of RawPower and Power_dBm on the current info are done under this lock.
        /// </summary>
        readonly object m_lock = new object();
        readonly Iqa m_iqa;
        /// <summary>
        /// Latest ReceiverInfo from L0, null until the first one arrives. A new ReceiverInfo
        /// replaces it; SweepInfo messages update it in place.
        /// </summary>
        ReceiverInfo m_info;
        /// <summary>
        /// While non-null, the status getters throw this instead of reading m_info. Each
        /// ReceiverInfo clears it.
        /// </summary>
        Exception m_exception;
        readonly Synth m_lo1;
        readonly Synth m_lo2;

        bool m_enabled;
        /// <summary>
        /// LO1 frequency saved when the receiver is disabled, restored when it is enabled again.
        /// </summary>
        double m_oldFreq;
        bool m_is10MHzOutEnabled;
        bool m_attControl = true;
        double m_testPortCableLoss_dB;
        /// <summary>
        /// Attenuation last commanded. It is copied into each info's AttenuatorOutValue, unlike the
        /// reported value that the Attenuator_dB getter returns.
        /// </summary>
        byte m_attenuator_dB;
        bool m_highBand;
        /// <summary>
        /// Power reading taken when automatic control switched the attenuator, reported in place of
        /// live readings while the attenuator settles.
        /// </summary>
        double? m_powerCache;
        readonly Stopwatch m_attTimer = new();  // settling time used for sweeping
        /// <summary>
        /// Bias alarm flags pass through this filter before ProcessAlarms compares them with the
        /// previous reading.
        /// </summary>
        readonly AlarmFilter m_alarmFilter = new(3);

        /// <summary>
        /// Starts in the closed state, so status reads throw until L0 delivers a ReceiverInfo.
        /// </summary>
        internal Receiver(Iqa iqa)
        {
            m_iqa = iqa;
            m_lo1 = new Synth(iqa, SynthId.RxLo1);
            m_lo2 = new Synth(iqa, SynthId.RxLo2);
            m_info = null;
            m_exception = new ConnectionException("Connection closed");

            iqa.MessageQueue.L0CoreMessage += OnL0CoreMessage;
            iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;
            iqa.Opened += OnOpened;
            iqa.Closed += OnClosed;
        }

        public delegate void InfoEventHandler(Receiver receiver, ReceiverInfo info);
        public event InfoEventHandler? Info;

        public Iqa Iqa { get { return m_iqa; } }
        public Synth LO1 { get { return m_lo1; } }
        public Synth LO2 { get { return m_lo2; } }

        /// <summary>
        /// Enabled LO1
        /// </summary>
        public bool Enabled
        {
            // Enabling turns LO1 on and then restores the saved frequency, truncated to uint.
            // Disabling saves the current frequency, parks LO1 at the configured park frequency (a
            // failure there is ignored), and only then turns LO1 off.
            set
            {
                m_enabled = value;
                if (value)
                {
                    LO1.SetEnabled(true, false);
                    LO1.Frequency_kHz = (uint)m_oldFreq;
                }
                else
                {
                    m_oldFreq = LO1.Frequency_kHz;
                    try
                    {
                        LO1.Frequency_kHz = (uint)m_iqa.Configuration.Rx.ParkFrequency_kHz;
                    }
                    catch { }
                    LO1.SetEnabled(false, false);
                }
            }
            get { return m_enabled; }
        }

        public bool Is10MHzOutEnabled
        {
            set
            {
                // If the configuration says the 10 MHz output is not switchable, nothing is sent
                // and the stored value stays as it was.
                if (!m_iqa.IsOpen)
                    throw new Exception("Could not set 10MHz Out Enabled, iQA Client is not open");

                if (m_iqa.Configuration.Rx.Switchable10MHz)
                {
                    m_iqa.Client.Switch10MHz(value);
                    m_is10MHzOutEnabled = value;
                }
            }
            get { return m_is10MHzOutEnabled; }
        }

        public double RawPower
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                lock (m_lock)
                {
                    return m_info!.RawPower;
                }
            }
        }

        public DateTime TimeStamp
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                // Unlike the power getters, this read is not taken under m_lock.
                return m_info!.TimeStamp;
            }
        }

        public double? Power_dBm
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                lock (m_lock)
                {
                    return m_info!.Power_dBm;
                }
            }
        }
        public double TestPortCableLoss_dB
        {
            set
            {
                // Only a changed value is logged.
                if (m_testPortCableLoss_dB != value)
                {
                    m_testPortCableLoss_dB = value;
                    m_iqa.Logger.LogDebug($"Setting Rx TestPortCableLoss to {value}dB.");
                }
            }
            get { return m_testPortCableLoss_dB; }
        }

        /// <summary>
        /// Pim power at the test port
        /// </summary>
        public double? DutPower_dBm
        {
            get
            {
                // Adds the cable loss to the measured power. For example, -110 dBm measured with
                // 0.5 dB loss gives -109.5 dBm. An uncalibrated (null) power stays null.
                var measuredPower = Power_dBm;
                if (measuredPower == null)
                    return null;

                return measuredPower + TestPortCableLoss_dB;
            }
        }

        /// <summary>
        /// The raw alarms collected in L0
        /// </summary>
        internal ReceiverAlarmId AlarmFlags
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info!.AlarmFlags;
            }
        }

        public ReadOnlyDictionary<ReceiverAlarmId, Alarm> Alarms
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info!.Alarms;
            }
        }

        /// <summary>
        /// True if Alarms changed since last update
        /// </summary>
        internal bool AlarmsChanged
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info!.AlarmsChanged;
            }
        }

        public bool AttenuatorControlEnabled
        {
            set { m_attControl = value; }
            get { return m_attControl; }
        }

        public byte Attenuator_dB
        {
            set
            {
                if (!m_iqa.IsOpen)
                    throw new Exception("Could not set Attenuator_dB, iQA Client is not open");

                // Clamps to the configured maximum. For example, if the maximum is 20, a request
                // for 30 sends 20.
                value = value > m_iqa.Configuration.Rx.MaxAttenuatorLevel_dB ? m_iqa.Configuration.Rx.MaxAttenuatorLevel_dB : value;
                m_attenuator_dB = value;
                // Updates the current info at once, so AttenuatorOutValue shows the command before
                // the next message arrives.
                if (m_info != null)
                    m_info.AttenuatorOutValue = value;
                m_iqa.Client.SetReceiverAttenuation(value);
            }
            get
            {
                if (m_exception != null)
                    throw m_exception;

                // Returns the attenuator value reported by L0, cast to byte, not the value
                // commanded last. AttenuatorControl bases its decisions on this reported value.
                return (byte)m_info!.AttenuatorValue;
            }
        }

        /// <summary>
        /// True is switch is in high band (default value is low band).
        /// </summary>
        public bool HighBand
        {
            set
            {
                if (!m_iqa.IsOpen)
                    throw new Exception("Could not set receiver band switch, iQA Client is not open");

                // The switch command is always sent. HighBandChanged is raised only when the
                // stored state actually changes.
                m_iqa.Client.SetReceiverBand(value);
                if (m_highBand != value)
                {
                    m_highBand = value;
                    HighBandChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            get { return m_highBand; }
        }
        public event EventHandler? HighBandChanged;

        public double Frequency_kHz
        {
            set
            {
                // Tunes immediately, with checkLock true.
                SetFrequency(value, true);
            }
            // RF = LO1 + signed IF. For example, LO1 at 910,000 kHz in a band with a Plus sign
            // reads as 1,000,000 kHz.
            get { return LO1.Frequency_kHz + GetIntermediateFrequency_kHz(); }
        }

        public double FrequencySetPoint_kHz { get; private set; }

        /// <summary>
        /// Asks the product for the receive frequency of the two transmitter tones and tunes to it.
        /// The returned value is the one requested, not one read back from LO1.
        /// </summary>
        public double SetFrequency_kHz(Product product)
        {
            return Frequency_kHz = product.GetRxFrequency_kHz(
                m_iqa.Transmitter[TransmitterID.Tx1].Frequency_kHz,
                m_iqa.Transmitter[TransmitterID.Tx2].Frequency_kHz);
        }

        public bool IsSpurGenerated (double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
        {
            // The comparison is exact on doubles. For example, tones at 1,000,000 and 820,000 kHz
            // differ by 180,000 kHz and give true.
            bool check = (Math.Abs(tone1Freq_kHz - tone2Freq_kHz) == 180000) ||
                (Math.Abs(rxFreq_kHz - tone1Freq_kHz) == 180000) ||
                (Math.Abs(rxFreq_kHz - tone2Freq_kHz) == 180000);
            return check;
        }

        public override string ToString()
        {
            return $"{Power_dBm:0.00} dBm, {Frequency_kHz} kHz ({(HighBand ? "H" : "L")}), {LO1}, {LO2}";
        }

        int GetIntermediateFrequency_kHz()
        {
            // The sign comes from the current band switch state. For example, low band with Minus
            // gives -90000.
            if (HighBand)
                return (int)((m_iqa.Configuration.Rx.HighBandIFSign == Sign.Plus ? +1 : -1) * IntermediateFrequency_kHz);
            else
                return (int)((m_iqa.Configuration.Rx.LowBandIFSign == Sign.Plus ? +1 : -1) * IntermediateFrequency_kHz);
        }

        /// <summary>
        /// Sets the receiver band switch automatically.
        /// The frequency is RF frequency of the unit measured.
        /// </summary>
        internal void SetFrequency(double freq_kHz, SweepPoint? point = null)
        {
            // checkLock is false here. When a sweep point is given, the LO1 frequency is stored on
            // the point instead of being tuned.
            SetFrequency(freq_kHz, point, false);
        }

        internal void SetFrequency(double freq_kHz, bool checkLock)
        {
            SetFrequency(freq_kHz, null, checkLock);
        }

        void SetFrequency(double freq_kHz, SweepPoint? point, bool checkLock)
        {
            // The set point is recorded first, so it holds the requested value even if the range
            // check below throws.
            FrequencySetPoint_kHz = freq_kHz;

            // On interface board version 1 the band switch follows the frequency. High band is
            // checked first, so a frequency inside both ranges selects high band. The IF is
            // subtracted after switching, so its sign matches the new band.
            if (m_iqa.Configuration.IbaInterfaceboardVersion == 1)
            {
                if (m_iqa.Configuration.Rx.HighBand_kHz.Contains(freq_kHz))
                {
                    if (!HighBand)
                        HighBand = true;
                    freq_kHz -= GetIntermediateFrequency_kHz();
                }
                else if (m_iqa.Configuration.Rx.LowBand_kHz.Contains(freq_kHz))
                {
                    if (HighBand)
                        HighBand = false;
                    freq_kHz -= GetIntermediateFrequency_kHz();
                }
                else
                    throw new OutOfRangeException("Frequency out of range: " + freq_kHz.ToString() + " kHz.", freq_kHz);
            }
            else if (m_iqa.Configuration.Rx.HighBand_kHz.Contains(freq_kHz))
            {
                freq_kHz -= GetIntermediateFrequency_kHz();
            }
            else if (m_iqa.Configuration.Rx.LowBand_kHz.Contains(freq_kHz))
            {
                freq_kHz -= GetIntermediateFrequency_kHz();
            }
            else
                throw new OutOfRangeException("Frequency out of range: " + freq_kHz.ToString() + " kHz.", freq_kHz);

            // The LO1 frequency is stored on the sweep point keyed by LO1's ID; OnL0CoreMessage
            // adds the IF back when the sweep result returns.
            if (point != null)
                point.Frequency_kHz[LO1.ID] = freq_kHz;
            else
                LO1.SetFrequency(freq_kHz, checkLock);
        }

        /// <summary>
        /// Automatic Attenuator control is set based on input power level.
        /// </summary>
        bool AttenuatorControl(double? power_dBm)
        {
            // Hysteresis around the switch power. With a switch power of -40 dBm and 2 dB
            // hysteresis, an engaged attenuator drops to 0 below -42 dBm, and a clear one goes to
            // maximum above -38 dBm. Returns true only when it changed the attenuator. Exceptions,
            // such as a closed client in the setter, are queued as a CoreException and give false.
            bool attSet;
            try
            {
                if (!AttenuatorControlEnabled || power_dBm == null || !m_iqa.Configuration.Rx.AttenatorFitted)
                {
                    return false;
                }

                attSet = false;
                if (Attenuator_dB > 0)
                {
                    if (power_dBm < m_iqa.Configuration.Rx.AttSwitchPower_dBm - m_iqa.Configuration.Rx.AttSwitchHyst_dBm)
                    {
                        m_iqa.Logger.LogDebug($"Rx Attenuator: 23 -> 0 @ {power_dBm:0.00}");
                        Attenuator_dB = 0;
                        attSet = true;
                    }
                }
                else if (power_dBm > m_iqa.Configuration.Rx.AttSwitchPower_dBm + m_iqa.Configuration.Rx.AttSwitchHyst_dBm)
                {
                    m_iqa.Logger.LogDebug($"Rx Attenuator: 0 -> 23 @ {power_dBm:0.00}");
                    Attenuator_dB = m_iqa.Configuration.Rx.MaxAttenuatorLevel_dB;
                    attSet = true;
                }
            }
            catch (Exception e)
            {
                m_iqa.MessageQueue.QueueApplicationMessage(new CoreException("Receiver control failed.", e));
                return false;
            }
            return attSet;
        }

        /// <summary>
        /// Handle enqueued messages and update Rx.Info after processing them
        /// </summary>
        void OnL0CoreMessage(IMessage o)
        {
            // Handles three message kinds in turn: a full ReceiverInfo, a SweepInfo result and an
            // RxFirmwareException. Any other message is ignored.
            ReceiverInfo? info = o as ReceiverInfo;
            if (info != null)
            {
                // The previous info is kept for alarm comparison. It is null on the first message,
                // which ProcessAlarms handles.
                ReceiverInfo oldInfo = m_info!;
                m_info = info;
                // Cleared before the getters below (Frequency_kHz, Attenuator_dB, RawPower) are
                // used, since they throw while an exception is stored.
                m_exception = null;

                // fill in attenuator out value
                m_info.AttenuatorOutValue = m_attenuator_dB;

                try
                {
                    // Frequency is read back from LO1. If the synth fails, the new info stays
                    // current but gets no calibrated power and no alarm processing.
                    m_info.Frequency_kHz = Frequency_kHz;
                }
                catch (SynthFirmwareException e)
                {
                    m_iqa.Logger.LogError($"Receiver.OnL0CoreMessage(ReceiverInfo): caught synth exception:", e);
                    return;
                }
                lock (m_lock)
                {
                    // Calibrated power uses the frequency, the attenuator value reported in this
                    // info and the raw power.
                    m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetPower_dBm(m_info.Frequency_kHz, Attenuator_dB, RawPower);
                }

                // The attenuator decision uses the internal power level from calibration, not the
                // test-port power.
                double? internalPower = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetInternalPower_dBm(m_info.Frequency_kHz, m_info.Power_dBm);

                // On a switch, the current reading is held and the settling timer restarts.
                if (AttenuatorControl(internalPower))
                {
                    m_powerCache = m_info.Power_dBm;
                    m_attTimer.Restart();
                }

                // While settling, the held power is reported with the AttenuatorChanging flag;
                // after that the timer stops and live power flows again. With a 200 ms settling
                // time, a message 150 ms after a switch still reports the held power.
                if (m_attTimer.IsRunning)
                {
                    if (m_attTimer.ElapsedMilliseconds < m_iqa.Configuration.Rx.AttSettlingTime_ms)
                    {
                        lock (m_lock)
                        {
                            m_info.Power_dBm = m_powerCache;
                        }
                        m_info.AlarmFlags |= ReceiverAlarmId.AttenuatorChanging;
                    }
                    else
                    {
                        m_attTimer.Stop();
                    }
                }

                // AttenuatorChanging is not one of the bias flags, so ProcessAlarms keeps it.
                ProcessAlarms(oldInfo);
                return;
            }

            SweepInfo? sweepInfo = o as SweepInfo;
            // Sweep results are dropped until a ReceiverInfo has arrived. Otherwise they update
            // the current info in place.
            if (sweepInfo != null && m_info != null)
            {
                m_info.CacheNumber = sweepInfo.CacheNumber;
                lock (m_lock)
                {
                    m_info.RawPower = sweepInfo.RxRawPower;
                }
                // Reverses the IF subtraction done in SetFrequency, using the LO1 frequency stored
                // on the sweep point.
                sweepInfo.RxFrequency_kHz = sweepInfo.Frequency_kHz[LO1.ID] + GetIntermediateFrequency_kHz();
                m_info.Frequency_kHz = sweepInfo.RxFrequency_kHz;

                // The previous power is captured before it is recomputed, for the damping check
                // below.
                double? lastPower = m_info.Power_dBm;

                m_info.AttenuatorOutValue = m_attenuator_dB;
                m_info.AttenuatorValue = sweepInfo.RxAttenuator_dB;

                lock (m_lock)
                {
                    // Attenuator_dB now returns the sweep's attenuator value, which was set just
                    // above.
                    m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetPower_dBm(m_info.Frequency_kHz, Attenuator_dB, RawPower);
                }

                if (m_info.Power_dBm != null)
                {
                    sweepInfo.RxPower_dBm = DutPower_dBm!.Value;
                }
                else
                {
                    // Without calibration no power is reported, and attenuator control is skipped
                    // for this point.
                    sweepInfo.AlarmFlags |= SweepAlarmId.RxPowerNotCalibrated;
                    return;
                }

                double? internalPower = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetInternalPower_dBm(m_info.Frequency_kHz, m_info.Power_dBm);

                // Unlike the ReceiverInfo path, no power is held here; the sweep point is flagged
                // instead.
                if (AttenuatorControl(internalPower))
                {
                    m_attTimer.Restart();
                }

                if (m_attTimer.IsRunning)
                {
                    if (m_attTimer.ElapsedMilliseconds < m_iqa.Configuration.Rx.AttSettlingTime_ms)
                    {
                        sweepInfo.AlarmFlags |= SweepAlarmId.RxAttenuatorChanging;
                        return;
                    }
                    m_attTimer.Stop();
                }

                // Damping check. With SweepDamping_dB at 0.5, a move from -100 to -100.8 dBm flags
                // the point for resampling.
                if (lastPower != null)
                {
                    if (Math.Abs(m_info.Power_dBm.Value - lastPower.Value) > m_iqa.Configuration.Rx.SweepDamping_dB)
                    {
                        sweepInfo.AlarmFlags |= SweepAlarmId.RxPowerResampling;
                        return;
                    }
                }
                return;
            }

            RxFirmwareException? firmwareException = o as RxFirmwareException;
            if (firmwareException != null)
            {
                // A repeat of the exception already stored is marked handled. A new one is stored,
                // so status reads throw until the next ReceiverInfo.
                if (firmwareException.Equals(m_exception))
                {
                    firmwareException.Handled = true;
                    return;
                }

                m_exception = firmwareException;
            }
        }

        /// <summary>
        /// Recomputes only the four bias alarms; all other flags are kept as L0 reported them. A
        /// null old info is replaced by an empty one, with no flags and no alarms. When the
        /// filtered bias flags match the old ones, the old Alarms dictionary is reused. Otherwise
        /// XOR finds the bits that toggled. For example, old Amp1ABias and new Amp2ABias toggle
        /// both bits: Amp1A is removed, Amp2A is added with its range and reading, and
        /// AlarmsChanged becomes true.
        /// </summary>
        void ProcessAlarms(ReceiverInfo? oldInfo)
        {
            Configuration.RxAlarmData limits = m_iqa.Configuration.Rx.Alarms;

            if (oldInfo == null)
                oldInfo = new ReceiverInfo(0);

            // Select alarm id's only. Flags other than the bias alarms are kept as reported.
            const ReceiverAlarmId biasIds = ReceiverAlarmId.Amp1ABias | ReceiverAlarmId.Amp1BBias | ReceiverAlarmId.Amp2ABias | ReceiverAlarmId.Amp2BBias;
            ReceiverAlarmId otherFlags = m_info!.AlarmFlags & ~biasIds;
            ReceiverAlarmId flags = ReceiverAlarmId.None;

            // Add auxiliary alarms
            if (!limits.BiasVoltageRange_mV.Contains(m_info!.Amp1ABias_mV))
                flags |= ReceiverAlarmId.Amp1ABias;

            if (!limits.BiasVoltageRange_mV.Contains(m_info!.Amp1BBias_mV))
                flags |= ReceiverAlarmId.Amp1BBias;

            if (!limits.BiasVoltageRange_mV.Contains(m_info!.Amp2ABias_mV))
                flags |= ReceiverAlarmId.Amp2ABias;

            if (!limits.BiasVoltageRange_mV.Contains(m_info!.Amp2BBias_mV))
                flags |= ReceiverAlarmId.Amp2BBias;

            // Filter alarms.
            m_alarmFilter.Filter((ulong)flags);
            flags = (ReceiverAlarmId)m_alarmFilter.Flags;
            if (flags == (oldInfo.AlarmFlags & biasIds))
            {
                m_info.AlarmFlags = flags | otherFlags;
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
                return;
            }
            ulong flagsChanged = (ulong)flags ^ (ulong)(oldInfo.AlarmFlags & biasIds);
            // Works on a copy, so the previous info's read-only dictionary is not altered.
            Dictionary<ReceiverAlarmId, Alarm> alarms = new Dictionary<ReceiverAlarmId, Alarm>(oldInfo.Alarms);
            bool alarmsChanged = false;

            if ((flagsChanged & (ulong)ReceiverAlarmId.Amp1ABias) != 0)
            {
                alarmsChanged = true;
                if ((flags & ReceiverAlarmId.Amp1ABias) != 0)
                    alarms.Add(ReceiverAlarmId.Amp1ABias, new Alarm(limits.BiasVoltageRange_mV.Start, limits.BiasVoltageRange_mV.End, m_info.Amp1ABias_mV));
                else
                    alarms.Remove(ReceiverAlarmId.Amp1ABias);
            }
            if ((flagsChanged & (ulong)ReceiverAlarmId.Amp1BBias) != 0)
            {
                alarmsChanged = true;
                if ((flags & ReceiverAlarmId.Amp1BBias) != 0)
                    alarms.Add(ReceiverAlarmId.Amp1BBias, new Alarm(limits.BiasVoltageRange_mV.Start, limits.BiasVoltageRange_mV.End, m_info.Amp1BBias_mV));
                else
                    alarms.Remove(ReceiverAlarmId.Amp1BBias);
            }
            if ((flagsChanged & (ulong)ReceiverAlarmId.Amp2ABias) != 0)
            {
                alarmsChanged = true;
                if ((flags & ReceiverAlarmId.Amp2ABias) != 0)
                    alarms.Add(ReceiverAlarmId.Amp2ABias, new Alarm(limits.BiasVoltageRange_mV.Start, limits.BiasVoltageRange_mV.End, m_info.Amp2ABias_mV));
                else
                    alarms.Remove(ReceiverAlarmId.Amp2ABias);
            }
            if ((flagsChanged & (ulong)ReceiverAlarmId.Amp2BBias) != 0)
            {
                alarmsChanged = true;
                if ((flags & ReceiverAlarmId.Amp2BBias) != 0)
                    alarms.Add(ReceiverAlarmId.Amp2BBias, new Alarm(limits.BiasVoltageRange_mV.Start, limits.BiasVoltageRange_mV.End, m_info.Amp2BBias_mV));
                else
                    alarms.Remove(ReceiverAlarmId.Amp2BBias);
            }

            m_info.AlarmFlags = flags | otherFlags;
            m_info.Alarms = new ReadOnlyDictionary<ReceiverAlarmId, Alarm>(alarms);
            m_info.AlarmsChanged = alarmsChanged;
        }

        // Handle enqueued messages.
        void OnApplicationMessage(IMessage o)
        {
            // Raises Info for ReceiverInfo messages; other messages are ignored.
            ReceiverInfo? info = o as ReceiverInfo;
            if (info != null)
            {
                Info?.Invoke(this, info);
            }
        }

        /// <summary>
        /// Each step has its own try, so one failure does not skip the rest. The band is chosen
        /// from the frequency computed from LO1 and the current band sign. Saving LO1's frequency
        /// before enabling makes Enabled restore it.
        /// </summary>
        void OnOpened(Iqa iqa)
        {
            try { Attenuator_dB = 0; }
            catch { }
            try { HighBand = m_iqa.Configuration.Rx.HighBand_kHz.Contains(Frequency_kHz); }
            catch { }
            try
            {
                m_oldFreq = LO1.Frequency_kHz;
                Enabled = true;
            }
            catch { }
        }

        void OnClosed(Iqa iqa, ClosedInfo info)
        {
            // Stores the close message so status reads throw until data arrives again.
            m_exception = new ConnectionException(info.Message);
        }
    }
}
