/*
 * Models one transmitter channel of the instrument: it owns a Synth and one Fet per FETID, sends
 * settings to the instrument client, and keeps the latest TransmitterInfo status that arrives on
 * the message queue. Each TransmitterInfo or SweepInfo for this channel updates that status and
 * converts raw power to dBm through the port calibration. It then runs one step of a proportional
 * loop that moves the attenuator toward TargetPower_dBm, and for TransmitterInfo it also rebuilds
 * the alarm flags and alarm entries. Setting a target power picks a calibrated bias mode, which is
 * applied at once while the tone is off and otherwise left as TargetBiasMode for the loop to act
 * on. Status getters rethrow the stored exception until a fresh TransmitterInfo clears it; that
 * exception is a ConnectionException from construction or close, or a TxFirmwareException from the
 * queue.
 */
using Gardezo.Platform;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using static Gardezo.IqaCore.Calibration;
using static Gardezo.IqaCore.Configuration;
using Gardezo.IqaCore.Sweeping;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Collections.ObjectModel;

namespace Gardezo.IqaCore
{
	/// <summary>
	/// Instances are created internally per TransmitterID. The constructor subscribes to the Iqa's
	/// queue and open/close events, and the class has no matching unsubscribe.
	/// </summary>
	public class Transmitter
	{
		private readonly Iqa m_iqa;
		/// <summary>
		/// Guards m_targetPower_dBm and the power fields of m_info. Monitor locks are re-entrant,
		/// so SetTargetPower can hold it while the TargetPower getter and setter take it again.
		/// </summary>
		private readonly object m_lock = new();
		private readonly TransmitterID m_id;

		private readonly ReadOnlyDictionary<FETID, Fet> m_fets;
		private readonly Synth m_synth;
		/// <summary>
		/// Latest status for this channel, null until the first TransmitterInfo. Status getters
		/// check m_exception first, and that exception is only cleared when a TransmitterInfo is
		/// stored here.
		/// </summary>
		private TransmitterInfo? m_info;
		private Exception? m_exception;

		/// <summary>
		/// Alarm limits used by ProcessAlarms on a non-OEM HPA, built from configuration and
		/// rescaled by bias factors on each Biasing to Biased transition.
		/// </summary>
		private TxAlarmData? m_alarmData = null;

		/// <summary>
		/// When true, the next PowerControl call runs a control step at once instead of waiting for
		/// the settle delay and cache changes. Target and frequency changes set it; ToneOn and the
		/// step itself clear it.
		/// </summary>
		private bool m_updateControl = false;
		private double m_targetPower_dBm;

		/// <summary>
		/// Builds one Fet per FETID value and the Synth matching the ID, then hooks the queue and
		/// connection events. The stored ConnectionException makes the status getters throw until
		/// the first TransmitterInfo for this ID arrives.
		/// </summary>
		internal Transmitter(Iqa iqa, TransmitterID id)
		{
			m_iqa = iqa;
			m_id = id;

			Dictionary<FETID, Fet> fets = new();
			foreach(FETID i in Enum.GetValues(typeof(FETID))) {
				fets.Add(i, new(i, id));
			}
			m_fets = new(fets);

			SynthId synthId = SynthId.Tx1;
			switch(id) {
				case TransmitterID.Tx1: synthId = SynthId.Tx1; break;
				case TransmitterID.Tx2: synthId = SynthId.Tx2; break;
				// Only Tx1 and Tx2 have a synth; any other ID fails construction before the events
				// are hooked.
				default: throw new ArgumentException("No synth found for transmitter '" + id.ToString() + "'");
			}
			m_synth = new(iqa, synthId);

			m_info = null;
			m_exception = new ConnectionException("Connection closed");

			iqa.MessageQueue.L0CoreMessage += OnL0CoreMessage;
			iqa.MessageQueue.ApplicationMessage += OnApplicationMessage;
			iqa.Opened += OnOpened;
			iqa.Closed += OnClosed;
		}

		public Iqa Iqa { get => m_iqa; }
		public TransmitterID ID { get => m_id; }
		/// <summary>
		/// These status getters rethrow the stored exception instance, so after a close or a
		/// firmware fault callers get that error instead of stale values.
		/// </summary>
		internal TransmitterAlarmId AlarmFlags {
			get {
				if(m_exception != null) throw m_exception;
				return m_info!.AlarmFlags;
			}
		}
		public ReadOnlyDictionary<TransmitterAlarmId, Alarm> Alarms {
			get {
				if(m_exception != null) throw m_exception;
				return m_info!.Alarms;
			}
		}
		internal bool AlarmsChanged {
			get {
				if(m_exception != null) throw m_exception;
				return m_info!.AlarmsChanged;
			}
		}
		public ReadOnlyDictionary<FETID, Fet> FET { get => m_fets; }
		public Synth Synth { get => m_synth; }

		/// <summary>
		/// When false, PowerControl leaves the attenuator where it is and reports success, and
		/// PowerOk always returns true.
		/// </summary>
		private bool m_powerControlEnabled = true;
		/// <summary>
		/// Measures time since the last tone-on or control step; a regular step waits until it
		/// reaches PowerDelay_ms.
		/// </summary>
		private readonly Stopwatch m_powerTimer = new();
		private readonly AlarmFilter m_alarmFilter = new(5);

		public delegate void InfoEventHandler(Transmitter transmitter, TransmitterInfo info);
		public event InfoEventHandler? Info;

		public delegate void DebugInfoEventHandler(Transmitter transmitter, TransmitterDebugInfo info);
		public event DebugInfoEventHandler? DebugInfo;

		private bool m_enabled;
		/// <summary>
		/// Synth frequency saved when the channel is disabled or opened, restored when it is
		/// enabled.
		/// </summary>
		private double m_oldFreq;
		/// <summary>
		/// Cached bias factors; null until read from the client, and cleared on every open.
		/// </summary>
		private XmlSerializableDictionary<FETID, float>? m_biasFactors;
		/// <summary>
		/// Last HPA attenuation read from or written to the client, returned while the client is
		/// closed.
		/// </summary>
		private uint m_hpaAttenuation_dB;

		/// <summary>
		/// m_enabled is updated before any hardware call, so it changes even if a later call
		/// throws.
		/// </summary>
		public bool Enabled {
			get
			{
				return m_enabled;
			}
			set
			{
				m_enabled = value;
				if(value)
				{
					// The synth is turned on before the saved frequency is restored. The cast to
					// uint drops any fraction, so 1500.7 kHz comes back as 1500 kHz.
					Synth.SetEnabled(true, false);
					Synth.Frequency_kHz = (uint)m_oldFreq;
				}
				else
				{
					// Disabling saves the current frequency first, then turns the tone off, which
					// throws when the client is closed and leaves the synth untouched. Only after
					// that does it park the frequency and disable the synth.
					m_oldFreq = Synth.Frequency_kHz;
					ToneOn = false;
					// Ignore if we didn't actually set a frequency
					try {
						Synth.Frequency_kHz = (uint)m_iqa.Configuration.Tx.ParkFrequency_kHz;
					}
					catch {}
					Synth.SetEnabled(false, false);
				}
			}
		}

