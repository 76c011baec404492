/*
 * Drives the receive path of the instrument. It tunes the first LO so the wanted frequency sits
 * one intermediate frequency above or below it, and it picks the high or low band from the
 * configured ranges. It also converts reported raw power into calibrated dBm. Receiver status
 * reports from the core queue replace the cached ReceiverInfo, which then gets calibrated power,
 * attenuator hysteresis, settling handling and filtered bias alarms. Sweep reports reuse the
 * cached info and set alarm flags on the sweep point. ReceiverInfo messages arriving on the
 * application queue are raised through the Info event. Until the first report arrives, and again
 * after a close or a firmware error, the stored exception is rethrown by the status getters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore.Sweeping;

namespace Mirotix.IQACore
{
	public class Receiver
	{
		public delegate void InfoEventHandler(Receiver receiver, ReceiverInfo info);
        /// <summary>
        /// Chooses whether the intermediate frequency is added to or subtracted from the LO1
        /// frequency for a band.
        /// </summary>
        public enum Sign
        {
            Plus,
            Minus
        }

        /// <summary>
        /// 90 MHz offset between LO1 and the received frequency, applied with the configured band
        /// sign.
        /// </summary>
        public const uint INTERMEDIATE_FREQUENCY_kHz = 90000;

		/// <summary>
		/// Attenuator setpoints are clamped to this value, and automatic control switches only
		/// between 0 and this value.
		/// </summary>
		public const byte MAXIMUM_ATTENUATION_dB = 23;

		private IQA m_iqa;
        private object m_lock = new object();
        /// <summary>
        /// Latest receiver report, or null before the first one arrives. Status getters only read
        /// it after checking m_exception, which is cleared at the moment this field is assigned.
        /// </summary>
        private ReceiverInfo m_info;
		/// <summary>
		/// While non-null, every status getter throws this. It starts as a closed-connection error,
		/// is cleared by each ReceiverInfo, and is replaced on close or on a new firmware error.
		/// </summary>
		private Exception m_exception;

		private Synth m_lo1;
		private Synth m_lo2;
		
		private bool m_enabled;
		/// <summary>
		/// LO1 frequency saved when the receiver is disabled and restored on enable. OnOpened also
		/// loads it before enabling.
		/// </summary>
		private double m_oldFreq;

        private bool m_is10MHzOutEnabled;

        private double m_testPortCableLoss_dB;

		/// <summary>
		/// Last attenuation requested from the hardware, copied into each report as
		/// AttenuatorOutValue. The Attenuator_dB getter instead returns the reported
		/// AttenuatorValue.
		/// </summary>
		private byte m_attenuator_dB;
		private bool m_attControl = true;
        /// <summary>
        /// Runs from an automatic attenuator switch until the configured settling time passes.
        /// While it runs, reports are held or flagged.
        /// </summary>
        private Stopwatch m_attTimer = new Stopwatch();
        /// <summary>
        /// Power captured just before an automatic switch, reported in place of new readings while
        /// the attenuator settles.
        /// </summary>
        private double? m_powerCache;

        private bool m_highBand;

        /// <summary>
        /// Bias alarm flags pass through this filter on every report, so the published bias flags
        /// are its output rather than the latest raw check.
        /// </summary>
        private AlarmFilter m_alarmFilter = new AlarmFilter(3);

		internal Receiver(IQA iqa)
		{
			m_iqa = iqa;

            m_lo1 = new Synth(iqa, SynthID.RxLO1);
            m_lo2 = new Synth(iqa, SynthID.RxLO2);
            
            m_info = null;
			m_exception = new ConnectionException("Connection closed");

			// Handlers are attached once here and never removed, so report handling and open/close
			// handling work for the lifetime of the IQA.
			m_iqa.MessageQueue.L0CoreMessage += new MessageQueue.MessageEventHandler(OnL0CoreMessage);
			m_iqa.MessageQueue.ApplicationMessage += new MessageQueue.MessageEventHandler(OnApplicationMessage);
            m_iqa.Opened += new IQA.OpenedEventHandler(OnOpened);
            m_iqa.Closed += new IQA.ClosedEventHandler(OnClosed);
		}

		public IQA IQA { get { return m_iqa; } }
        public Synth LO1 { get { return m_lo1; } }
        public Synth LO2 { get { return m_lo2; } }

        /// <summary>
        /// Enabling turns LO1 on and retunes it to the saved frequency. Disabling saves the current
        /// frequency, parks LO1, then turns it off. The uint cast drops fractions, so 1805000.7 kHz
        /// is restored as 1805000.
        /// </summary>
        public bool Enabled
        {
            get { return m_enabled; }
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

                    // A failure to park is ignored so that LO1 is still disabled.
                    try
                    {
                        LO1.Frequency_kHz = (uint)m_iqa.Configuration.Rx.ParkFrequency_kHz;
                    }
                    catch
                    {
                    }

                    LO1.SetEnabled(false, false);
                }
            }
        }

        public bool Is10MHzOutEnabled
        {
            get
            {
                return m_is10MHzOutEnabled;
            }
            set
            {
                // When the instrument is open but the 10 MHz output is not switchable, the call
                // does nothing and the stored flag stays unchanged.
                if (m_iqa.IsOpen)
                {
                    if (m_iqa.Configuration.Rx.Switchable10MHz)
                    {
                        m_iqa.Client.Switch10MHz(value);
                        m_is10MHzOutEnabled = value;
                    }
                }
                else
                {
                    throw new Exception("Could not set 10MHz Out Enabled, iQA Client is not open");
                }
            }
        }

		public double RawPower
		{
			get
			{
				// A null m_exception also guarantees m_info is set, since both change together in
				// the report handler.
				if (m_exception != null)
					throw m_exception;

				// m_lock guards RawPower and Power_dBm, which the report handler writes under the
				// same lock.
				lock (m_lock)
				{
					return m_info.RawPower;
				}
			}
		}

		public DateTime TimeStamp { get { if (m_exception != null) throw m_exception; return m_info.TimeStamp; } }

		public double? Power_dBm
		{
			get
			{
				if (m_exception != null)
					throw m_exception;

				lock (m_lock)
				{
					return m_info.Power_dBm;
				}
			}
		}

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
                    m_testPortCableLoss_dB = value;
                    Console.WriteLine("Setting Rx TestPortCableLoss to {0}dB. ", value);
                }
            }
        }

		/// <summary>
		/// Adds the cable loss to measured power and stays null when power is uncalibrated. For
		/// example, -80 dBm with 1.5 dB loss gives -78.5 dBm.
		/// </summary>
		public double? DUTPower_dBm { get { return Power_dBm + TestPortCableLoss_dB; } }

        internal ReceiverAlarmID AlarmFlags
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.AlarmFlags;
            }
        }

        public ReadOnlyDictionary<ReceiverAlarmID, Alarm> Alarms
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.Alarms;
            }
        }

        internal bool AlarmsChanged
        {
            get
            {
                if (m_exception != null)
                    throw m_exception;

                return m_info.AlarmsChanged;
            }
        }

		public bool AttenuatorControlEnabled
		{
			get { return m_attControl; }
			set { m_attControl = value; }
		}

		public byte Attenuator_dB
		{
            get
            {
                if (m_exception != null)
                    throw m_exception;

                // Reported attenuator value, truncated to a byte.
                return (byte)m_info.AttenuatorValue;
            }
            set
            {
                if (m_iqa.IsOpen)
                {
                    // Values above the maximum are clamped, so 30 becomes 23 before being stored,
                    // written into the current report and sent.
                    value = (value > MAXIMUM_ATTENUATION_dB) ? MAXIMUM_ATTENUATION_dB : value;
                    m_attenuator_dB = value;

                    if (m_info != null)
                    {
                        m_info.AttenuatorOutValue = value;
                    }

                    m_iqa.Client.SetReceiverAttenuation(value);
                }
                else
                {
                    throw new Exception("Could not set Attenuator_dB, iQA Client is not open");
                }
			}
		}

		public bool HighBand
		{
			get
            {
                return m_highBand;
            }
            set
            {
                if (m_iqa.IsOpen)
                {
                    // The band command is always sent to the hardware, but HighBandChanged fires
                    // only when the stored value actually changes.
                    m_iqa.Client.SetReceiverBand(value);

                    if ( m_highBand != value )
                    {
                        m_highBand = value;

                        if ( HighBandChanged != null )
                        {
                            HighBandChanged(this, EventArgs.Empty);
                        }
                    }
                }
                else
                {
                    throw new Exception("Could not set receiver band switch, iQA Client is not open");
                }
			}
        }

		public event EventHandler HighBandChanged;

		public double Frequency_kHz
		{
			// For example, LO1 at 1800000 kHz with a Minus sign for the current band gives 1710000
			// kHz.
			get { return LO1.Frequency_kHz + GetIntermediateFrequency_kHz(); }
			set { SetFrequency(value, true); }
		}

		public double SetFrequency_kHz(Product product)
		{ 
			// Tunes to the product's receive frequency for the current Tx1 and Tx2 frequencies and
			// returns the value that was assigned.
			return ( this.Frequency_kHz =
				product.GetRxFrequency_kHz( m_iqa.Transmitter[TransmitterID.Tx1].Frequency_kHz,
											m_iqa.Transmitter[TransmitterID.Tx2].Frequency_kHz ));
		}

		/// <summary>
		/// True when any two of the three frequencies differ by exactly 180000 kHz, twice the IF.
		/// Exact double equality is used, so tone 1 at 1900000 and Rx at 1720000 match, but
		/// 1720000.5 does not.
		/// </summary>
		public bool IsSpurGenerated( double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
		{
			return
				( Math.Abs( tone1Freq_kHz - tone2Freq_kHz ) == 180000 ) || 
				( Math.Abs( rxFreq_kHz - tone1Freq_kHz ) == 180000 ) || 
				( Math.Abs( rxFreq_kHz - tone2Freq_kHz ) == 180000 );
		}

		public override string ToString()
		{
			// Reading Power_dBm throws while m_exception is set, so formatting fails in that state
			// too.
			return string.Format("{0:0.00} dBm, {1} kHz ({2}), {3}, {4}", Power_dBm, Frequency_kHz, (HighBand?"H":"L"), LO1, LO2);
		}

		/// <summary>
		/// Returns plus or minus 90000 using the sign configured for the band currently selected.
		/// Callers must therefore set the band before converting a frequency.
		/// </summary>
		private int GetIntermediateFrequency_kHz()
		{
			if (HighBand)
            {
				return ((m_iqa.Configuration.Rx.HighBandIFSign == Gardezo.IqaCore.Receiver.Sign.Plus) ? 1 : -1) * (int)Receiver.INTERMEDIATE_FREQUENCY_kHz;
            }
			else
            {
				return ((m_iqa.Configuration.Rx.LowBandIFSign == Gardezo.IqaCore.Receiver.Sign.Plus) ? 1 : -1) * (int)Receiver.INTERMEDIATE_FREQUENCY_kHz;
            }
		}
        /// <summary>
        /// Sweep form: LO1's target is recorded in the point instead of being sent to the
        /// synthesizer.
        /// </summary>
        internal void SetFrequency(double freq_kHz, SweepPoint point)
        {
            SetFrequency( freq_kHz, point, false );
        }

        internal  void SetFrequency(double freq_kHz, bool checkLock)
        {
            SetFrequency(freq_kHz, null, checkLock);
        }

        /// <summary>
        /// The high range is tested first, so a frequency in both ranges uses the high band. The
        /// band is switched before the IF is read so the right sign applies. For example, 1900000
        /// kHz in the high band with Plus gives LO1 1810000 kHz. Out-of-range input throws before
        /// anything changes, and a band switch on a closed instrument throws from HighBand.
        /// </summary>
        private void SetFrequency( double freq_kHz, SweepPoint point, bool checkLock )
        {
            if ( m_iqa.Configuration.Rx.HighBand_kHz.Contains(freq_kHz))
            {
                if (!HighBand)
                {
                    HighBand = true;
                }

                freq_kHz -= GetIntermediateFrequency_kHz();
            }
            else if ( m_iqa.Configuration.Rx.LowBand_kHz.Contains(freq_kHz))
            {
                if (HighBand)
                {
                    HighBand = false;
                }

                freq_kHz -= GetIntermediateFrequency_kHz();
            }
            else
            {
                throw new OutOfRangeException( "Frequency out of range: " + freq_kHz + " kHz.", freq_kHz);
            }

            if ( point != null )
            {
                // The sweep point stores per-synth frequencies keyed by synth ID, and the sweep
                // report handler reads the same key back.
                point.Frequency_kHz[ LO1.ID ] = freq_kHz;
            }
            else
            {
                LO1.SetFrequency(freq_kHz, checkLock);
            }
        }

		/// <summary>
		/// Switching uses hysteresis around AttSwitchPower_dBm. With -20 dBm and 2 dB hysteresis,
		/// full attenuation is applied above -18 and removed below -22, and nothing changes in
		/// between. It returns true only when a switch was commanded. Failures are queued as
		/// CoreException and return false.
		/// </summary>
		private bool AttenuatorControl(double? power_dBm)
		{
			try
			{
				if (this.AttenuatorControlEnabled && power_dBm != null && m_iqa.Configuration.Rx.AttenatorFitted)
				{
					// de-attenuate
					if (Attenuator_dB > 0)
					{
						// check for de-attenuation
						if (power_dBm < (m_iqa.Configuration.Rx.AttSwitchPower_dBm - m_iqa.Configuration.Rx.AttSwitchHyst_dBm))
						{
							Attenuator_dB = 0;
							return true;
						}
					}
					// attenuate
					else
					{
						// check for attenuation
						if (power_dBm > (m_iqa.Configuration.Rx.AttSwitchPower_dBm + m_iqa.Configuration.Rx.AttSwitchHyst_dBm))
						{
							Attenuator_dB = MAXIMUM_ATTENUATION_dB;
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_iqa.MessageQueue.QueueApplicationMessage(new CoreException("Receiver control failed.", ex));
			}

			return false;
		}

		private void OnL0CoreMessage(IMessage o)
		{
            if (o is ReceiverInfo)
            {
                // The previous report is kept for alarm change detection.
                ReceiverInfo oldInfo = m_info;
				
				m_info = o as ReceiverInfo;
                // Clearing the exception here lets the Attenuator_dB and RawPower getters used
                // below read the new report.
                m_exception = null;

                m_info.AttenuatorOutValue = m_attenuator_dB;

                try
                {
					// If LO1's frequency cannot be read, the report is logged and dropped, left
					// without calibrated power or alarm processing.
					m_info.Frequency_kHz = Frequency_kHz;
                }
                catch (SynthFirmwareException ex)
                {
                    m_iqa.Logger.Log("Receiver.OnL0CoreMessage(ReceiverInfo): caught synth exception: {0}", ex);
                    return;
                }

				lock (m_lock)
				{
                    // Calibration for the current Rx port maps frequency, reported attenuation and
                    // raw power to dBm, and may yield null.
                    m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetPower_dBm(m_info.Frequency_kHz, Attenuator_dB, RawPower);
				}

				// The attenuator decision uses this internal-power value rather than the
				// port-referred power.
				double? internalPower = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetInternalPower_dBm(m_info.Frequency_kHz, m_info.Power_dBm);

				// On a switch, the power from the report that triggered it is cached and settling
				// starts from zero.
				if (AttenuatorControl(internalPower)) 
				{
                    m_powerCache = m_info.Power_dBm;
                    m_attTimer.Restart();
				}

                // During settling, the cached power replaces the new reading and
                // AttenuatorChanging is flagged. Once the time has passed, the timer is stopped so
                // later reports skip this block.
                if (m_attTimer.IsRunning)
                {
                    if (m_attTimer.ElapsedMilliseconds < m_iqa.Configuration.Rx.AttSettlingTime_ms)
                    {
                        lock (m_lock)
                        {
                            m_info.Power_dBm = m_powerCache;
                        }

                        m_info.AlarmFlags |= ReceiverAlarmID.AttenuatorChanging;
                    }
                    else
                    {
                        m_attTimer.Stop();
                    }
                }

                // Runs after AttenuatorChanging may have been set, so ProcessAlarms keeps that
                // flag alongside the bias flags.
                ProcessAlarms(oldInfo);
            }
            else if (o is SweepInfo)
            {
                // Sweep reports are ignored until a ReceiverInfo has supplied m_info.
                if (m_info != null)
                {
                    SweepInfo sInfo = o as SweepInfo;

                    m_info.CacheNumber = sInfo.CacheNumber;

                    lock (m_lock)
                    {
                        m_info.RawPower = sInfo.RxRawPower;
                    }

                    // Derives the Rx frequency from the LO1 value stored in the sweep point, using
                    // the IF sign of the currently selected band.
                    sInfo.RxFrequency_kHz = sInfo.Frequency_kHz[LO1.ID] + GetIntermediateFrequency_kHz();
                    m_info.Frequency_kHz = sInfo.RxFrequency_kHz;

                    // The previous power is kept for the damping check at the end.
                    double? prevPowered_dBm = m_info.Power_dBm;

                    lock (m_lock)
                    {
                        m_info.Power_dBm = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetPower_dBm(m_info.Frequency_kHz, Attenuator_dB, RawPower);
                    }

                    // Uncalibrated power flags the point and returns, skipping attenuator control
                    // and the resampling check.
                    if (m_info.Power_dBm != null)
                    {
                        sInfo.RxPower_dBm = DUTPower_dBm.Value;
                    }
                    else
                    {
                        sInfo.AlarmFlags |= SweepAlarmID.RxPowerNotCalibrated;
                        return;
                    }

                    m_info.AttenuatorOutValue = m_attenuator_dB;
                    m_info.AttenuatorValue = sInfo.RxAttenuator_dB;

                    double? internalPower = m_iqa.Calibration.Port[m_iqa.RxPort].Rx.GetInternalPower_dBm(m_info.Frequency_kHz, m_info.Power_dBm);

                    // Unlike the status path, no power is cached here; the point is flagged as
                    // changing and returned while the attenuator settles.
                    if (AttenuatorControl(internalPower))
                    {
                        m_attTimer.Restart();
                    }

                    if (m_attTimer.IsRunning)
                    {
                        if ( m_attTimer.ElapsedMilliseconds < m_iqa.Configuration.Rx.AttSettlingTime_ms)
                        {
                            sInfo.AlarmFlags |= SweepAlarmID.RxAttenuatorChanging;
                            return;
                        }
                        else
                        {
                            m_attTimer.Stop();
                        }
                    }

                    // A jump larger than SweepDamping_dB from the previous reading flags the point
                    // for resampling. For example, -60 then -57 dBm with 2 dB damping is a 3 dB
                    // jump, so the point is flagged.
                    if ( prevPowered_dBm != null )
                        if (Math.Abs(m_info.Power_dBm.Value - prevPowered_dBm.Value) > m_iqa.Configuration.Rx.SweepDamping_dB)
                        {
                            sInfo.AlarmFlags |= SweepAlarmID.RxPowerResampling;
                            return;
                        }
               }
            }
			else if (o is RxFirmwareException)
			{
				RxFirmwareException e = o as RxFirmwareException;
				// A repeat of the stored firmware error is marked handled and not stored again. A
				// new one is stored, so getters throw until the next ReceiverInfo.
				if (e.Equals(m_exception))
				{
					e.Handled = true; 
					return;
				}
				m_exception = e;
			}
		}

        /// <summary>
        /// Only the four bias flags are recomputed. Other flags already set on m_info, such as
        /// AttenuatorChanging, are carried over unchanged.
        /// </summary>
        private void ProcessAlarms(ReceiverInfo oldInfo)
        {
            Configuration.RxAlarmData alarmData = m_iqa.Configuration.Rx.Alarms;

            // No previous state
            if (oldInfo == null)
                oldInfo = new ReceiverInfo(0);

            // Flags other than the bias alarms (AttenuatorChanging) are kept as set before.
            const ReceiverAlarmID biasIds = ReceiverAlarmID.Amp1ABias | ReceiverAlarmID.Amp1BBias | ReceiverAlarmID.Amp2ABias | ReceiverAlarmID.Amp2BBias;
            // Flags outside the bias set are kept so they can be merged back into the result.
            ReceiverAlarmID otherFlags = m_info.AlarmFlags & ~biasIds;
            ReceiverAlarmID flags = ReceiverAlarmID.None;

            // Check bias voltage alarms
            if (!alarmData.BiasVoltageRange_mV.Contains(m_info.Amp1ABias_mV))
                flags |= ReceiverAlarmID.Amp1ABias;
            if (!alarmData.BiasVoltageRange_mV.Contains(m_info.Amp1BBias_mV))
                flags |= ReceiverAlarmID.Amp1BBias;
            if (!alarmData.BiasVoltageRange_mV.Contains(m_info.Amp2ABias_mV))
                flags |= ReceiverAlarmID.Amp2ABias;
            if (!alarmData.BiasVoltageRange_mV.Contains(m_info.Amp2BBias_mV))
                flags |= ReceiverAlarmID.Amp2BBias;

            // Temporal filter
            m_alarmFilter.Filter((ulong)flags);
            // The filtered flags replace the raw check result for the comparison and for what is
            // stored.
            flags = (ReceiverAlarmID)m_alarmFilter.Flags;

            // Any change?
            if (flags != (oldInfo.AlarmFlags & biasIds))
            {
                // Expand dictionary copy
                Dictionary<ReceiverAlarmID, Alarm> alarms = new Dictionary<ReceiverAlarmID, Alarm>(oldInfo.Alarms);
                // An XOR with the old bias flags marks each bit that turned on or off. For
                // example, old Amp1ABias and new Amp2ABias marks both, so Amp1ABias is removed and
                // Amp2ABias added. Adding only when a bit turns on keeps Alarms in step with the
                // flags; Dictionary.Add would throw if the key were already present.
                bool flagsChanged = false;

                // Find out which flags changed
                long changedFlags = (long)flags ^ (long)(oldInfo.AlarmFlags & biasIds);

                // Manage Amp1ABias
                if ((changedFlags & (long)ReceiverAlarmID.Amp1ABias) != 0)
                {
                    flagsChanged = true;
                    // An Alarm records the allowed bias range and the measured voltage that fell
                    // outside it.
                    if ((flags & ReceiverAlarmID.Amp1ABias) != 0)
                        alarms.Add(ReceiverAlarmID.Amp1ABias, new Alarm(alarmData.BiasVoltageRange_mV.Start,
                            alarmData.BiasVoltageRange_mV.End, m_info.Amp1ABias_mV));
                    else
                        alarms.Remove(ReceiverAlarmID.Amp1ABias);
                }

                // Manage Amp1BBias
                if ((changedFlags & (long)ReceiverAlarmID.Amp1BBias) != 0)
                {
                    flagsChanged = true;
                    if ((flags & ReceiverAlarmID.Amp1BBias) != 0)
                        alarms.Add(ReceiverAlarmID.Amp1BBias, new Alarm(alarmData.BiasVoltageRange_mV.Start,
                            alarmData.BiasVoltageRange_mV.End, m_info.Amp1BBias_mV));
                    else
                        alarms.Remove(ReceiverAlarmID.Amp1BBias);
                }

                // Manage Amp2ABias
                if ((changedFlags & (long)ReceiverAlarmID.Amp2ABias) != 0)
                {
                    flagsChanged = true;
                    if ((flags & ReceiverAlarmID.Amp2ABias) != 0)
                        alarms.Add(ReceiverAlarmID.Amp2ABias, new Alarm(alarmData.BiasVoltageRange_mV.Start,
                            alarmData.BiasVoltageRange_mV.End, m_info.Amp2ABias_mV));
                    else
                        alarms.Remove(ReceiverAlarmID.Amp2ABias);
                }

                // Manage Amp2BBias
                if ((changedFlags & (long)ReceiverAlarmID.Amp2BBias) != 0)
                {
                    flagsChanged = true;
                    if ((flags & ReceiverAlarmID.Amp2BBias) != 0)
                        alarms.Add(ReceiverAlarmID.Amp2BBias, new Alarm(alarmData.BiasVoltageRange_mV.Start,
                            alarmData.BiasVoltageRange_mV.End, m_info.Amp2BBias_mV));
                    else
                        alarms.Remove(ReceiverAlarmID.Amp2BBias);
                }

                // Store new info to be sent up via OnApplicationMessage
                m_info.AlarmFlags = flags | otherFlags;
                // The edited copy is wrapped read-only, so the previous report's dictionary is
                // left untouched.
                m_info.Alarms = new ReadOnlyDictionary<ReceiverAlarmID, Alarm>(alarms);
                m_info.AlarmsChanged = flagsChanged;
            }
            else
            {
                // Take state from previous info
                m_info.AlarmFlags = flags | otherFlags;
                // With no bias change, the previous report's dictionary is shared rather than
                // copied.
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
            }
        }

		/// <summary>
		/// Raises Info only for ReceiverInfo messages; other message types are ignored.
		/// </summary>
		private void OnApplicationMessage( IMessage o)
		{
            if (o is ReceiverInfo)
            {
                if (Info != null)
                    Info(this, o as ReceiverInfo);
            }
		}

        /// <summary>
        /// Each step has its own try, so a failure in one does not stop the later steps.
        /// </summary>
        private void OnOpened(IQA iqa)
        {
            try
            {
                Attenuator_dB = MAXIMUM_ATTENUATION_dB;
            }
            catch
            {
            }

            try
            {
                // The band is chosen from the current Frequency_kHz, which itself depends on the
                // IF sign of the band already selected.
                HighBand = m_iqa.Configuration.Rx.HighBand_kHz.Contains(Frequency_kHz);
            }
            catch
            {
            }

            try
            {
                // Saving LO1's frequency first makes enabling retune to where LO1 already is
                // rather than to a stale value.
                m_oldFreq = LO1.Frequency_kHz;
                Enabled = true;
            }
            catch
            {
            }
        }
        
        private void OnClosed(IQA iqa, ClosedInfo info)
        {
            // After a close, status getters throw a ConnectionException carrying the close
            // message.
            m_exception = new ConnectionException(info.Message);
        }

        public event InfoEventHandler Info;
    }
}
