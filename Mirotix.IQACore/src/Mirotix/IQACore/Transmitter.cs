/*
 * Manages one transmitter of an IQA instrument. It mirrors the latest status message, turns
 * requests for RF tone, bias mode and attenuator into client calls, and runs closed-loop power
 * control and alarm evaluation on each status update. Status arrives through OnL0CoreMessage,
 * which replaces or patches m_info and then calls PowerControl and ProcessAlarms in that order.
 * Status getters read m_info but first rethrow m_exception, which holds a connection or firmware
 * error until the next status message clears it. Target power, bias mode and cable loss settings
 * reach PowerControl through shared fields such as m_updateControl, m_setCache and m_powerTimer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mirotix.Platform;
using Gardezo.Platform.Collections;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
    /// <summary>
    /// Built by code in this assembly through the internal constructor, for Tx1 or Tx2 only.
    /// </summary>
    public class Transmitter
    {
        public delegate void InfoEventHandler(Transmitter transmitter, TransmitterInfo info);
        /// <summary>
        /// Raised from OnApplicationMessage with each TransmitterInfo addressed to this
        /// transmitter's ID.
        /// </summary>
        public event InfoEventHandler Info;
        public delegate void DebugInfoEventHandler(Transmitter transmitter, TransmitterDebugInfo info);
        public event DebugInfoEventHandler DebugInfo;

        IQA m_iqa;
        TransmitterID m_id;
        ReadOnlyDictionary<FETID, FET> m_fets;
        Synth m_synth;
        /// <summary>
        /// Latest status snapshot, null until the first TransmitterInfo for this ID arrives. Sweep
        /// messages patch its fields in place, and ProcessAlarms overwrites its AlarmFlags and
        /// Alarms with the filtered result.
        /// </summary>
        TransmitterInfo m_info;
        /// <summary>
        /// Error rethrown by the status getters. It starts as a ConnectionException, is replaced on
        /// close or by a firmware exception for this ID, and is cleared when a TransmitterInfo
        /// arrives.
        /// </summary>
        Exception m_exception;
        /// <summary>
        /// Alarm thresholds copied from configuration. ProcessAlarms rebuilds them on first use and
        /// on each Biasing to Biased transition, so bias-factor scaling starts from the configured
        /// ranges each time rather than compounding.
        /// </summary>
        Configuration.TxAlarmData m_alarmData;
        /// <summary>
        /// When true, the next PowerControl pass steps at once instead of waiting for the delay and
        /// a new cache. The target power and frequency setters set it; ToneOn's setter and each
        /// step clear it.
        /// </summary>
        bool m_updateControl;
        /// <summary>
        /// Guards m_targetPower_dBm and the power fields of m_info, which the message handler
        /// writes while callers read them. Monitor locks are re-entrant, so nested property reads
        /// under this lock do not deadlock.
        /// </summary>
        object m_lock = new object();
        double m_targetPower_dBm;
        bool m_enabled;
        /// <summary>
        /// Synth frequency saved when the transmitter is disabled and restored when it is enabled
        /// again.
        /// </summary>
        double m_oldFreq;
        /// <summary>
        /// Cached per-FET bias factors. Null means the next read fetches them from the client.
        /// </summary>
        XmlSerializableDictionary<FETID, float> m_biasFactors;
        /// <summary>
        /// Bias mode currently applied. m_targetBiasMode is the mode chosen from the requested
        /// power, and PowerControl switches bias only when the two differ.
        /// </summary>
        int m_biasMode;
        int m_targetBiasMode;
        double m_testPortCableLoss_dB;
        bool m_powerControlEnabled = true;
        /// <summary>
        /// Time since the last attenuator step or tone-on, compared against PowerDelay_ms before
        /// the next step.
        /// </summary>
        Stopwatch m_powerTimer = new Stopwatch();
        /// <summary>
        /// Cache number of the status seen at the last step or tone-on. IQA.CacheUpdated compares
        /// it with the current cache number to decide whether fresh readings have arrived.
        /// </summary>
        byte m_setCache;
        /// <summary>
        /// Each alarm pass feeds its raw flag word through this filter and uses the filter's Flags
        /// as the result.
        /// </summary>
        AlarmFilter m_alarmFilter = new AlarmFilter(5);

        /// <summary>
        /// Builds one FET object per FETID value and the matching synth, and starts out
        /// disconnected so status getters throw until the first TransmitterInfo arrives. A
        /// transmitter ID other than Tx1 or Tx2 throws before any event is subscribed.
        /// </summary>
        internal Transmitter(IQA iqa, TransmitterID id)
        {
            m_iqa = iqa;
            m_id = id;

            Dictionary<FETID, FET> fets = new Dictionary<FETID, FET>();
            foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                fets.Add(fet, new FET(fet, id));

            m_fets = new ReadOnlyDictionary<FETID, FET>(fets);

            SynthID synthID = SynthID.Tx1;
            switch (id)
            {
                case TransmitterID.Tx1:
                    synthID = SynthID.Tx1;
                    break;
                case TransmitterID.Tx2:
                    synthID = SynthID.Tx2;
                    break;
                default:
                    throw new ArgumentException("No synth found for transmitter '" + id + "'");
            }

            m_synth = new Synth(iqa, synthID);

            m_info = null;
            // With m_info still null, this stored exception keeps the getters from dereferencing
            // it.
            m_exception = new ConnectionException("Connection closed");

            // L0 core messages drive status, power control and alarms. Application messages only
            // forward status to Info subscribers.
            iqa.MessageQueue.L0CoreMessage += OnL0CoreMessage;
            iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;
            iqa.Opened += OnOpened;
            iqa.Closed += OnClosed;
        }

        public IQA IQA { get { return m_iqa; } }
        public TransmitterID ID { get { return m_id; } }
        /// <summary>
        /// Status getters like this one rethrow the stored exception, so callers see a closed
        /// connection or a firmware fault instead of stale data.
        /// </summary>
        internal TransmitterAlarmID AlarmFlags { get { if (m_exception != null) throw m_exception; return m_info.AlarmFlags; } }
        public ReadOnlyDictionary<TransmitterAlarmID, Alarm> Alarms { get { if (m_exception != null) throw m_exception; return m_info.Alarms; } }
        internal bool AlarmsChanged { get { if (m_exception != null) throw m_exception; return m_info.AlarmsChanged; } }
        public ReadOnlyDictionary<FETID, FET> FET { get { return m_fets; } }
        public Synth Synth { get { return m_synth; } }

        /// <summary>
        /// Enabling turns the synth on and restores the frequency saved at the last disable.
        /// Disabling saves the current frequency, switches the tone off, moves the synth to the
        /// configured park frequency and then turns the synth off.
        /// </summary>
        public bool Enabled
        {
            get { return m_enabled; }
            set
            {
                m_enabled = value;
                if (value)
                {
                    Synth.SetEnabled(true, false);
                    // The uint cast drops fractional kHz, so 1500.7 kHz is restored as 1500.
                    Synth.Frequency_kHz = (uint)m_oldFreq;
                }
                else
                {
                    m_oldFreq = Synth.Frequency_kHz;
                    // ToneOn's setter throws when the client is closed. By that point m_enabled
                    // and m_oldFreq have already been updated and the synth is left untouched.
                    ToneOn = false;
                    try
                    {
                        // A failure to park is ignored so that the synth is still switched off.
                        Synth.Frequency_kHz = (uint)m_iqa.Configuration.Tx.ParkFrequency_kHz;
                    }
                    catch { }
                    Synth.SetEnabled(false, false);
                }
            }
        }

        /// <summary>
        /// Read lazily from the client the first time the client is open, and cached afterwards.
        /// While closed with no cache, the getter returns null.
        /// </summary>
        public XmlSerializableDictionary<FETID, float> BiasFactors
        {
            get
            {
                if (m_biasFactors == null && m_iqa.IsOpen)
                {
                    // The client returns one float per FET, indexed by the integer value of each
                    // FETID.
                    float[] biasFactors = m_iqa.Client.GetFETBiasFactors(ID);

                    XmlSerializableDictionary<FETID, float> dict = new XmlSerializableDictionary<FETID, float>();
                    foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                        dict[fet] = biasFactors[(int)fet];

                    m_biasFactors = dict;
                }

                return m_biasFactors;
            }
            // Rejected while the tone is on or the client is closed. The dictionary must hold
            // every FETID key or its indexer throws. The given instance itself becomes the cache,
            // so later edits to it are not sent.
            set
            {
                if (ToneOn)
                    throw new Exception("Could not set bias factors, tone is on");
                if (!m_iqa.IsOpen)
                    throw new ConnectionException("Could not set bias factors, iQA Client is not open");

                float[] biasFactors = new float[5];
                foreach (FETID fet in Enum.GetValues(typeof(FETID)))
                    biasFactors[(int)fet] = value[fet];
                    
                m_iqa.Client.SetFETBiasFactors(ID, biasFactors);
                m_biasFactors = value;
            }
        }

        /// <summary>
        /// The getter is true in any state but Muted. The setter sends the enable request and then
        /// blocks the calling thread for 100 ms. The getter reflects the change only once a later
        /// status message arrives.
        /// </summary>
        public bool HPAOn
        {
            get { if (m_exception != null) throw m_exception; return m_info.State != TxState.Muted; }
            set
            {
                if (!m_iqa.IsOpen)
                    throw new ConnectionException("Could not turn HPA on, iQA Client is not open");

                m_iqa.Client.HPAEnable(ID, value);
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The getter reflects the last reported state, not the last request. Setting clears
        /// m_updateControl so no immediate step runs. Turning on also records the current cache
        /// number and restarts the timer, so PowerControl waits for the delay and fresh readings
        /// before its first attenuator step.
        /// </summary>
        public bool ToneOn
        {
            get { if (m_exception != null) throw m_exception; return m_info.State == TxState.RFOn; }
            set
            {
                if (!m_iqa.IsOpen)
                    throw new ConnectionException("Could not set Tone on, iQA Client is not open");

                m_updateControl = false;
                m_iqa.Client.SetToneSwitchState(ID, value);

                if (value)
                {
                    m_setCache = m_info.CacheNumber;
                    m_powerTimer.Restart();
                }
            }
        }

        /// <summary>
        /// The setter clamps to the configured attenuator range and sends the value as ushort,
        /// which drops any fraction: with a range of 0 to 3000, 3200.7 becomes 3000 and 1234.9
        /// becomes 1234. The getter keeps returning the last reported value until a new status
        /// arrives.
        /// </summary>
        public double AttenuatorValue_mV
        {
            get { if (m_exception != null) throw m_exception; return m_info.AttenuatorValue_mV; }
            set
            {
                if (!m_iqa.IsOpen)
                    throw new ConnectionException("Could not set attenuator value, iQA Client is not open");

                if (value > m_iqa.Configuration.Tx.AttenuatorRange_mV.End)
                    value = m_iqa.Configuration.Tx.AttenuatorRange_mV.End;
                if (value < m_iqa.Configuration.Tx.AttenuatorRange_mV.Start)
                    value = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;

                m_iqa.Client.SetAttenuatorValue(ID, (ushort)value);
            }
        }

        public ushort AttenuatorFeedback_mV
        {
            get { if (m_exception != null) throw m_exception; return m_info.AttenuatorFeedback_mV; }
        }

        /// <summary>
        /// When false, PowerControl leaves the attenuator alone and PowerOK always reports true.
        /// </summary>
        public bool PowerControlEnabled
        {
            get { return m_powerControlEnabled; }
            set { m_powerControlEnabled = value; }
        }

        /// <summary>
        /// The setter rejects values outside the configured power range, picks a bias mode from
        /// calibration and applies it, then stores the target and requests an immediate control
        /// step.
        /// </summary>
        public double TargetPower_dBm
        {
            get { lock(m_lock) return m_targetPower_dBm; }
            set
            {
                if (value > m_iqa.Configuration.Tx.PowerRange_dBm.End)
                    throw new ArgumentOutOfRangeException("Target power too high: " + value);
                if (value < m_iqa.Configuration.Tx.PowerRange_dBm.Start)
                    throw new ArgumentOutOfRangeException("Target power too low: " + value);

                // Only the first calibration entry and its first bias-mode table are examined,
                // because both loops break after one pass. The first key above the requested
                // power, in that table's enumeration order, becomes the mode. With keys 10, 20, 30
                // and a target of 15 dBm the mode is 20; at 35 dBm nothing matches and the mode
                // stays -1.
                int targetBiasMode = -1;
                foreach (var biasModes in m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].AttnToDbmData.Values)
                {
                    foreach (var biasMode in biasModes.Values)
                    {
                        foreach (int key in biasMode.Keys)
                        {
                            if (value < key)
                            {
                                targetBiasMode = key;
                                break;
                            }
                        }
                        break;
                    }
                    break;
                }
                
                // With the tone on, only the target mode is recorded and PowerControl handles the
                // change later. With the tone off, BiasMode is set now; that sends bias factors
                // and throws if calibration lacks the mode, and the stored target then stays
                // unchanged because it is assigned afterwards.
                if (ToneOn)
                    TargetBiasMode = targetBiasMode;
                else
                {
                    TargetBiasMode = targetBiasMode;
                    BiasMode = targetBiasMode;
                }
                lock (m_lock)
                    m_targetPower_dBm = value;

                m_updateControl = true;
            }
        }

        /// <summary>
        /// Accepts only modes that have a bias factor entry in calibration for the current port and
        /// this transmitter. The factors are sent through BiasFactors, so this setter also fails
        /// while the tone is on or the client is closed, and m_biasMode changes only after the
        /// factors are sent.
        /// </summary>
        public int BiasMode
        {
            get { return m_biasMode; }
            set
            {
                bool found = false;
                foreach (int biasMode in m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].BiasFactors.Keys)
                {
                    if (biasMode == value)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    BiasFactors = m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].BiasFactors[value];
                    m_biasMode = value;
                }
                else
                    throw new Exception(String.Format("Could not find Bias Mode {0} in calibration", value));
            }
        }

        /// <summary>
        /// Plain storage. Nothing checks the value against calibration until PowerControl applies
        /// it through BiasMode.
        /// </summary>
        public int TargetBiasMode
        {
            get { return m_targetBiasMode; }
            set
            {
                m_targetBiasMode = value;
            }
        }

        public double RawPower_mV
        {
            // Read under m_lock because the message handler writes raw and calibrated power
            // together under the same lock.
            get { if (m_exception != null) throw m_exception; lock (m_lock) return m_info.RawPower_mV; }
        }

        /// <summary>
        /// Null when the calibration lookup returns no value. PowerControl then fails with an
        /// uncalibrated-power error.
        /// </summary>
        public double? Power_dBm
        {
            get { if (m_exception != null) throw m_exception; lock (m_lock) return m_info.Power_dBm; }
        }

        /// <summary>
        /// The setter shifts the instrument target by the change in loss, so the DUT target stays
        /// put. For example, target 20 dBm with loss 0, then loss set to 2, gives target 22 dBm and
        /// a DUT target still of 20. If the shifted target is out of range, the setter throws
        /// before the new loss is stored.
        /// </summary>
        public double TestPortCableLoss_dB
        {
            get { return m_testPortCableLoss_dB; }
            set
            {
                if (m_testPortCableLoss_dB != value)
                {
                    TargetPower_dBm += value - m_testPortCableLoss_dB;
                    m_testPortCableLoss_dB = value;
                    Console.WriteLine("Setting TestPortCableLoss to {0}dB. Instrument Target Tx Power: {1}dBm. DUT Target Power: {2}dBm",
                        value, TargetPower_dBm, DUTTargetPower_dBm);
                }
            }
        }
        /// <summary>
        /// Referenced to the device side of the cable: with a 2 dB loss, a DUT target of 18 dBm
        /// sets the instrument target to 20 dBm. An equal value is ignored, so no control step is
        /// requested.
        /// </summary>
        public double DUTTargetPower_dBm
        {
            get { return TargetPower_dBm - TestPortCableLoss_dB; }
            set
            {
                if (TargetPower_dBm - TestPortCableLoss_dB != value)
                {
                    TargetPower_dBm = value + TestPortCableLoss_dB;
                    Console.WriteLine("Setting DUT Target Power to {0}dBm. TestPortCableLoss: {1}dB. Instrument Target Tx Power: {2}dBm. ",
                        value, m_testPortCableLoss_dB, TargetPower_dBm);
                }
            }
        }

        /// <summary>
        /// Calibrated power minus cable loss, or null when power is uncalibrated. Reading it can
        /// rethrow the stored exception through Power_dBm.
        /// </summary>
        public double? DUTPower_dBm
        {
            get
            {
                var power = Power_dBm;
                return power == null ? null : power - m_testPortCableLoss_dB;
            }
        }

        public double Temperature_degC
        {
            get { if (m_exception != null) throw m_exception; return m_info.Temperature_degC; }
        }

        /// <summary>
        /// The setter checks the band, programs the synth and requests an immediate control step,
        /// because calibrated power and slope are looked up by frequency.
        /// </summary>
        public double Frequency_kHz
        {
            get { return Synth.Frequency_kHz; }
            set
            {
                SetFrequency(value, null);

                m_updateControl = true;
            }
        }

        /// <summary>
        /// True in both the Biased and the RFOn states.
        /// </summary>
        public bool Biased
        {
            get { return this.m_info.State == TxState.Biased || this.m_info.State == TxState.RFOn; }
        }

        /// <summary>
        /// Power is judged only while the tone is on and control is enabled; otherwise this is
        /// true. With target 20 dBm, measured 19.6 dBm and a variance of 0.5 dB, the difference of
        /// 0.4 passes. A null power fails.
        /// </summary>
        public bool PowerOK
        {
            get
            {
                if (ToneOn && PowerControlEnabled)
                {
                    var power = Power_dBm;
                    return power != null
                        && Math.Abs(TargetPower_dBm - power.Value) <= m_iqa.Configuration.Tx.PowerVariance_dB;
                }
                else
                    return true;
            }
        }


        /// <summary>
        /// Reads several status getters, so it rethrows the stored exception while disconnected.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}: {1:0.00} dBm, {2} ºC, {3}/{4} mV, ALM={5}, {6}",
                ID, Power_dBm, Temperature_degC,
                AttenuatorValue_mV, AttenuatorFeedback_mV,
                AlarmFlags,
                m_synth);
        }

        /// <summary>
        /// Accepts a frequency inside either the high or the low band for this transmitter, and
        /// throws OutOfRangeException otherwise. With a sweep point, the value is only stored in
        /// the point under this synth's ID; without one, the synth is programmed at once.
        /// </summary>
        internal void SetFrequency(double freq_kHz, Sweeping.SweepPoint point)
        {
            if (m_iqa.Configuration.Tx.HighBand_kHz[m_id].Contains(freq_kHz)
                || m_iqa.Configuration.Tx.LowBand_kHz[m_id].Contains(freq_kHz))
            {
                if (point != null)
                    point.Frequency_kHz[Synth.ID] = freq_kHz;
                else
                    Synth.SetFrequency(freq_kHz, true);
            }
            else
                throw new OutOfRangeException("Frequency out of range: " + freq_kHz + " kHz.", freq_kHz);
        }

        /// <summary>
        /// Runs once per status message and returns whether power is acceptable. With the tone off
        /// or control disabled, it only returns the attenuator to its range start. Otherwise it
        /// steps the attenuator proportionally toward the target or applies a pending bias mode
        /// change. Any exception goes to ControlFail and the method returns false.
        /// </summary>
        bool PowerControl()
        {
            try
            {
                if (!PowerControlEnabled || !ToneOn)
                {
                    // Reset zeroes and stops the timer, so the delay condition cannot pass until
                    // ToneOn or a step restarts it.
                    m_powerTimer.Reset();

                    // The comparison avoids sending the same attenuator value on every idle
                    // message.
                    if (PowerControlEnabled && AttenuatorValue_mV != m_iqa.Configuration.Tx.AttenuatorRange_mV.Start)
                    {
                        AttenuatorValue_mV = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;
                    }

                    return true;
                }
                else
                {
                    if (Power_dBm == null)
                        throw new ArgumentNullException("Transmitter.Power_dBm", "Power is not calibrated.");

                    // A step happens on request through m_updateControl. It also happens once
                    // PowerDelay_ms has passed since the last step and IQA.CacheUpdated reports a
                    // newer status than the one recorded then.
                    if (m_updateControl
                        || (m_powerTimer.ElapsedMilliseconds >= m_iqa.Configuration.Tx.PowerDelay_ms
                            && IQA.CacheUpdated(m_setCache, m_info.CacheNumber, 3)))
                    {
                        m_updateControl = false;

                        double error = TargetPower_dBm - Power_dBm.Value;

                        if (TargetBiasMode == BiasMode)
                        {
                            // Inside the dead zone nothing is sent. This return comes before the
                            // timer and cache renewal below, so the next message checks again
                            // straight away.
                            if (Math.Abs(error) <= m_iqa.Configuration.Tx.PowerDeadZone_dB)
                                return PowerOK;

                            // Uses the calibrated slope for this frequency, power span and bias
                            // mode. The configured fixed slope replaces it when calibration has
                            // none or its use is switched off.
                            double? slope = m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].GetSlope(m_synth.Frequency_kHz, Power_dBm.Value, TargetPower_dBm, BiasMode);
                            if (slope == null || !m_iqa.Configuration.Tx.UseCalAttenuatorSlope)
                                slope = m_iqa.Configuration.Tx.AttenuatorSlope;

                            // Proportional step: the error divided by the slope gives a change in
                            // attenuator millivolts, scaled by the gain. With an error of 2 dB,
                            // slope 0.05 and gain 0.5, value = current + 0.5 × 2 / 0.05 = current
                            // + 20. The setter then clamps the result to range.
                            double value = this.AttenuatorValue_mV + m_iqa.Configuration.Tx.PowerProportionalGain * (error / slope.Value);

                            // Already at the range end while still asking for at least as much
                            // means the target cannot be reached. The throw hands over to
                            // ControlFail, which turns RF off.
                            if (!PowerOK
                                && this.AttenuatorValue_mV == m_iqa.Configuration.Tx.AttenuatorRange_mV.End
                                && value >= this.AttenuatorValue_mV)
                            {
                                throw new TxFirmwareException("Unable to reach required power level", null, m_id);
                            }

                            this.AttenuatorValue_mV = value;
                        }
                        else
                        {
                            // Bias changes are refused with the tone on. The tone is switched off
                            // first, and the throw makes ControlFail report the refusal.
                            if (this.ToneOn)
                            {
                                this.ToneOn = false;
                                throw new Exception("Cannot change bias modes whilst tone is on");
                            }
                            m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].GetAttenuatorValue(m_synth.Frequency_kHz, TargetPower_dBm, TargetBiasMode);
                            // Sends the bias factors for the target mode, which succeeds only with
                            // the tone off.
                            BiasMode = TargetBiasMode;
                        }

                        // Recording the cache number and restarting the timer make the next step
                        // wait for the delay and a fresh status.
                        m_setCache = m_info.CacheNumber;
                        m_powerTimer.Restart();
                    }
                }

                return PowerOK;
            }
            catch (Exception ex)
            {
                // Every failure, including the uncalibrated-power and bias errors above, goes
                // through ControlFail with a message queued. The caller sees false.
                ControlFail(ex, true);
                return false;
            }
        }

        /// <summary>
        /// A ConnectionException returns at once, because the client calls below need an open
        /// connection. Otherwise it tries to turn the tone off and return the attenuator to its
        /// range start, records in the text whether that worked, and queues a CoreException
        /// wrapping the cause when message is true.
        /// </summary>
        private void ControlFail(Exception e, bool message)
        {
            if (e is ConnectionException)
                return;

            string msg = ID + " transmitter power control failure. ";

            try
            {
                // The tone goes off before the attenuator reset. If the tone call throws, the
                // attenuator is left as it was.
                this.ToneOn = false;
                this.AttenuatorValue_mV = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;
                msg += "RF turned off.";
            }
            catch
            {
                msg += "Failed to turn off RF.";
            }

            if (message)
                m_iqa.MessageQueue.QueueApplicationMessage(new CoreException(msg, e));
        }

        /// <summary>
        /// Handles three kinds of L0 core message: status for this transmitter, sweep results, and
        /// firmware errors for this transmitter. Anything else is ignored.
        /// </summary>
        void OnL0CoreMessage(IMessage o)
        {
            if (o is TransmitterInfo && ((TransmitterInfo)o).ID == ID)
            {
                // The previous snapshot is kept so that ProcessAlarms can compare flags and carry
                // the alarm dictionary over.
                var oldInfo = m_info;

                m_info = (TransmitterInfo)o;

                // A fresh status clears any stored connection or firmware error, so the getters
                // work again from here on.
                m_exception = null;
                // Calibrated power comes from the current synth frequency and the raw power just
                // received. RawPower_mV takes m_lock again inside this lock, which is allowed
                // because the lock is re-entrant.
                lock (m_lock)
                    m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].GetPower_dBm(Frequency_kHz, RawPower_mV);
                m_info.Frequency_kHz = Frequency_kHz;

                // Each FET object gets its own slice of the status and loses its stored error.
                foreach (FETInfo fetInfo in m_info.FET.Values)
                {
                    FET[fetInfo.ID].m_info = fetInfo;
                    FET[fetInfo.ID].m_exception = null;
                }

                // PowerControl runs before ProcessAlarms, so alarms are evaluated on this snapshot
                // after any control step has been sent. The effect of the step only appears in a
                // later status.
                PowerControl();
                ProcessAlarms(oldInfo);
            }
            else if (o is Sweeping.SweepInfo && m_info != null)
            {
                // Sweep results only patch the existing snapshot, so this branch is skipped until
                // a TransmitterInfo has arrived. The sweep message is updated in place with
                // DUT-side power, the power verdict and alarm flags.
                var info = (Sweeping.SweepInfo)o;

                m_info.CacheNumber = info.CacheNumber;
                m_info.State = info.TxState[ID];
                m_info.AttenuatorValue_mV = info.TxAttenuator_mV[ID];

                lock (m_lock)
                {
                    m_info.Frequency_kHz = info.Frequency_kHz[Synth.ID];
                    m_info.RawPower_mV = info.TxRawPower_mV[ID];
                    // The calibration lookup takes Frequency_kHz, which reads the synth's current
                    // frequency rather than the sweep frequency stored just above.
                    m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.TxPort].Tx[ID].GetPower_dBm(Frequency_kHz, RawPower_mV);
                }

                // DUT power is the calibrated power minus cable loss. An uncalibrated reading sets
                // TxPowerNotCalibrated instead.
                if (m_info.Power_dBm != null)
                    info.TxPower_dBm[ID] = DUTPower_dBm.Value;
                else
                    info.AlarmFlags = info.AlarmFlags | Sweeping.SweepAlarmID.TxPowerNotCalibrated;

                info.TxPowerOK[ID] = PowerOK;

                // PowerControl returns false both when it fails and when power is outside the
                // variance. Either case marks the sweep point with TxPowerOutOfRange.
                if (!PowerControl())
                    info.AlarmFlags = info.AlarmFlags | Sweeping.SweepAlarmID.TxPowerOutOfRange;
            }
            else if (o is TxFirmwareException && ((TxFirmwareException)o).ID == ID)
            {
                // A repeat of the stored exception is only marked Handled. A new one is stored on
                // the transmitter and on each FET, so the getters rethrow it. Either way, RF is
                // shut down through ControlFail without queuing another message.
                TxFirmwareException e = (TxFirmwareException)o;

                if (e.Equals(m_exception))
                    e.Handled = true;
                else
                {
                    m_exception = e;
                    foreach (FETID fetID in FET.Keys)
                        FET[fetID].m_exception = e;
                }

                ControlFail((TxFirmwareException)o, false);
            }
        }

        /// <summary>
        /// Scales an alarm range in place by a bias factor. The start is divided by middle and the
        /// end multiplied by it, where middle is 2.5 minus the factor, or 1 when the factor is 1.
        /// With factor 0.5 and a range of 40 to 100 mA, middle is 2, so start = round(40 × 0.5 / 2)
        /// = 10 and end = round(100 × 0.5 × 2) = 100. A factor of 0 replaces the range with 0 to
        /// 30.
        /// </summary>
        private void ModifyRange(Range range, double tempCompensation_mA, float biasFactor)
        {
            double middle = biasFactor != 1 ? 2.5 - biasFactor : 1;
            if (biasFactor == 0)
            {
                range.Start = 0;
                range.End = 30;
            }
            else
            {
                range.Start = Math.Round(((range.Start + tempCompensation_mA) * biasFactor) / middle);
                range.End = Math.Round(((range.End + tempCompensation_mA) * biasFactor) * middle);
            }
        }

        /// <summary>
        /// Builds this status's alarm flags from firmware flags and local threshold checks, passes
        /// them through m_alarmFilter, and updates m_info.AlarmFlags, Alarms and AlarmsChanged. The
        /// Alarms dictionary holds one entry per set flag; it is carried over from the previous
        /// snapshot and edited only for flags that changed.
        /// </summary>
        private void ProcessAlarms(TransmitterInfo oldInfo)
        {
            // On the first status, a new TransmitterInfo built from ID and 0 serves as the
            // previous snapshot for state and flag comparisons.
            if (oldInfo == null)
                oldInfo = new TransmitterInfo(ID, 0);

            if (m_alarmData == null || (oldInfo.State == TxState.Biasing && m_info.State == TxState.Biased))
            {
                m_alarmData = new Configuration.TxAlarmData(m_iqa.Configuration.Tx.Alarms);

                // Bias-factor scaling applies only on the Biasing to Biased transition; the first
                // build uses the configured ranges unscaled. tempCompensation_mA is 0 here, so
                // only the factor changes the ranges.
                if (oldInfo.State == TxState.Biasing && m_info.State == TxState.Biased
                    && BiasFactors != null)
                {
                    foreach (FETID fetID in Enum.GetValues(typeof(FETID)))
                    {
                        double tempCompensation_mA = 0;

                        // The cast maps this FETID to the configuration's FETID enum by numeric
                        // value.
                        ModifyRange(m_alarmData.FET[(Gardezo.IqaCore.FETID)fetID].RFOnIDS1Range_mA, tempCompensation_mA, BiasFactors[fetID]);
                        ModifyRange(m_alarmData.FET[(Gardezo.IqaCore.FETID)fetID].RFOnIDS2Range_mA, tempCompensation_mA, BiasFactors[fetID]);
                        ModifyRange(m_alarmData.FET[(Gardezo.IqaCore.FETID)fetID].RFOffIDS1Range_mA, tempCompensation_mA, BiasFactors[fetID]);
                        ModifyRange(m_alarmData.FET[(Gardezo.IqaCore.FETID)fetID].RFOffIDS2Range_mA, tempCompensation_mA, BiasFactors[fetID]);
                    }
                }
            }

            TransmitterAlarmID newFlags = TransmitterAlarmID.None;

            // Overheat and I2C fault are taken from the firmware as they are, in every state
            // including Off.
            newFlags |= m_info.AlarmFlags & TransmitterAlarmID.Overheat;

            newFlags |= m_info.AlarmFlags & TransmitterAlarmID.I2CFault;

            // All remaining checks apply only when the transmitter is not Off.
            if (m_info.State != TxState.Off)
            {
                // Firmware IDS2 low and high flags count only when the measured IDS2 current is
                // also outside the RF-off IDS2 range. Cutoff flags pass through unchanged.
                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2LowPreAmp) != 0)
                    if (m_info.FET[FETID.PreAmp].IDS2_mA < m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.Start)
                        newFlags |= TransmitterAlarmID.IDS2LowPreAmp;

                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2HighPreAmp) != 0)
                    if (m_info.FET[FETID.PreAmp].IDS2_mA > m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.End)
                        newFlags |= TransmitterAlarmID.IDS2HighPreAmp;

                newFlags |= m_info.AlarmFlags & TransmitterAlarmID.IDS2CutoffPreAmp;


                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2LowAmpB) != 0)
                    if (m_info.FET[FETID.AmpB].IDS2_mA < m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.Start)
                        newFlags |= TransmitterAlarmID.IDS2LowAmpB;

                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2HighAmpB) != 0)
                    if (m_info.FET[FETID.AmpB].IDS2_mA > m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.End)
                        newFlags |= TransmitterAlarmID.IDS2HighAmpB;

                newFlags |= m_info.AlarmFlags & TransmitterAlarmID.IDS2CutoffAmpB;


                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2LowAmpC) != 0)
                    if (m_info.FET[FETID.AmpC].IDS2_mA < m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.Start)
                        newFlags |= TransmitterAlarmID.IDS2LowAmpC;

                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2HighAmpC) != 0)
                    if (m_info.FET[FETID.AmpC].IDS2_mA > m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.End)
                        newFlags |= TransmitterAlarmID.IDS2HighAmpC;

                newFlags |= m_info.AlarmFlags & TransmitterAlarmID.IDS2CutoffAmpC;

                
                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2LowAmpD) != 0)
                    if (m_info.FET[FETID.AmpD].IDS2_mA < m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.Start)
                        newFlags |= TransmitterAlarmID.IDS2LowAmpD;

                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2HighAmpD) != 0)
                    if (m_info.FET[FETID.AmpD].IDS2_mA > m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.End)
                        newFlags |= TransmitterAlarmID.IDS2HighAmpD;

                newFlags |= m_info.AlarmFlags & TransmitterAlarmID.IDS2CutoffAmpD;


                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2LowAmpE) != 0)
                    if (m_info.FET[FETID.AmpE].IDS2_mA < m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.Start)
                        newFlags |= TransmitterAlarmID.IDS2LowAmpE;

                if ((m_info.AlarmFlags & TransmitterAlarmID.IDS2HighAmpE) != 0)
                    if (m_info.FET[FETID.AmpE].IDS2_mA > m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.End)
                        newFlags |= TransmitterAlarmID.IDS2HighAmpE;

                newFlags |= m_info.AlarmFlags & TransmitterAlarmID.IDS2CutoffAmpE;


                // With RF on, the preamp level and each FET's two currents are checked against the
                // RF-on ranges. With only bias applied, they are checked against the RF-off
                // ranges. Other states skip these checks.
                if (m_info.State == TxState.RFOn)
                {
                    if (!m_alarmData.PreAmpLevelRange_mV.Contains(m_info.PreAmpLevel_mV))
                        newFlags |= TransmitterAlarmID.PreAmpLevel;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS1PreAmp;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS2PreAmp;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpB].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS1AmpB;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpB].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS2AmpB;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpC].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS1AmpC;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpC].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS2AmpC;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpD].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS1AmpD;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpD].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS2AmpD;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpE].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS1AmpE;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpE].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOnIDS2AmpE;
                }
                else if (m_info.State == TxState.Biased)
                {
                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS1PreAmp;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS2PreAmp;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpB].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS1AmpB;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpB].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS2AmpB;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpC].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS1AmpC;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpC].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS2AmpC;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpD].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS1AmpD;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpD].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS2AmpD;


                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpE].IDS1_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS1AmpE;

                    if (!m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpE].IDS2_mA))
                        newFlags |= TransmitterAlarmID.RFOffIDS2AmpE;
                }

                // Both preamp bias voltages are checked in every state except Off.
                if (!m_alarmData.PreAmp1BiasRange_mV.Contains(m_info.PreAmp1Bias_mV))
                    newFlags |= TransmitterAlarmID.PreAmp1Bias;

                if (!m_alarmData.PreAmp2BiasRange_mV.Contains(m_info.PreAmp2Bias_mV))
                    newFlags |= TransmitterAlarmID.PreAmp2Bias;
            }

            // The filter result replaces the raw flags, so the flags stored and compared below are
            // the filtered set.
            m_alarmFilter.Filter((ulong)newFlags);
            newFlags = (TransmitterAlarmID)m_alarmFilter.Flags;

            // When the flags are unchanged, the old dictionary is reused and no change is
            // reported. m_info.AlarmFlags is overwritten in both branches, so the next call
            // compares against filtered flags rather than the firmware's raw word.
            if (newFlags == oldInfo.AlarmFlags)
            {
                m_info.AlarmFlags = oldInfo.AlarmFlags;
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
            }
            else
            {
                // XOR keeps only the bits that differ: old 0110 and new 0011 give 0101, so bit 0
                // is added below and bit 2 is removed.
                ulong xor = (ulong)newFlags ^ (ulong)oldInfo.AlarmFlags;

                // A copy is edited so the old snapshot's read-only dictionary stays intact. Add
                // throws on a key already present, so this copy must hold exactly the flags set in
                // the previous snapshot.
                Dictionary<TransmitterAlarmID, Alarm> alarms = new Dictionary<TransmitterAlarmID, Alarm>(oldInfo.Alarms);

                bool alarmsChanged = false;

                if ((xor & (ulong)TransmitterAlarmID.IDS2LowPreAmp) != 0)
                {
                    alarmsChanged = true;
                    // Threshold alarms record the range start, the range end and the measured
                    // value. Flags with no threshold use Alarm.Null.
                    if ((newFlags & TransmitterAlarmID.IDS2LowPreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2LowPreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2LowPreAmp);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2HighPreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2HighPreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2HighPreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2HighPreAmp);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2CutoffPreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2CutoffPreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2CutoffPreAmp, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2CutoffPreAmp);
                }


                if ((xor & (ulong)TransmitterAlarmID.IDS2LowAmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2LowAmpB) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2LowAmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2LowAmpB);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2HighAmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2HighAmpB) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2HighAmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2HighAmpB);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2CutoffAmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2CutoffAmpB) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2CutoffAmpB, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2CutoffAmpB);
                }


                if ((xor & (ulong)TransmitterAlarmID.IDS2LowAmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2LowAmpC) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2LowAmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2LowAmpC);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2HighAmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2HighAmpC) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2HighAmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2HighAmpC);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2CutoffAmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2CutoffAmpC) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2CutoffAmpC, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2CutoffAmpC);
                }


                if ((xor & (ulong)TransmitterAlarmID.IDS2LowAmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2LowAmpD) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2LowAmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2LowAmpD);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2HighAmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2HighAmpD) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2HighAmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2HighAmpD);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2CutoffAmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2CutoffAmpD) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2CutoffAmpD, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2CutoffAmpD);
                }


                if ((xor & (ulong)TransmitterAlarmID.IDS2LowAmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2LowAmpE) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2LowAmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2LowAmpE);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2HighAmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2HighAmpE) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2HighAmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2HighAmpE);
                }

                if ((xor & (ulong)TransmitterAlarmID.IDS2CutoffAmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.IDS2CutoffAmpE) != 0)
                        alarms.Add(TransmitterAlarmID.IDS2CutoffAmpE, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.IDS2CutoffAmpE);
                }


                // Overheat and I2C fault carry no threshold, so they use Alarm.Null like the
                // cutoff flags.
                if ((xor & (ulong)TransmitterAlarmID.Overheat) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.Overheat) != 0)
                        alarms.Add(TransmitterAlarmID.Overheat, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.Overheat);
                }


                if ((xor & (ulong)TransmitterAlarmID.I2CFault) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.I2CFault) != 0)
                        alarms.Add(TransmitterAlarmID.I2CFault, Alarm.Null);
                    else
                        alarms.Remove(TransmitterAlarmID.I2CFault);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS1PreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS1PreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS1PreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS1Range_mA.End, m_info.FET[FETID.PreAmp].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS1PreAmp);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS2PreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS2PreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS2PreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOnIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS2PreAmp);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS1AmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS1AmpB) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS1AmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpB].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS1AmpB);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS2AmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS2AmpB) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS2AmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS2AmpB);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS1AmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS1AmpC) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS1AmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpC].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS1AmpC);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS2AmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS2AmpC) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS2AmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS2AmpC);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS1AmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS1AmpD) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS1AmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpD].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS1AmpD);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS2AmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS2AmpD) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS2AmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS2AmpD);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS1AmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS1AmpE) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS1AmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpE].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS1AmpE);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOnIDS2AmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOnIDS2AmpE) != 0)
                        alarms.Add(TransmitterAlarmID.RFOnIDS2AmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOnIDS2AmpE);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS1PreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS1PreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS1PreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS1Range_mA.End, m_info.FET[FETID.PreAmp].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS1PreAmp);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS2PreAmp) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS2PreAmp) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS2PreAmp, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS2PreAmp);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS1AmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS1AmpB) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS1AmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpB].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS1AmpB);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS2AmpB) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS2AmpB) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS2AmpB, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS2AmpB);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS1AmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS1AmpC) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS1AmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpC].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS1AmpC);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS2AmpC) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS2AmpC) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS2AmpC, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS2AmpC);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS1AmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS1AmpD) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS1AmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpD].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS1AmpD);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS2AmpD) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS2AmpD) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS2AmpD, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS2AmpD);
                }


                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS1AmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS1AmpE) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS1AmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS1Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpE].IDS1_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS1AmpE);
                }

                if ((xor & (ulong)TransmitterAlarmID.RFOffIDS2AmpE) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.RFOffIDS2AmpE) != 0)
                        alarms.Add(TransmitterAlarmID.RFOffIDS2AmpE, new Alarm(m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[(Gardezo.IqaCore.FETID)FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
                    else
                        alarms.Remove(TransmitterAlarmID.RFOffIDS2AmpE);
                }


                // The preamp level and bias alarms record the matching millivolt range and
                // reading.
                if ((xor & (ulong)TransmitterAlarmID.PreAmpLevel) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.PreAmpLevel) != 0)
                        alarms.Add(TransmitterAlarmID.PreAmpLevel, new Alarm(m_alarmData.PreAmpLevelRange_mV.Start, m_alarmData.PreAmpLevelRange_mV.End, m_info.PreAmpLevel_mV));
                    else
                        alarms.Remove(TransmitterAlarmID.PreAmpLevel);
                }


                if ((xor & (ulong)TransmitterAlarmID.PreAmp1Bias) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.PreAmp1Bias) != 0)
                        alarms.Add(TransmitterAlarmID.PreAmp1Bias, new Alarm(m_alarmData.PreAmp1BiasRange_mV.Start, m_alarmData.PreAmp1BiasRange_mV.End, m_info.PreAmp1Bias_mV));
                    else
                        alarms.Remove(TransmitterAlarmID.PreAmp1Bias);
                }

                if ((xor & (ulong)TransmitterAlarmID.PreAmp2Bias) != 0)
                {
                    alarmsChanged = true;
                    if ((newFlags & TransmitterAlarmID.PreAmp2Bias) != 0)
                        alarms.Add(TransmitterAlarmID.PreAmp2Bias, new Alarm(m_alarmData.PreAmp2BiasRange_mV.Start, m_alarmData.PreAmp2BiasRange_mV.End, m_info.PreAmp2Bias_mV));
                    else
                        alarms.Remove(TransmitterAlarmID.PreAmp2Bias);
                }

                // A new read-only wrapper is published. AlarmsChanged is true only when one of the
                // flags handled above changed, so a difference in any other bit updates the flags
                // but leaves AlarmsChanged false.
                m_info.AlarmFlags = newFlags;
                m_info.Alarms = new ReadOnlyDictionary<TransmitterAlarmID, Alarm>(alarms);
                m_info.AlarmsChanged = alarmsChanged;
            }
        }

        /// <summary>
        /// Forwards status for this transmitter to Info subscribers. The handler is copied first,
        /// so a subscriber removed on another thread cannot null it between the check and the call.
        /// </summary>
        void OnApplicationMessage(IMessage o)
        {
            if (o is TransmitterInfo && ((TransmitterInfo)o).ID == ID)
            {
                var handler = Info;
                if (handler != null)
                    handler(this, (TransmitterInfo)o);
            }
        }

        /// <summary>
        /// After a reconnect, the bias factors are dropped so the next read refetches them. The
        /// transmitter is then re-enabled at the synth's current frequency, and any failure is
        /// swallowed.
        /// </summary>
        void OnOpened(IQA iqa)
        {
            try
            {
                m_biasFactors = null;
                m_oldFreq = Synth.Frequency_kHz;
                Enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// The close reason becomes the stored exception on the transmitter and on each FET, so
        /// status getters throw until the next TransmitterInfo.
        /// </summary>
        void OnClosed(IQA iqa, ClosedInfo info)
        {
            m_exception = new ConnectionException(info.Message);
            foreach (FETID fetID in Enum.GetValues(typeof(FETID)))
                m_fets[fetID].m_exception = m_exception;
        }
    }
}