		/// <remarks>no biasing delay has been implemented.</remarks>
		public XmlSerializableDictionary<FETID, float> BiasFactors
		{
			// Fetches the factors from the client on the first read while open and keeps them
			// until the next open. While closed and not yet cached, it returns null.
			get
			{
				// We cache bias factors as they shouldn't change during a test.
				if( m_biasFactors == null &&
					m_iqa.IsOpen )
				{
					float[] factors = m_iqa.Client.GetFETBiasFactors(ID);

					XmlSerializableDictionary<FETID, float> dict = new();
					foreach(FETID i in Enum.GetValues(typeof(FETID))) {
						// The client array is indexed by the numeric FETID value, so it needs an
						// entry for each FETID value.
						dict[i] = factors[(int)i];
					}
					m_biasFactors = dict;
				}
				return m_biasFactors!;
			}
			set
			{
				// Bias factors change only with the tone off and the client open. The array sent
				// has five slots indexed by numeric FETID, and value must hold every FETID. The
				// cache is replaced only after the client call returns.
				if(ToneOn) {
					throw new Exception("Could not set bias factors, tone is on");
				}
				else if(!m_iqa.IsOpen) {
					throw new ConnectionException("Could not set bias factors, iQA Client is not open");
				}
				float[] factors = new float[5];
				foreach(FETID i in Enum.GetValues(typeof(FETID))) {
					factors[(int)i] = value[i];
				}
				m_iqa.Client.SetFETBiasFactors(ID, factors);
				m_biasFactors = value;
			}
		}

		/// <summary>
		/// Lists, in ascending order, the bias modes this port's calibration defines for this
		/// transmitter. An OEM HPA uses the HPA attenuation level keys and any other HPA the
		/// bias-factor keys. These are the only values BiasMode accepts.
		/// </summary>
		public List<int> CalibrationBiasModes {
			get
			{
				List<int> result = new List<int>();
				if (m_iqa.Configuration.Tx.OemHpa)
				{
					foreach (int bias in m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].HpaAttenuationLevels.Keys)
					{
						result.Add(bias);
					}
				}
				else
				{
					foreach (int bias in m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].BiasFactors.Keys)
					{
						result.Add(bias);
					}
				}
				result.Sort();
				return result;
			}
		}


		/// <summary>
		/// Reads from the client when it is open and otherwise returns the last value read or
		/// written. The setter accepts 0 to 31 dB and updates the cached value only after the
		/// client call returns.
		/// </summary>
		public uint HpaAttenuation_dB
		{
			get {
				if (m_iqa.Client.IsOpen())
				{
					m_hpaAttenuation_dB = m_iqa.Client.GetHpaAttenuation_dB(ID);
				}
				return m_hpaAttenuation_dB;
			}
			set
			{
				if( value < 0 ||
					value > 31 )
				{
					throw new OutOfRangeException("Valid range for HPA attenuation is 0->31dB", value);
				}
				m_iqa.Client.SetHpaAttenuation_dB(ID, value);
				m_hpaAttenuation_dB = value;
			}
		}

		/// <summary>
		/// Any state other than Off counts as on, so Biasing, Biased and RFOn all report true.
		/// Setting it needs an open client and blocks the caller for 100 ms after the command.
		/// </summary>
		public bool HPAOn
		{
			get
			{
				if(m_exception is not null) throw m_exception;
				return m_info!.State != TxState.Off;
			}
			set
			{
				if(!m_iqa.IsOpen) {
					throw new ConnectionException("Could not turn HPA on, iQA Client is not open");
				}

				m_iqa.Client.HPAEnable(ID, value);

				// Wait a little bit for all the current information to arrive
				Thread.Sleep(100);
			}
		}

		public bool ToneOn
		{
			get {
				if(m_exception is not null) throw m_exception;
				return m_info!.State == TxState.RFOn;
			}
			// Clears any pending immediate control step. Turning the tone on records the current
			// cache number and restarts the timer, so PowerControl's first adjustment waits
			// PowerDelay_ms and three cache changes. It reads m_info, so it is used once status
			// has arrived.
			set {
				if(!m_iqa.IsOpen) {
					throw new ConnectionException("Could not set Tone on, iQA Client is not open");
				}

				m_updateControl = false;
				m_iqa.Client.SetToneSwitchState(ID, value);

				if(value) {
					m_setCache = m_info!.CacheNumber;
					m_powerTimer.Restart();
				}
			}
		}

		public double AttenuatorValue_mV
		{
			get
			{
				if(m_exception is not null) throw m_exception;
				return m_info!.AttenuatorValue_mV;
			}
			set
			{
				if(!m_iqa.IsOpen) {
					throw new ConnectionException("Could not set attenuator value, iQA Client is not open");
				}

				// Out-of-range values are clamped rather than rejected, and the ushort cast
				// truncates. With a range of 0 to 2500, a request of 3000 sends 2500 and 1234.7
				// sends 1234.
				if(value > m_iqa.Configuration.Tx.AttenuatorRange_mV.End) value = m_iqa.Configuration.Tx.AttenuatorRange_mV.End;
				if(value < m_iqa.Configuration.Tx.AttenuatorRange_mV.Start) value = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;

				m_iqa.Client.SetAttenuatorValue(ID, (ushort)value);
			}
		}

		public ushort AttenuatorFeedback_mV
		{
			get {
				if(m_exception is not null) throw m_exception;
				return m_info!.AttenuatorFeedback_mV;
			}
		}

		public bool PowerControlEnabled
		{
			get
			{
				return m_powerControlEnabled;
			}
			set
			{
				m_powerControlEnabled = value;
			}
		}

		public double TargetPower_dBm
		{
			get {
				lock(m_lock) {
					return m_targetPower_dBm;
				}
			}
			set {
				// Values outside PowerRange_dBm throw before any state changes.
				if(value > m_iqa.Configuration.Tx.PowerRange_dBm.End) {
					throw new ArgumentOutOfRangeException("Target power too high: " + value.ToString());
				}
				if(value < m_iqa.Configuration.Tx.PowerRange_dBm.Start) {
					throw new ArgumentOutOfRangeException("Target power too low: " + value.ToString());
				}

				// Picks the bias mode from the first frequency entry of the first calibration data
				// set only. It takes the first bias key, in the dictionary's order, that is
				// greater than the target. With keys 10, 20, 30, a target of 15 selects 20 and a
				// target of 20 selects 30, while 30 or more leaves -1.
				int mode = -1;
				foreach(XmlSerializableSortedList<double, XmlSerializableSortedDictionary<int, AttnToDbmPoint[]>> slopesByFreq in m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].AttnToDbmData.Values)
				{
					foreach(XmlSerializableSortedDictionary<int, AttnToDbmPoint[]> slopesByBias in slopesByFreq.Values)
					{
						foreach(int biasMode in slopesByBias.Keys) //must always be the same bias range for each frequency tested
						{
							if (value < biasMode) //Forcing lower address because calibration is done down-to-up. Allows tighter range to be made.
							{
								mode = biasMode;
								break;
							}
						}
						break; //Only one frequency should matter for these purposes
					}
					break;
				}

				// With the tone on, the mode is only recorded as TargetBiasMode. The next
				// PowerControl step sees the mismatch, turns the tone off and reports a control
				// failure.
				if(ToneOn) {
					TargetBiasMode = mode;
				}
				else {
					// With the tone off, the mode is applied now. A change marks the status
					// Biasing and starts the one-second hold in OnL0CoreMessage, so readers do not
					// see Biased until the new bias has settled.
					if(BiasMode != mode) {
						m_iqa.Logger.LogInfo($"[Transmitter] Setting {ID} bias mode from {BiasMode} to {mode}");
						if(m_info!.State == TxState.Biased) m_info!.State = TxState.Biasing;
						m_biasChanging = true;
						m_biasChangeTicks = Environment.TickCount;
					}

					TargetBiasMode = mode;

					// BiasMode throws when the calibration lacks the mode, including -1. The
					// stored target power below then keeps its previous value.
					BiasMode = mode;
				}
				lock(m_lock) {
					m_targetPower_dBm = value;
				}
				// Makes the next status message run a control step at once toward the new target.
				m_updateControl = true;
			}
		}

		/// <summary>
		/// Set when a bias change starts. For 1000 ms after m_biasChangeTicks, every incoming
		/// Biased state is reported as Biasing.
		/// </summary>
		private bool m_biasChanging = false;
		private int m_biasChangeTicks = 0;

		private int m_biasMode;

		public int BiasMode
		{
			get
			{
				return m_biasMode;
			}
			// Accepts only a mode present in this port's calibration. An OEM HPA writes that
			// level's HPA attenuation; any other HPA writes that mode's bias factors, which needs
			// the tone off and the client open. m_biasMode changes only after the write succeeds,
			// and an unknown mode throws without touching the hardware.
			set
			{
				bool biasFound = false;
				if (m_iqa.Configuration.Tx.OemHpa) //if an OEM HPA utilizes a single bias level, it will be the factor-free Bias Mode 0.
				{
					foreach(int bias in m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].HpaAttenuationLevels.Keys)
					{
						if(bias == value)
						{
							biasFound = true;
							break;
						}
					}

					if (biasFound) //register the new level on the OEM HPA and update 'old' data.
					{
						HpaAttenuation_dB = (uint)m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].HpaAttenuationLevels[value];
						m_biasMode = value;
					}
				}
				else
				{
					//Set bias factors
					foreach(int bias in m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].BiasFactors.Keys)
					{
						if(bias == value)
						{
							biasFound = true;
							break;
						}
					}

					if(biasFound)
					{
						BiasFactors = m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].BiasFactors[value];
						m_biasMode = value;
					}
				}

				//If no bias factor has been found, throw an exception
				if(!biasFound)
				{
					throw new Exception($"Could not find Bias Mode {value} in calibration");
				}

			}
		}


		private int m_targetBiasMode;

		/// <summary>
		/// The mode the power loop wants. While it differs from BiasMode, PowerControl switches
		/// modes instead of adjusting the attenuator.
		/// </summary>
		public int TargetBiasMode
		{
			get
			{
				return m_targetBiasMode;
			}
			set
			{
				m_targetBiasMode = value;
			}
		}
		public double RawPower_mV
		{
			get
			{
				if(m_exception != null) throw m_exception;
				lock(m_lock) {
					return m_info!.RawPower_mV;
				}
			}
		}

		/// <summary>
		/// Null when the calibration cannot convert the raw reading at the current frequency.
		/// PowerControl treats that as a failure, and sweep points flag it.
		/// </summary>
		public double? Power_dBm
		{
			get
			{
				if(m_exception != null) throw m_exception;
				lock(m_lock) {
					return m_info!.Power_dBm;
				}
			}
		}

		private double m_testPortCableLoss_dB;

		public double TestPortCableLoss_dB
		{
			get
			{
				return m_testPortCableLoss_dB;
			}
			set
			{
				if (m_testPortCableLoss_dB != value)
				{
					// Shifts the instrument target by the change in loss so the DUT target stays
					// put. Going from 2 to 3 dB with a 10 dBm target gives 11 dBm, and the DUT
					// target stays at 8 dBm. If that assignment throws, the loss is not updated.
					TargetPower_dBm += value - m_testPortCableLoss_dB;
					m_testPortCableLoss_dB = value;
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Setting TestPortCableLoss to {value}dB. Instrument Target Tx Power: {TargetPower_dBm}dBm. DUT Target Power: {DutTargetPower_dBm}dBm");
				}
			}
		}

		/// <summary>
		/// Sets the loss directly, without shifting the old target, and then derives the instrument
		/// target from the DUT target. A DUT target of 20 dBm with 1.5 dB of loss gives 21.5 dBm.
		/// </summary>
		public void SetTargetPower(double dutTargetPower_dBm, double cableLoss_dB)
		{
			lock (m_lock)
			{
				m_testPortCableLoss_dB = cableLoss_dB;
				DutTargetPower_dBm = dutTargetPower_dBm;
			}
		}

		public double DutTargetPower_dBm
		{
			get
			{
				return TargetPower_dBm - TestPortCableLoss_dB;
			}
			set
			{
				// Skips the write, and so bias selection and the immediate control step, when the
				// DUT target is already this value.
				if (TargetPower_dBm - TestPortCableLoss_dB != value)
				{
					TargetPower_dBm = value + TestPortCableLoss_dB;
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Setting DUT Target Power to {value}dBm. TestPortCableLoss: {m_testPortCableLoss_dB}dB. Instrument Target Tx Power: {TargetPower_dBm}dBm.");
				}
			}
		}

		/// <summary>
		/// Measured power referred to the DUT by removing the cable loss; null while the power is
		/// uncalibrated.
		/// </summary>
		public double? DutPower_dBm
		{
			get
			{
				var powerDbm = Power_dBm;
				if (powerDbm != null)
				{
					return powerDbm - m_testPortCableLoss_dB;
				}
				else
				{
					return null;
				}
			}
		}

		public double Temperature_degC
		{
			get
			{
				if(m_exception is not null) throw m_exception;
				return m_info!.Temperature_degC;
			}
		}

		public double Frequency_kHz
		{
			get
			{
				return Synth.Frequency_kHz;
			}
			// Validates and tunes the synth, then forces an immediate control step, since power
			// changes with frequency.
			set
			{
				SetFrequency(value);
				m_updateControl = true;
			}
		}

		/// <summary>
		/// True in Biased and RFOn. Biasing, including the forced hold after a bias change, counts
		/// as not biased.
		/// </summary>
		public bool Biased
		{
			get {
				if(m_exception is not null) throw m_exception;
				return m_info!.State is
					TxState.Biased or
					TxState.RFOn;
			}
		}

		public TxState State
		{
			get {
				if(m_exception is not null) throw m_exception;
				return m_info!.State;
			}
		}

		/// <summary>
		/// Returns true if we are within the required power tolerance, or power control is off.
		/// </summary>
		public bool PowerOk
		{
			// With target 30 dBm, a reading of 29.4 dBm and a variance of 0.5 dB, the error is 0.6
			// dB, so the result is false. An uncalibrated reading is always false while
			// regulating.
			get {
				if(ToneOn && PowerControlEnabled)
				{
					return
						(Power_dBm is not null) &&
						Math.Abs(TargetPower_dBm - ((double)Power_dBm)) <= m_iqa.Configuration.Tx.PowerVariance_dB;
				}
				else
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Goes through the status getters, so it throws the stored exception while disconnected or
		/// faulted.
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}: {1:0.00} dBm, {2} ºC, {3}/{4} mV, ALM={5}, {6}",
				ID,
				Power_dBm,
				Temperature_degC,
				AttenuatorValue_mV,
				AttenuatorFeedback_mV,
				AlarmFlags,
				m_synth);
		}

		/// <summary>
		/// Accepts a frequency in either this transmitter's high or low band. With a sweep point,
		/// the frequency is written into the point under the synth's ID instead of tuning the synth
		/// now.
		/// </summary>
		internal void SetFrequency(double freq_kHz, SweepPoint? point = null)
		{
			if (m_iqa.Configuration.Tx.HighBand_kHz[m_id].Contains(freq_kHz) ||
				m_iqa.Configuration.Tx.LowBand_kHz[m_id].Contains(freq_kHz))
			{
				if(point is not null) {
					point.Frequency_kHz[Synth.ID] = freq_kHz;
				}
				else {
					Synth.SetFrequency(freq_kHz, true);
				}
			}
			else
			{
				throw new OutOfRangeException("Frequency out of range: " + freq_kHz.ToString() + " kHz.", freq_kHz);
			}
		}

		// Returns true on OK
		private byte m_setCache = 0;

		/// <summary>
		/// Runs one step of proportional power regulation and returns PowerOk. Any exception in the
		/// step is handled by ControlFail, which turns RF off and queues an error, and the method
		/// returns false. It is called once per status or sweep message.
		/// </summary>
		private bool PowerControl()
		{
			try {
				// With power control off or no tone there is nothing to regulate. The timer is
				// cleared, and when control is enabled the attenuator returns to the bottom of its
				// range, so the next tone-on starts from there.
				if(!PowerControlEnabled ||
					!ToneOn)
				{
					m_powerTimer.Reset();

					if(PowerControlEnabled && AttenuatorValue_mV != m_iqa.Configuration.Tx.AttenuatorRange_mV.Start)
					{
						AttenuatorValue_mV = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;
					}

					return true;
				}

				// Regulation needs a calibrated reading; this throw is caught below and shuts RF
				// off.
				if(Power_dBm is null) {
					throw new ArgumentNullException("Transmitter.Power_dBm", $"{ID} Power is not calibrated. Frequency: {Frequency_kHz}kHz");
				}

				// We check the cache number on the first iteration before updating the attenuator value.
				// This is designed to prevent the initial change in attenuation triggering the power control again,
				// and instead give the system a chance to settle
				if(m_updateControl ||
					(m_powerTimer.ElapsedMilliseconds >= m_iqa.Configuration.Tx.PowerDelay_ms &&
						Iqa.CacheUpdated(m_setCache, m_info!.CacheNumber, 3)))	// Wait for three changes in cache number.
				{
					m_updateControl = false;
					// Positive error means the power is below target.
					double errorDb = TargetPower_dBm - (double)Power_dBm;
					if(TargetBiasMode == BiasMode) {
						// With a dead zone of 0.2 dB, an error of 0.15 dB leaves the attenuator
						// alone. The settle timer is not restarted, so later messages keep
						// checking without a fresh settle wait.
						if(Math.Abs(errorDb) <= m_iqa.Configuration.Tx.PowerDeadZone_dB)	// Don't adjust if we are within the acceptable deadzone
						{
							return PowerOk;
						}

						double? attenuatorSlope = null;

						try {
							// A missing calibration key becomes a TxFirmwareException, which the
							// catch below turns into a control failure.
							attenuatorSlope =
								m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].GetSlope(
									Synth.Frequency_kHz,
									(double)Power_dBm,
									TargetPower_dBm,
									BiasMode);
						} catch (KeyNotFoundException kex) {
							m_iqa.Logger.LogError($"Transmitter {ID} failed to get slope from cal data. Port {m_iqa.TxPort}Freq: {Synth.Frequency_kHz}, Power: {(double)Power_dBm}, Target Power: {TargetPower_dBm}, BiasMode: {BiasMode}.", kex);
							throw new TxFirmwareException("Error reading calibration data", kex, m_id);
						}
						
						//Using calibrated slope only if not requested to use the theoretical.
						if ((attenuatorSlope == null) || (m_iqa.Configuration.Tx.UseCalAttenuatorSlope == false)) //if you found nothing, or not configured to use it: use default
						{
							attenuatorSlope = m_iqa.Configuration.Tx.AttenuatorSlope;
						}
						
						//Updating the value
						double newAttenuation = AttenuatorValue_mV + m_iqa.Configuration.Tx.PowerProportionalGain * (errorDb / attenuatorSlope!.Value);

						// The target cannot be reached when power is out of tolerance, the
						// attenuator already sits at the top of its range, and the step would not
						// lower it. The throw is caught below and turns RF off.
						if(!PowerOk &&
							AttenuatorValue_mV == m_iqa.Configuration.Tx.AttenuatorRange_mV.End &&
							newAttenuation >= AttenuatorValue_mV)
						{
							// We are out of range of the attenuator
							throw new TxFirmwareException("Unable to reach required power level", null, m_id);
						}

						AttenuatorValue_mV = newAttenuation;
					}
					else
					{
						// If we are in the wrong bias mode we have to turn the tone off and switch the level
						if(ToneOn) {
							ToneOn = false;
							throw new Exception("Cannot change bias modes whilst tone is on");
						}
						// With the tone already off, the target mode is applied here, and the
						// timer restart below gives the new bias time to settle.
						BiasMode = TargetBiasMode;
					}

					// Makes the next regular step wait PowerDelay_ms and three cache changes, so
					// it reads power measured after this adjustment.
					m_setCache = m_info!.CacheNumber;
					m_powerTimer.Restart();
				}
				return PowerOk;
			}catch(Exception e) {
				ControlFail(e, true);
				return false;
			}
		}

		/// <summary>
		/// Logs every failure. A ConnectionException stops there, because the client cannot be
		/// reached. Anything else turns the tone off and the attenuator to its minimum, records in
		/// the text whether that worked, and queues a CoreException when message is true.
		/// </summary>
		private void ControlFail(Exception e, bool message)
		{
			m_iqa.Logger.LogError($"Transmitter {ID} Power Control Fail.", e);
			if(e is ConnectionException) {
				return;
			}
			string errorStr = m_id.ToString() + " transmitter power control failure. ";
			try {
				ToneOn = false;
				AttenuatorValue_mV = m_iqa.Configuration.Tx.AttenuatorRange_mV.Start;
				errorStr += "RF turned off.";
			}catch{
				errorStr += "Failed to turn off RF.";
			}

			if(message) {
				m_iqa.MessageQueue.QueueApplicationMessage(new CoreException(errorStr, e));
			}
		}

		/// <summary>
		/// Handles core messages for this channel: full status, sweep points and firmware faults. A
		/// status replaces the old info and clears the stored exception. It then goes through power
		/// conversion, FET updates, the control step and alarm processing, in that order.
		/// </summary>
		private void OnL0CoreMessage(IMessage o)
		{
			if(o is TransmitterInfo info && info.ID == ID)
			{
				TransmitterInfo? oldInfo = m_info;
				m_info = info;
				m_exception = null;

				// During the 1000 ms after a bias change, a reported Biased is rewritten to
				// Biasing. The first message after the hold clears the flag and lets Biased
				// through, and ProcessAlarms sees that as a Biasing to Biased transition and
				// rescales its limits.
				if(m_biasChanging && Environment.TickCount - m_biasChangeTicks < 1000)
				{
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Waiting for bias change. State {m_info.State}. Delay {Environment.TickCount -  m_biasChangeTicks}");
					if(m_info.State == TxState.Biased) m_info.State = TxState.Biasing;
				}
				else if(m_biasChanging)
				{
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Bias change delay completed. Bias State: {m_info.State}");
					m_biasChanging = false;
				}

				lock(m_lock) {
					// Converts the raw reading with the port calibration at the synth frequency;
					// RawPower_mV reads the info just stored.
					m_info.Power_dBm = m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].GetPower_dBm(Frequency_kHz, RawPower_mV);
				}

				//HPA Frequency has no reason to be polled explicitly, but does have functionality already built in.
				m_info.Frequency_kHz = Frequency_kHz;

				//Missing OEM HPA Checks and no FETs on OEM HPA
				if (!m_iqa.Configuration.Tx.OemHpa)
				{
					// Update info for the fets
					foreach (FetInfo fetInfo in m_info.FET.Values)
					{
						// Each FET gets its part of this status and loses any stored exception.
						// With an OEM HPA the FETs are not updated.
						FET[fetInfo.ID].m_info = fetInfo;	// We have to modify one by one as they are readonly
						FET[fetInfo.ID].m_exception = null;
					}
				}

				// Update power control
				PowerControl();

				// Process alarms
				ProcessAlarms(oldInfo);
			}
			else if(o is SweepInfo sweepInfo && m_info is not null)
			{
				// In Sweep mode we are filling out more information within one message
				m_info.CacheNumber = sweepInfo.CacheNumber;
				// Sweep messages update the existing status in place, so a TransmitterInfo must
				// have arrived first. This path neither clears the stored exception nor processes
				// alarms.
				m_info.State = sweepInfo.TxState[ID];
				if(m_biasChanging && Environment.TickCount - m_biasChangeTicks < 1000)
				{
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Waiting for bias change. State {m_info.State}. Delay {Environment.TickCount -  m_biasChangeTicks}");
					if(m_info.State == TxState.Biased) m_info.State = TxState.Biasing;
				}
				else if(m_biasChanging)
				{
					m_iqa.Logger.LogDebug($"[Transmitter] {m_id} Bias change delay completed. Bias State: {m_info.State}");
					m_biasChanging = false;
				}
				m_info.AttenuatorValue_mV = sweepInfo.TxAttenuator_mV[ID];
				lock(m_lock) {
					m_info.Frequency_kHz = sweepInfo.Frequency_kHz[Synth.ID];
					m_info.RawPower_mV = sweepInfo.TxRawPower_mV[ID];
					m_info.Power_dBm = m_iqa.Calibration!.Port[m_iqa.TxPort].Tx[ID].GetPower_dBm(Frequency_kHz, RawPower_mV);
				}
				// Sweep results carry DUT power, which is the calibrated power minus the test port
				// cable loss.
				if(m_info.Power_dBm is not null) {
					sweepInfo.TxPower_dBm[ID] = (double)DutPower_dBm!;
				}else{
					sweepInfo.AlarmFlags |= SweepAlarmId.TxPowerNotCalibrated;
				}

				// PowerOk is sampled before this message's control step runs.
				sweepInfo.TxPowerOK[ID] = PowerOk;
				// A failed step has already turned RF off through ControlFail; the sweep point is
				// flagged as well.
				if(!PowerControl()) {
					sweepInfo.AlarmFlags |= SweepAlarmId.TxPowerOutOfRange;
				}
			}
			else if(o is TxFirmwareException tfe && tfe.ID == ID) {

				// A repeat of the stored exception is only marked handled. A new one is stored on
				// the transmitter and on every FET, so their status getters throw it until a later
				// TransmitterInfo clears it; only a non-OEM HPA clears the FET copies.
				if(tfe.Equals(m_exception))
				{
					tfe.Handled = true;
				}
				else
				{
					m_exception = tfe;
					foreach(FETID fet in FET.Keys)
					{
						FET[fet].m_exception = tfe;
					}
				}
				// Either way RF is turned off, and no further application message is queued.
				ControlFail(tfe, false);
			}
		}

		/// <summary>
		/// Scales a current limit range for a bias factor. A factor of 0 gives a fixed range of 0
		/// to 30. Otherwise, with k = 2.5 − factor (or 1 when the factor is exactly 1), Start
		/// becomes round((Start + comp) × factor / k) and End becomes round((End + comp) × factor ×
		/// k). A factor of 0.8 gives k = 1.7 and turns 100..200 into 47..272. Math.Round rounds
		/// halves to even.
		/// </summary>
		private void ModifyRange(Gardezo.Platform.Range range, double tempCompensation_mA, float biasFactor)
		{
			double rfFet2Ids = (biasFactor != 1.0f) ? (2.5 - biasFactor) : 1.0;

			if(biasFactor == 0.0f)
			{
				range.Start = 0.0;
				range.End = 30.0;
				return;
			}
			else {
				range.Start = Math.Round((range.Start + tempCompensation_mA) * biasFactor / rfFet2Ids);
				range.End = Math.Round((range.End + tempCompensation_mA) * biasFactor * rfFet2Ids);
			}
		}

		/// <summary>
		/// Derives the alarm flags for the new status, filters them, and turns the bits that
		/// changed into added or removed Alarm entries on m_info. It compares against oldInfo, so
		/// it must run after m_info has been replaced.
		/// </summary>
		private void ProcessAlarms(TransmitterInfo? oldInfo)
		{
			// OEM HPA
			bool OemHpa = m_iqa.Configuration.Tx.OemHpa;

			// With no previous status, a fresh TransmitterInfo for this ID serves as the previous
			// one.
			if(oldInfo is null) oldInfo = new(ID, 0);

			if (OemHpa == false)
			{
				// Limits are rebuilt from configuration on first use and on each Biasing to Biased
				// transition. The scaling below therefore always starts from the configured values
				// instead of compounding.
				if (m_alarmData is null ||
				(oldInfo.State == TxState.Biasing && m_info!.State == TxState.Biased))
				{
					// Create alarm data with which to use from the state machine.
					m_alarmData = new(m_iqa.Configuration.Tx.Alarms);
				}

				// If we are switching from biasing to biased then the temperature compensation has changed
				if (oldInfo.State == TxState.Biasing &&
				m_info!.State == TxState.Biased &&
				BiasFactors is not null)
				{
					// All four IDS ranges of every FET are rescaled by that FET's current bias
					// factor. BiasFactors may query the client here on first use.
					foreach (FETID fet in Enum.GetValues(typeof(FETID)))
					{
						double tempComp = 0.0;

						ModifyRange(m_alarmData.FET[fet].RFOnIDS1Range_mA, tempComp, BiasFactors[fet]);
						ModifyRange(m_alarmData.FET[fet].RFOnIDS2Range_mA, tempComp, BiasFactors[fet]);
						ModifyRange(m_alarmData.FET[fet].RFOffIDS1Range_mA, tempComp, BiasFactors[fet]);
						ModifyRange(m_alarmData.FET[fet].RFOffIDS2Range_mA, tempComp, BiasFactors[fet]);
					}
				}
			}

			TransmitterAlarmId alarms = TransmitterAlarmId.None;

			// These alarms are always triggered regardless of state
			alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Overheat);
			alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.I2cFault);

			// An OEM HPA passes these firmware flags through as reported.
			if(OemHpa == true) //Not immediately wanted in default protocol (both PAL and TOI), so saving as OemHPA-specific trigger
			{
				alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.OverCurrent);
				alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.FanFail);
			}

			if (OemHpa == false)
			{
				// RF Off ids2 alarms are always triggered in biased states
				if (m_info!.State != TxState.Off)
				{
					// Special case for over-current and fan fail which are always triggered
					// whenever they are reported by the firmware during biased states
					if ((m_info!.AlarmFlags & TransmitterAlarmId.OverCurrent) != 0 &&
					m_info.FET[FETID.PreAmp].IDS2_mA < m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.Start)
					{
						// On a non-OEM HPA, OverCurrent and FanFail are confirmed against the
						// PreAmp RF-off IDS2 range: OverCurrent only below its start, and FanFail
						// only above its end.
						alarms |= TransmitterAlarmId.OverCurrent;
					}
					if ((m_info!.AlarmFlags & TransmitterAlarmId.FanFail) != 0 &&
					m_info.FET[FETID.PreAmp].IDS2_mA > m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.End)
					{
						alarms |= TransmitterAlarmId.FanFail;
					}

					// The PreAmp ids2 cutoff alarm is a special alarm which is
					// triggered on any biased state
					alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Ids2CutoffPreAmp);

					// Low and high IDS2 flags from the firmware count only when the measured IDS2
					// is outside the RF-off range. With a range of 40 to 60 mA, a reported
					// Ids2LowAmpB at 45 mA is dropped.
					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2LowAmpB) != 0 &&
					m_info.FET[FETID.AmpB].IDS2_mA < m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.Start)
					{
						alarms |= TransmitterAlarmId.Ids2LowAmpB;
					}
					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2HighAmpB) != 0 &&
					m_info.FET[FETID.AmpB].IDS2_mA > m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.End)
					{
						alarms |= TransmitterAlarmId.Ids2HighAmpB;
					}

					// The Amp ids2 cutoff alarms are special alarms which are
					// triggered on any biased state
					alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Ids2CutoffAmpB);

					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2LowAmpC) != 0 &&
					m_info.FET[FETID.AmpC].IDS2_mA < m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.Start)
					{
						alarms |= TransmitterAlarmId.Ids2LowAmpC;
					}
					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2HighAmpC) != 0 &&
					m_info.FET[FETID.AmpC].IDS2_mA > m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.End)
					{
						alarms |= TransmitterAlarmId.Ids2HighAmpC;
					}

					// The Amp ids2 cutoff alarms are special alarms which are
					// triggered on any biased state
					alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Ids2CutoffAmpC);

					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2LowAmpD) != 0 &&
					m_info.FET[FETID.AmpD].IDS2_mA < m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.Start)
					{
						alarms |= TransmitterAlarmId.Ids2LowAmpD;
					}
					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2HighAmpD) != 0 &&
					m_info.FET[FETID.AmpD].IDS2_mA > m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.End)
					{
						alarms |= TransmitterAlarmId.Ids2HighAmpD;
					}

					// The Amp ids2 cutoff alarms are special alarms which are
					// triggered on any biased state
					alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Ids2CutoffAmpD);

					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2LowAmpE) != 0 &&
					m_info.FET[FETID.AmpE].IDS2_mA < m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.Start)
					{
						alarms |= TransmitterAlarmId.Ids2LowAmpE;
					}
					if ((m_info!.AlarmFlags & TransmitterAlarmId.Ids2HighAmpE) != 0 &&
					m_info.FET[FETID.AmpE].IDS2_mA > m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.End)
					{
						alarms |= TransmitterAlarmId.Ids2HighAmpE;
					}

					// The Amp ids2 cutoff alarms are special alarms which are
					// triggered on any biased state
					alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.Ids2CutoffAmpE);

					// The RF-on limits and pre-amp level apply only while the tone is on, and the
					// RF-off limits only in Biased. Biasing, including the hold after a bias
					// change, skips both sets.
					if (m_info.State == TxState.RFOn)
					{
						if (!m_alarmData!.PreAmpLevelRange_mV.Contains(m_info.PreAmpLevel_mV))
						{
							alarms |= TransmitterAlarmId.PreAmpLevel;
						}

						if (!m_alarmData!.FET[FETID.PreAmp].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds1PreAmp;
						}
						if (!m_alarmData!.FET[FETID.PreAmp].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds2PreAmp;
						}

						if (!m_alarmData!.FET[FETID.AmpB].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpB].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds1AmpB;
						}
						if (!m_alarmData!.FET[FETID.AmpB].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpB].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds2AmpB;
						}

						if (!m_alarmData!.FET[FETID.AmpC].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpC].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds1AmpC;
						}
						if (!m_alarmData!.FET[FETID.AmpC].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpC].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds2AmpC;
						}

						if (!m_alarmData!.FET[FETID.AmpD].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpD].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds1AmpD;
						}
						if (!m_alarmData!.FET[FETID.AmpD].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpD].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds2AmpD;
						}

						if (!m_alarmData!.FET[FETID.AmpE].RFOnIDS1Range_mA.Contains(m_info.FET[FETID.AmpE].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds1AmpE;
						}
						if (!m_alarmData!.FET[FETID.AmpE].RFOnIDS2Range_mA.Contains(m_info.FET[FETID.AmpE].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOnIds2AmpE;
						}
					}
					else if (m_info.State == TxState.Biased)
					{
						if (!m_alarmData!.FET[FETID.PreAmp].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds1PreAmp;
						}
						if (!m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.PreAmp].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds2PreAmp;
						}

						if (!m_alarmData!.FET[FETID.AmpB].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpB].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds1AmpB;
						}
						if (!m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpB].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds2AmpB;
						}

						if (!m_alarmData!.FET[FETID.AmpC].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpC].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds1AmpC;
						}
						if (!m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpC].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds2AmpC;
						}

						if (!m_alarmData!.FET[FETID.AmpD].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpD].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds1AmpD;
						}
						if (!m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpD].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds2AmpD;
						}

						if (!m_alarmData!.FET[FETID.AmpE].RFOffIDS1Range_mA.Contains(m_info.FET[FETID.AmpE].IDS1_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds1AmpE;
						}
						if (!m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.Contains(m_info.FET[FETID.AmpE].IDS2_mA))
						{
							alarms |= TransmitterAlarmId.RfOffIds2AmpE;
						}
					}

					// Pre-amp bias voltages are checked in every state except Off.
					if (!m_alarmData!.PreAmp1BiasRange_mV.Contains(m_info.PreAmp1Bias_mV))
					{
						alarms |= TransmitterAlarmId.PreAmp1Bias;
					}

					if (!m_alarmData!.PreAmp2BiasRange_mV.Contains(m_info.PreAmp2Bias_mV))
					{
						alarms |= TransmitterAlarmId.PreAmp2Bias;
					}
				}
			}

			// The derived flags pass through m_alarmFilter, and the filter's flags replace them
			// for reporting.
			m_alarmFilter.Filter((UInt64)alarms);
			alarms = (TransmitterAlarmId)m_alarmFilter.Flags;

			// Only change the alarm if there was a change and we haven't counted up to five
			alarms |= (m_info!.AlarmFlags & TransmitterAlarmId.InterlockOpen);
			// InterlockOpen is added after filtering, so it appears as soon as the firmware
			// reports it. When the result matches the previous flags, the previous entries are
			// reused and AlarmsChanged is false.
			if(alarms == oldInfo.AlarmFlags) {
				m_info.AlarmFlags = oldInfo.AlarmFlags;
				m_info.Alarms = oldInfo.Alarms;
				m_info.AlarmsChanged = false;
				return;
			}

			// Each bit set here is an alarm that appeared or cleared. If the old flags are
			// Overheat|I2cFault and the new ones Overheat|InterlockOpen, the difference is
			// I2cFault|InterlockOpen: I2cFault is removed and InterlockOpen added.
			TransmitterAlarmId flagsDiff = (alarms ^ oldInfo.AlarmFlags);

			// Starts from the previous entries. Add throws on a key already present, so the
			// previous Alarms keys must match the previous AlarmFlags bits.
			Dictionary<TransmitterAlarmId, Alarm> all = new(oldInfo.Alarms);
			bool changed = false;

			// Write an alarm message for the new alarms
			if (OemHpa == true)
			{
				if ((flagsDiff & TransmitterAlarmId.OverCurrent) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.OverCurrent) != 0)
					{
						// OEM HPA alarms carry no limits, so Alarm.Null is stored.
						all.Add(TransmitterAlarmId.OverCurrent, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.OverCurrent);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.FanFail) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.FanFail) != 0)
					{
						all.Add(TransmitterAlarmId.FanFail, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.FanFail);
					}
				}
			}
			else
			{
				if ((flagsDiff & TransmitterAlarmId.OverCurrent) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.OverCurrent) != 0)
					{
						// Non-OEM current alarms record the start and end of the relevant FET's
						// RF-off IDS2 range and the measured IDS2.
						all.Add(TransmitterAlarmId.OverCurrent, new(m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.OverCurrent);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.FanFail) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.FanFail) != 0)
					{
						all.Add(TransmitterAlarmId.FanFail, new(m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.FanFail);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2CutoffPreAmp) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2CutoffPreAmp) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2CutoffPreAmp, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2CutoffPreAmp);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2LowAmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2LowAmpB) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2LowAmpB, new(m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2LowAmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2HighAmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2HighAmpB) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2HighAmpB, new(m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2HighAmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2CutoffAmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2CutoffAmpB) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2CutoffAmpB, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2CutoffAmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2LowAmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2LowAmpC) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2LowAmpC, new(m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2LowAmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2HighAmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2HighAmpC) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2HighAmpC, new(m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2HighAmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2CutoffAmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2CutoffAmpC) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2CutoffAmpC, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2CutoffAmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2LowAmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2LowAmpD) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2LowAmpD, new(m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2LowAmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2HighAmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2HighAmpD) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2HighAmpD, new(m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2HighAmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2CutoffAmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2CutoffAmpD) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2CutoffAmpD, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2CutoffAmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2LowAmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2LowAmpE) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2LowAmpE, new(m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2LowAmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2HighAmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2HighAmpE) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2HighAmpE, new(m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2HighAmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.Ids2CutoffAmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.Ids2CutoffAmpE) != 0)
					{
						all.Add(TransmitterAlarmId.Ids2CutoffAmpE, Alarm.Null);
					}
					else
					{
						all.Remove(TransmitterAlarmId.Ids2CutoffAmpE);
					}
				}
			}

			// These three alarms are tracked for both HPA kinds.
			if ((flagsDiff & TransmitterAlarmId.Overheat) != 0)
			{
				changed = true;
				if ((alarms & TransmitterAlarmId.Overheat) != 0)
				{
					all.Add(TransmitterAlarmId.Overheat, Alarm.Null);
				}
				else
				{
					all.Remove(TransmitterAlarmId.Overheat);
				}
			}

			if ((flagsDiff & TransmitterAlarmId.I2cFault) != 0)
			{
				changed = true;
				if ((alarms & TransmitterAlarmId.I2cFault) != 0)
				{
					all.Add(TransmitterAlarmId.I2cFault, Alarm.Null);
				}
				else
				{
					all.Remove(TransmitterAlarmId.I2cFault);
				}
			}

			if ((flagsDiff & TransmitterAlarmId.InterlockOpen) != 0)
			{
				changed = true;
				if ((alarms & TransmitterAlarmId.InterlockOpen) != 0)
				{
					all.Add(TransmitterAlarmId.InterlockOpen, Alarm.Null);
				}
				else
				{
					all.Remove(TransmitterAlarmId.InterlockOpen);
				}
			}

			if(OemHpa == false)
			{
				// Each RF-on or RF-off current alarm stores the range it failed and the matching
				// IDS1 or IDS2 reading.
				if ((flagsDiff & TransmitterAlarmId.RfOnIds1PreAmp) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds1PreAmp) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds1PreAmp, new(m_alarmData!.FET[FETID.PreAmp].RFOnIDS1Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOnIDS1Range_mA.End, m_info.FET[FETID.PreAmp].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds1PreAmp);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds2PreAmp) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds2PreAmp) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds2PreAmp, new(m_alarmData!.FET[FETID.PreAmp].RFOnIDS2Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOnIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds2PreAmp);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds1AmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds1AmpB) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds1AmpB, new(m_alarmData!.FET[FETID.AmpB].RFOnIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpB].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds1AmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds2AmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds2AmpB) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds2AmpB, new(m_alarmData!.FET[FETID.AmpB].RFOnIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds2AmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds1AmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds1AmpC) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds1AmpC, new(m_alarmData!.FET[FETID.AmpC].RFOnIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpC].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds1AmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds2AmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds2AmpC) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds2AmpC, new(m_alarmData!.FET[FETID.AmpC].RFOnIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds2AmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds1AmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds1AmpD) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds1AmpD, new(m_alarmData!.FET[FETID.AmpD].RFOnIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpD].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds1AmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds2AmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds2AmpD) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds2AmpD, new(m_alarmData!.FET[FETID.AmpD].RFOnIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds2AmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds1AmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds1AmpE) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds1AmpE, new(m_alarmData!.FET[FETID.AmpE].RFOnIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOnIDS1Range_mA.End, m_info.FET[FETID.AmpE].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds1AmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOnIds2AmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOnIds2AmpE) != 0)
					{
						all.Add(TransmitterAlarmId.RfOnIds2AmpE, new(m_alarmData!.FET[FETID.AmpE].RFOnIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOnIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOnIds2AmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds1PreAmp) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds1PreAmp) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds1PreAmp, new(m_alarmData!.FET[FETID.PreAmp].RFOffIDS1Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOffIDS1Range_mA.End, m_info.FET[FETID.PreAmp].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds1PreAmp);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds2PreAmp) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds2PreAmp) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds2PreAmp, new(m_alarmData!.FET[FETID.PreAmp].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.PreAmp].RFOffIDS2Range_mA.End, m_info.FET[FETID.PreAmp].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds2PreAmp);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds1AmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds1AmpB) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds1AmpB, new(m_alarmData!.FET[FETID.AmpB].RFOffIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpB].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds1AmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds2AmpB) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds2AmpB) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds2AmpB, new(m_alarmData!.FET[FETID.AmpB].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpB].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpB].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds2AmpB);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds1AmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds1AmpC) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds1AmpC, new(m_alarmData!.FET[FETID.AmpC].RFOffIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpC].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds1AmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds2AmpC) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds2AmpC) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds2AmpC, new(m_alarmData!.FET[FETID.AmpC].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpC].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpC].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds2AmpC);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds1AmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds1AmpD) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds1AmpD, new(m_alarmData!.FET[FETID.AmpD].RFOffIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpD].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds1AmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds2AmpD) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds2AmpD) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds2AmpD, new(m_alarmData!.FET[FETID.AmpD].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpD].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpD].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds2AmpD);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds1AmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds1AmpE) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds1AmpE, new(m_alarmData!.FET[FETID.AmpE].RFOffIDS1Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOffIDS1Range_mA.End, m_info.FET[FETID.AmpE].IDS1_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds1AmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.RfOffIds2AmpE) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.RfOffIds2AmpE) != 0)
					{
						all.Add(TransmitterAlarmId.RfOffIds2AmpE, new(m_alarmData!.FET[FETID.AmpE].RFOffIDS2Range_mA.Start, m_alarmData.FET[FETID.AmpE].RFOffIDS2Range_mA.End, m_info.FET[FETID.AmpE].IDS2_mA));
					}
					else
					{
						all.Remove(TransmitterAlarmId.RfOffIds2AmpE);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.PreAmpLevel) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.PreAmpLevel) != 0)
					{
						all.Add(TransmitterAlarmId.PreAmpLevel, new(m_alarmData!.PreAmpLevelRange_mV.Start, m_alarmData.PreAmpLevelRange_mV.End, m_info.PreAmpLevel_mV));
					}
					else
					{
						all.Remove(TransmitterAlarmId.PreAmpLevel);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.PreAmp1Bias) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.PreAmp1Bias) != 0)
					{
						all.Add(TransmitterAlarmId.PreAmp1Bias, new(m_alarmData!.PreAmp1BiasRange_mV.Start, m_alarmData.PreAmp1BiasRange_mV.End, m_info.PreAmp1Bias_mV));
					}
					else
					{
						all.Remove(TransmitterAlarmId.PreAmp1Bias);
					}
				}

				if ((flagsDiff & TransmitterAlarmId.PreAmp2Bias) != 0)
				{
					changed = true;
					if ((alarms & TransmitterAlarmId.PreAmp2Bias) != 0)
					{
						all.Add(TransmitterAlarmId.PreAmp2Bias, new(m_alarmData!.PreAmp2BiasRange_mV.Start, m_alarmData.PreAmp2BiasRange_mV.End, m_info.PreAmp2Bias_mV));
					}
					else
					{
						all.Remove(TransmitterAlarmId.PreAmp2Bias);
					}
				}
			}
			// Publishes the new flags, a read-only dictionary over the new entries, and whether
			// any alarm appeared or cleared.
			m_info.AlarmFlags = alarms;
			m_info.Alarms = new(all);
			m_info.AlarmsChanged = changed;
		}

		/// <summary>
		/// Forwards this channel's TransmitterInfo from the application queue to Info subscribers.
		/// </summary>
		private void OnApplicationMessage(IMessage o)
		{
			if(o is TransmitterInfo info && info.ID == ID)
			{
				Info?.Invoke(this, info);
			}
		}

		/// <summary>
		/// On each open, the bias factor cache is cleared so the next read fetches from the device.
		/// The channel is then enabled at the synth's current frequency, and any failure is
		/// swallowed.
		/// </summary>
		private void OnOpened(Iqa iqa)
		{
			try {
				m_biasFactors = null;

				// Turn the transmitter on, ignore if it's not open
				m_oldFreq = Synth.Frequency_kHz;
				Enabled = true;
			}catch {
				//Don't flap
			}
		}

		/// <summary>
		/// Stores a ConnectionException carrying the close message on the transmitter and every
		/// FET, so their status getters throw it until fresh status clears it.
		/// </summary>
		private void OnClosed(Iqa iqa, ClosedInfo info)
		{
			m_exception = new ConnectionException(info.Message);

			foreach(FETID fet in Enum.GetValues(typeof(FETID)))
			{
				m_fets[fet].m_exception = m_exception;
			}
		}
	}
}
