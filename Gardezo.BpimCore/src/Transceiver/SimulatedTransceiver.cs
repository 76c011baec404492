/*
 * Simulates a two-transmitter PIM transceiver with no hardware behind it. The constructor builds
 * the configuration, the calibration, two in-memory transmitters and a sweeper. Start opens the
 * sweeper, which starts its worker thread, and then starts a background thread that raises
 * PimUpdated about every 50 ms with a noise figure derived from the average transmitter power. The
 * sweeper's worker sleeps on an AutoResetEvent until StartSweep stores a Sweep and signals it. It
 * then raises Result events for PIM, multi-point or Rx sweeps until the sweep completes, StopSweep
 * clears m_running, or a newer sweep number appears. Both threads read the shared Tx dictionary,
 * and AvoidSpur returns ±100 kHz tone offsets that move a 180000 kHz spacing off its exact value.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.BpimCommon;
using static Gardezo.BpimCommon.MeasurementPoint;
using Gardezo.IqaCore;
using Gardezo.AisgLibrary;
using Gardezo.RtfCore;
using static Gardezo.RtfCore.Reflectometer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.BpimCore.Transceiver
{
	/// <summary>
	/// Implements ITransceiver with in-memory state and fixed values: Ranger is null, return-loss
	/// sweeps throw, and the power waits are fixed delays.
	/// </summary>
	public class SimulatedTransceiver : ITransceiver
	{
		/// <summary>
		/// Runs MeasurementEventGenerator; Start creates it, and Stop joins it with a bounded wait
		/// and then drops the reference.
		/// </summary>
		Thread m_measurementEventThread;

		private readonly LevelledLogger m_logger;
		/// <summary>
		/// Logs at Debug level to
		/// appDataPath/Logs/Transceiver/&lt;serial&gt;/&lt;serial&gt;_Core.txt. A failure while
		/// building the calibration is logged and leaves Calibration null instead of aborting
		/// construction; an exception from TransceiverConfiguration is not caught here.
		/// </summary>
		public SimulatedTransceiver(string serialNumber, string configuration, string calibration, string appDataPath)
		{
			SerialNumber = serialNumber;
			string logFileName = Path.Combine(appDataPath, "Logs", "Transceiver", SerialNumber, $"{SerialNumber}_Core.txt");
			m_logger = new LevelledLogger(SerialNumber, logFileName, NLog.LogLevel.Debug, true);

			Configuration = new TransceiverConfiguration(configuration);
			try
			{
				Calibration = new TransceiverCalibration(SerialNumber, calibration, Configuration);
				// With no calibration text the dates are filled in so the calibration is 30 days
				// old and due in 335 days, a span of 365 days from CalDate to DueDate.
				if (string.IsNullOrEmpty(calibration))
				{
					Calibration.CalDate = DateTime.Now.AddDays(-30);
					Calibration.DueDate = DateTime.Now.AddDays(335);
				}
			}
			catch (Exception ex)
			{
				Calibration = null;
				m_logger?.LogError("Error creating SimulatedTransceiver Calibration.", ex);
			}
			Alarms = new List<AlarmDefinition>();
			// Both transmitters start off, with a 43 dBm setpoint and a frequency of 0 kHz. The
			// sweeper and the measurement thread look up Tx1 and Tx2 directly, so both keys must
			// exist.
			Tx = new Dictionary<TransmitterID, ITransmitter>
			{
#pragma warning disable CA2214 // Do not call overridable methods in constructors
				{ TransmitterID.Tx1, new SimulatedTransmitter() },
				{ TransmitterID.Tx2, new SimulatedTransmitter() }
#pragma warning restore CA2214 // Do not call overridable methods in constructors
			};
			// The sweeper keeps this transceiver to read Tx state and the logger; its thread does
			// not run until Start calls Open.
			Sweeper = new SimulatedSweeper(this);
		}

		public event EventHandler<EventArgs<bool>> RfOnChanged;
		public event EventHandler<AlarmEventArgs> AlarmAdded;
		public event EventHandler<string> AlarmRemoved;
		public event EventHandler<EventArgs<Exception>> Exception;
		public event EventHandler<EventArgs<ClosedInfo>> Closed;
		public event EventHandler<EventArgs<string>> LinkedRangerChanged;
		public event ResultEventHandler RangerReturnLossResult;
		public event ProgressEventHandler RangerReturnLossProgress;
		public event EventHandler<StoppedEventArgs> RangerReturnLossStopped;
		public event EventHandler<PimUpdatedEventArgs> PimUpdated;

		/// <summary>
		/// Start sets this before the measurement thread starts, and Stop clears it. The loop tests
		/// it on every pass, so the thread exits after at most one 50 ms tick plus event handling.
		/// </summary>
		bool m_isOpen = false;
		/// <summary>
		/// Noise figure is -130 + 1.5 × the average DUT power + a random value in [0, 1). With both
		/// tones on at 43 dBm it is -130 + 64.5 = -65.5, plus up to 1. With both tones off each
		/// transmitter reports 25 dBm, which gives -92.5 to -91.5.
		/// </summary>
		void MeasurementEventGenerator()
		{
			Random rand = new Random();
			while (m_isOpen)
			{
				try
				{
					Thread.Sleep(50);
					double power_dBm = (Tx[TransmitterID.Tx1].DutPower_dBm.Value + Tx[TransmitterID.Tx2].DutPower_dBm.Value) / 2.0;
					double nf = -130 + (power_dBm * 1.5) + rand.NextDouble();
					Dictionary<TransmitterID, MeasurementTxData> txState = new Dictionary<TransmitterID, MeasurementTxData>();
					// Takes a snapshot of each transmitter for this point; Tx needs an entry for
					// every TransmitterID value, or the lookup throws, the error is logged and
					// this tick emits nothing.
					foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
					{
						txState[txId] = new MeasurementTxData(Tx[txId].On,
							Tx[txId].Frequency_kHz,
							Tx[txId].DutPower_dBm.Value,
							Tx[txId].DutPowerSetpoint_dBm,
							Tx[txId].Temperature_degC,
							Tx[txId].PowerOk);
					}
					// The timestamp is Environment.TickCount, milliseconds since system start.
					// Handlers run on this background thread.
					PimUpdated?.Invoke(this, new PimUpdatedEventArgs(Environment.TickCount, new MeasurementPoint(ReceiverFrequency_kHz, nf, txState)));
				}
				catch(Exception ex)
				{
					m_logger?.LogError("Error generating simulated PIM measurement.", ex);
				}
			}
		}

		public Dictionary<TransmitterID, ITransmitter> Tx { get; private set; }
		public ISweeper Sweeper { get; private set; }
		public TransceiverConfiguration Configuration { get; private set; }
		public TransceiverCalibration Calibration { get; set; }
		public string SerialNumber { get; private set; }
		public string FirmwareVersion => "0.1.2";
		public bool IsAceSupported => true;
		public string ReturnLossLogFileName => "";
		public bool LogEnabled { get; set; }
		public LevelledLogger Logger => m_logger;
		/// <summary>
		/// The simulator has no reflectometer, so callers must handle a null Ranger.
		/// </summary>
		public Ranger Ranger => null;
        public ModemPowerChannel AISGModemPower { 
			get => m_AISGModemPower;
			set => m_AISGModemPower = value;
		}
        public bool AISGModemOpened => true;
        public List<string> SupportedRtfModels => new List<string>() { "RTF-2000A", "RTF-2000B" };
        /// <summary>
        /// The setters discard their values, so the linked RTF serial and address keep these fixed
        /// values.
        /// </summary>
        public string LinkedRtfSerial { get => "SIMRTF2000A"; set { } }
        public string LinkedRtfIpAddress { get => ""; set { } }
        public string RangerModel => "RTF-2000B";
        public Ranger.State RangerStatus => Ranger.State.PowerOn;
        public bool IsOpen => m_isOpen;
        /// <summary>
        /// The measurement thread reads this on every tick; nothing in this class derives it from
        /// the transmitter frequencies.
        /// </summary>
        public double ReceiverFrequency_kHz { get; set; }
		public double RxTestPortCableLoss_dB { get; set; }
		public bool EnableFastRxPoll { get; set; }
		public bool RxAttennuatorControlEnabled { get; set; }
		public bool InterlockModuleFitted => true;
		/// <summary>
		/// A simulated transmitter's On is its CommandedOnState, and Tx is only assigned in the
		/// constructor, so RfOn and RfCommandedOn always agree here.
		/// </summary>
		public bool RfOn { get => Tx[TransmitterID.Tx1].On || Tx[TransmitterID.Tx2].On; }
		public bool RfCommandedOn { get => Tx[TransmitterID.Tx1].CommandedOnState || Tx[TransmitterID.Tx2].CommandedOnState; }
		public List<AlarmDefinition> Alarms { get; private set; }
        bool m_rxSynthsEnabled = true;
        bool m_txSynthsEnabled = true;

        public void EnableRxSynths(bool enabled)
        {
            m_rxSynthsEnabled = enabled;
        }
        public void EnableSynths(bool enabled)
        {
            m_rxSynthsEnabled = enabled;
            m_txSynthsEnabled = enabled;
        }
        /// <summary>
        /// Tests the transmitters' current Frequency_kHz. A spur is flagged when any two of the two
        /// tones and the receive frequency are exactly 180000 kHz apart. The test is exact double
        /// equality, so 180000.001 kHz apart is not flagged. Example: Tx1 at 900000 and Tx2 at
        /// 720000 is flagged.
        /// </summary>
        public bool IsSpurGenerated(double rxFreq_kHz)
        {
            return (Math.Abs(Tx[TransmitterID.Tx1].Frequency_kHz - Tx[TransmitterID.Tx2].Frequency_kHz) == 180000.0) ||
                   (Math.Abs(rxFreq_kHz - Tx[TransmitterID.Tx1].Frequency_kHz) == 180000.0) ||
                   (Math.Abs(rxFreq_kHz - Tx[TransmitterID.Tx2].Frequency_kHz) == 180000.0);

        }
        /// <summary>
        /// Applies the same exact 180000 kHz test to supplied frequencies, so AvoidSpur can test
        /// tone pairs without touching transmitter state.
        /// </summary>
        public bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
        {
            return (Math.Abs(tone1Freq_kHz - tone2Freq_kHz) == 180000.0) ||
                   (Math.Abs(rxFreq_kHz - tone1Freq_kHz) == 180000.0) ||
                   (Math.Abs(rxFreq_kHz - tone2Freq_kHz) == 180000.0);

        }
        /// <summary>
        /// Returns offsets in kHz to add to each tone, with zero meaning no change. Zeros are
        /// returned when there is no spur or when the product lies outside both Rx bands. Otherwise
        /// one tone moves by 100 kHz, and the sign is flipped if the move would leave that tone's
        /// Tx band. If the product then leaves its original Rx band, the offset is moved to the
        /// other tone. If the product still lies outside both Rx bands after that, the result falls
        /// back to zeros.
        /// </summary>
        public Dictionary<TransmitterID, double> AvoidSpur(double tone1Freq_kHz, double tone2Freq_kHz, Product imProduct)
        {
            double offset1_kHz = 0.0;
            double offset2_kHz = 0.0;
            bool tone1IsHigh = false;
            bool tone2IsHigh = false;
            // The product maps the tone pair to the receive frequency it lands on; the same
            // mapping is applied again to the offset tones below.
            double rxFreq_kHz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz, tone2Freq_kHz);

            if (!IsSpurGenerated(tone1Freq_kHz, tone2Freq_kHz, rxFreq_kHz))
            {
                m_logger?.LogDebug($"No {imProduct} spur generated at Tx: ({tone1Freq_kHz}, {tone2Freq_kHz}) Offsets set to 0");
                return new Dictionary<TransmitterID, double>
                {
                    { TransmitterID.Tx1, offset1_kHz },
                    { TransmitterID.Tx2, offset2_kHz }
                };
            }
            // A spur is only corrected when the receive product lies inside a configured receive
            // band.
            if (!Configuration.Rx.LowBand_kHz.Contains(rxFreq_kHz) && !Configuration.Rx.HighBand_kHz.Contains(rxFreq_kHz))
            {
                m_logger?.LogDebug($"Rx frequency {rxFreq_kHz} generated at Tx: ({tone1Freq_kHz}, {tone2Freq_kHz}) is not in band. Offsets set to 0");
                return new Dictionary<TransmitterID, double>
                {
                    { TransmitterID.Tx1, offset1_kHz },
                    { TransmitterID.Tx2, offset2_kHz }
                };
            }
            // The cases are checked in order and only the first match sets an offset. If the tones
            // are 180000 kHz apart, a low-side product moves Tx2 down 100 kHz and any other
            // product moves Tx1 up 100 kHz. If instead the receive frequency is 180000 kHz from
            // one tone, the other tone moves.
            if (Math.Abs(tone1Freq_kHz - tone2Freq_kHz) == 180000.0)
            {
                if (imProduct.Side == ProductSide.Low)
                {
                    offset2_kHz = -100.0;
                }
                else
                {
                    offset1_kHz = 100.0;
                }
            }
            else if (Math.Abs(rxFreq_kHz - tone1Freq_kHz) == 180000.0)
            {
                offset2_kHz = -100.0;
            }
            else if (Math.Abs(rxFreq_kHz - tone2Freq_kHz) == 180000.0)
            {
                offset1_kHz = 100.0;
            }
            // If Tx1's tone is in its low band but the shifted tone is not, the sign flips, so
            // +100 becomes -100 near the top edge of the band. A tone in neither band keeps its
            // offset and counts as low in the swap step.
            if (Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz))
            {
                if (!Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset1_kHz))
                {
                    offset1_kHz = -offset1_kHz;
                }
            }
            else if (Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz))
            {
                tone1IsHigh = true;
                if (!Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset1_kHz))
                {
                    offset1_kHz = -offset1_kHz;
                }
            }
            // Applies the same sign correction to Tx2 and records tone2IsHigh for the swap step.
            if (Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz))
            {
                if (!Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset2_kHz))
                {
                    offset2_kHz = -offset2_kHz;
                }
            }
            else if (Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz))
            {
                tone2IsHigh = true;
                if (!Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset2_kHz))
                {
                    offset2_kHz = -offset2_kHz;
                }
            }
            // Recomputes the product with both offsets; the swap below runs only if the product
            // has left the Rx band that held the original receive frequency.
            double newRxFreq_kHz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz + offset1_kHz, tone2Freq_kHz + offset2_kHz);
            if ((Configuration.Rx.LowBand_kHz.Contains(rxFreq_kHz) && !Configuration.Rx.LowBand_kHz.Contains(newRxFreq_kHz)) ||
                    (Configuration.Rx.HighBand_kHz.Contains(rxFreq_kHz) && !Configuration.Rx.HighBand_kHz.Contains(newRxFreq_kHz)))
            {
                m_logger?.LogDebug($"Offset results in Rx ({newRxFreq_kHz}) outside of band - ({Configuration.Rx.LowBand_kHz}). Switching Tx offsets");

                // Only the nonzero offset moves, and only if the other tone plus that same offset
                // stays in the band recorded for it; otherwise the offsets are unchanged. Example:
                // offset1 = +100 with Tx2 in its low band, and tone2 + 100 still in that band,
                // gives offset1 = 0 and offset2 = +100.
                if (offset1_kHz != 0)
                {
                    if ((tone2IsHigh && Configuration.Tx.HighBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset1_kHz)) ||
                        (!tone2IsHigh && Configuration.Tx.LowBand_kHz[TransmitterID.Tx2].Contains(tone2Freq_kHz + offset1_kHz)))
                    {
                        offset2_kHz = offset1_kHz;
                        offset1_kHz = 0;
                    }

                }
                else if (offset2_kHz != 0)
                {
                    if ((tone1IsHigh && Configuration.Tx.HighBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset2_kHz)) ||
                        (!tone1IsHigh && Configuration.Tx.LowBand_kHz[TransmitterID.Tx1].Contains(tone1Freq_kHz + offset2_kHz)))
                    {
                        offset1_kHz = offset2_kHz;
                        offset2_kHz = 0;
                    }
                }
                // Checks the product against both bands. Landing in the other Rx band is accepted;
                // landing outside both resets the offsets to zero.
                newRxFreq_kHz = imProduct.GetRxFrequency_kHz(tone1Freq_kHz + offset1_kHz, tone2Freq_kHz + offset2_kHz);
                if (!Configuration.Rx.LowBand_kHz.Contains(newRxFreq_kHz) && !Configuration.Rx.HighBand_kHz.Contains(newRxFreq_kHz))
                {
                    m_logger?.LogWarning($"Spur avoidance unsuccessful. Corrected Rx frequency ({newRxFreq_kHz}kHz) is outside of the available bands");
                    offset1_kHz = 0;
                    offset2_kHz = 0;
                }
            }
            return new Dictionary<TransmitterID, double>
            {
                { TransmitterID.Tx1, offset1_kHz },
                { TransmitterID.Tx2, offset2_kHz }
            };
        }

        /// <summary>
        /// Sets HpaOn on both transmitters, iterating over a copied list, then blocks the calling
        /// thread for one second. Enabled and the tone state are left unchanged.
        /// </summary>
        public void PowerAndBiasTransmitters()
		{
			foreach(var tx in Tx.ToList())
				tx.Value.HpaOn = true;
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Both waits are fixed one-second delays that do not read transmitter state. The PowerOk
		/// flag set by SetToneOn also rises about one second after the call.
		/// </summary>
		public Task WaitForTonesOff()
		{
			return Task.Delay(1000);
		}

		public Task WaitForPowerOk()
		{
			return Task.Delay(1000);
		}

		public bool CheckingPower 
		{
			get => m_CheckingPower;
			set => m_CheckingPower = value; 
		}

		bool m_CheckingPower = false;

		/// <summary>
		/// The base implementation always reports false; the method is virtual, so a subclass can
		/// override it.
		/// </summary>
		public virtual bool CheckTransceiverPower() { return false; }

		/// <summary>
		/// Opens the sweeper, which starts its thread, and sets m_isOpen before starting the
		/// measurement thread. The measurement loop exits at once if m_isOpen is still false when
		/// it starts.
		/// </summary>
		public void Start()
		{
			Thread.Sleep(100);
			(Sweeper as SimulatedSweeper).Open();
			m_isOpen = true;
			// A background thread, so it does not keep the process alive.
			m_measurementEventThread = new Thread(MeasurementEventGenerator)
			{
				IsBackground = true,
				Name = "SimulatedMeasurementEventThread",
			};
			m_measurementEventThread.Start();
		}
        /// <summary>
        /// Always throws, because the simulator provides no reflectometer.
        /// </summary>
        public void StartReturnLossSweep(Gardezo.Platform.Range freqRange_kHz, double range_m, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny)
        {
            throw new NotImplementedException("Unable to perform Return Loss sweep. RTF is not available in simulator");
        }

        /// <summary>
        /// Closes the sweeper first, which stops any sweep and ends its worker, then clears
        /// m_isOpen so the measurement loop exits. The joins wait at most 100 ms here and 200 ms in
        /// Close. A thread still inside a handler can outlive the call, but as a background thread
        /// it does not block process exit.
        /// </summary>
        public void Stop()
        {
            Thread.Sleep(100);
            (Sweeper as SimulatedSweeper).Close();
            m_isOpen = false;

            if (m_measurementEventThread != null)
            {
                m_measurementEventThread.Join(100);
                m_measurementEventThread = null;
            }
        }

        /// <summary>
        /// Has nothing to stop, since StartReturnLossSweep never starts a sweep.
        /// </summary>
        public void StopReturnLossSweep()
        {
        }

        /// <summary>
        /// Holds the value behind AISGModemPower; it starts at Short and changes only through the
        /// setter.
        /// </summary>
        ModemPowerChannel m_AISGModemPower = ModemPowerChannel.Short;
		/// <summary>
		/// Holds transmitter state in memory. Tone on and off take effect at once. PowerOk becomes
		/// true about one second after any SetToneOn call. DutPower_dBm is the setpoint when the
		/// tone is on and 25 dBm when it is off.
		/// </summary>
		protected class SimulatedTransmitter : ITransmitter
		{
			bool m_commandedOnState;
			bool m_powerOk;
			double m_setFrequency_kHz;

			public SimulatedTransmitter()
			{
				Enabled = false;
				HpaOn = false;
				m_commandedOnState = false;
				DutPowerSetpoint_dBm = 43.0;
				TestPortCableLoss_dB = 0.0;
				Frequency_kHz = 0.0;
			}

			public event EventHandler<EventArgs<TxState>> StateChanged;
			public TxState State
			{
				// On takes precedence: the state is RFOn whenever the tone is on, whatever Enabled
				// is, Biased when only Enabled is set, and Off otherwise.
				get => On ? TxState.RFOn : Enabled ? TxState.Biased : TxState.Off;
			}

			public void SetTargetPower(double dutTargetPower_dBm, double cableLoss_dB)
			{
				DutPowerSetpoint_dBm = dutTargetPower_dBm;
				TestPortCableLoss_dB = cableLoss_dB;
			}

			public bool On => m_commandedOnState;

			/// <summary>
			/// Clears PowerOk, then a thread-pool task sets it true after 1000 ms, whether toneOn
			/// is true or false.
			/// </summary>
			public void SetToneOn(bool toneOn)
			{
				m_commandedOnState = toneOn;
				m_powerOk = false;
				Task.Run(async () => 
				{ 
					await Task.Delay(1000);
					m_powerOk = true;
				});

			}

			public bool CommandedOnState => m_commandedOnState;

			public bool Enabled { get; set; }

			public bool Biased => true;

			/// <summary>
			/// Returns the first calibration mode strictly greater than the setpoint, or 0 when
			/// there is none. A 43 dBm setpoint fails 30 and matches 100, a 25 dBm setpoint gives
			/// 30, and a setpoint of 100 or more gives 0.
			/// </summary>
			public int BiasMode
			{
				get
				{
					foreach (int mode in CalibrationBiasModes)
					{
						if (DutPowerSetpoint_dBm < mode)
						{
							return mode;
						}
					}
					return 0;
				}
			}
			/// <summary>
			/// Builds a new list on each access; the order matters because BiasMode takes the first
			/// match.
			/// </summary>
			public List<int> CalibrationBiasModes => new List<int> { 30, 100 };
            public bool HpaOn { get; set; }

			public double DutPowerSetpoint_dBm { get; private set; }

			public double TestPortCableLoss_dB { get; private set; }

			/// <summary>
			/// The setter stores the value plus the current SpurAvoidanceOffset_kHz and the getter
			/// subtracts it, so a read returns what was written while the offset is unchanged. With
			/// offset 100, setting 900000 stores 900100 and reads back 900000. If the offset then
			/// changes to 50, the read becomes 900050.
			/// </summary>
			public double Frequency_kHz
			{
				get => m_setFrequency_kHz - SpurAvoidanceOffset_kHz;
				set => m_setFrequency_kHz = value + SpurAvoidanceOffset_kHz;
			}

			public double SpurAvoidanceOffset_kHz { get; set; }

			/// <summary>
			/// Stores frequency_kHz as given, without adding the offset, so Frequency_kHz then
			/// reads frequency_kHz minus the offset. Example: (900000, 100) reads back as 899900.
			/// </summary>
			public void SetFrequencyWithSpurAvoidance(double frequency_kHz, double spurAvoidanceOffset_kHz)
			{
				m_setFrequency_kHz = frequency_kHz;
				SpurAvoidanceOffset_kHz = spurAvoidanceOffset_kHz;
			}

			/// <summary>
			/// Never null in this class, which the .Value reads elsewhere in this file rely on. The
			/// 25 dBm reported when off still feeds the noise-figure formulas.
			/// </summary>
			public double? DutPower_dBm
			{
				get => On ? DutPowerSetpoint_dBm : 25.0;
			}

			public bool PowerOk => m_powerOk;

			public bool OnAndPowerOk => On && PowerOk;

			public double Temperature_degC
			{
				get => 25.0;
			}
		}

		/// <summary>
		/// Runs one background worker that serves one sweep per signal. StartSweep and StopSweep
		/// change m_sweepNumber, m_sweep and m_running under m_lock. The worker takes a snapshot of
		/// the number and the sweep under the lock, then checks m_running and m_sweepNumber between
		/// points. Result events are raised on the worker thread.
		/// </summary>
		protected class SimulatedSweeper : ISweeper
		{
			Thread m_sweepEventThread;
			/// <summary>
			/// Each Set releases one WaitOne. A Set with no thread waiting stays signalled until
			/// the next wait, so several Sets before a wait lead to a single pass.
			/// </summary>
			readonly AutoResetEvent m_sweepWait;
			readonly SimulatedTransceiver m_transceiver;

			bool m_running = false;
			public bool Running => m_running;

			/// <summary>
			/// StartSweep increments this for each sweep it accepts. The worker compares its
			/// snapshot with the current value, so a newer sweep ends the running one.
			/// </summary>
			int m_sweepNumber = 0;
			public int SweepNumber => m_sweepNumber;

			public string LogFileName => "";

			/// <summary>
			/// Holds the current sweep; StopSweep sets it to null, which the worker treats as
			/// having no sweep.
			/// </summary>
			Sweep m_sweep = null;

			private readonly object m_lock = new object();

			/// <summary>
			/// True between Open and Close. Close clears it and then signals the event, so the
			/// waiting worker wakes and exits.
			/// </summary>
			bool m_open = false;
			public DtpCalibration DtpCalibration => new DtpCalibration();
			public event EventHandler<SweepEventArgs> Result;
			public event EventHandler<DtpSweepEventArgs> DtpResult;
			public event EventHandler<DtpCalibrationEventArgs> DtpCalibrationResult;
			public event EventHandler<EventArgs<Measurement>> MeasurementChanged;


			public SimulatedSweeper(SimulatedTransceiver transceiver)
			{
				m_transceiver = transceiver;
				m_sweepWait = new AutoResetEvent(false);
			}

			/// <summary>
			/// Each StartSweep Set wakes one pass. m_running, cleared by StopSweep or by the sweep
			/// itself, or a newer StartSweep ends the inner loops, and m_open ends the thread.
			/// </summary>
			void SweepEventGenerator()
			{
				Random rand = new Random();
				while (m_open)
				{
					// Blocks until StartSweep or Close sets the event. Close clears m_open first,
					// so the check below exits instead of running a sweep.
					m_sweepWait.WaitOne();
					if (!m_open)
						break;
					int sweepNumber;
					Sweep sweep;
					// Reads both values under the lock, so a concurrent StartSweep cannot pair one
					// sweep's number with another sweep's object.
					lock (m_lock)
					{
						sweepNumber = m_sweepNumber;
						sweep = m_sweep;
					}
					if (sweep is PimSweep)
					{
						PimSweep pimSweep = sweep as PimSweep;
						m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] Creating PIM sweep: {pimSweep}");
						// The transmitter not being swept stays at TxFixed_kHz. Tx1 sweeps up from
						// the start of TxRange and Tx2 sweeps down from its end, matching the sign
						// of the step below.
						var fixedTxId = pimSweep.TxSweepID == TransmitterID.Tx1 ? TransmitterID.Tx2 : TransmitterID.Tx1;
						var fixedTxFreq = pimSweep.TxFixed_kHz;
						var sweptTxFreq = pimSweep.TxSweepID == TransmitterID.Tx1 ? pimSweep.TxRange_kHz.Start : pimSweep.TxRange_kHz.End;
						var finished = false;
						var txFreqs_kHz_in = new Dictionary<TransmitterID, double>() { { pimSweep.TxSweepID, sweptTxFreq }, { fixedTxId, fixedTxFreq } };
						// Powers are read once at the start and reused for every point, while the
						// noise figure below reads the current power at each point.
						var txPowers_dBm =  new Dictionary<TransmitterID, double>() { { TransmitterID.Tx1, m_transceiver.Tx[TransmitterID.Tx1].DutPower_dBm.Value },
							{ TransmitterID.Tx2, m_transceiver.Tx[TransmitterID.Tx2].DutPower_dBm.Value } };
						m_transceiver.Tx[fixedTxId].Frequency_kHz = fixedTxFreq;
						m_transceiver.Tx[pimSweep.TxSweepID].Frequency_kHz = sweptTxFreq;
						double rxFreq_kHz = pimSweep.Measurement.Product.GetRxFrequency_kHz(txFreqs_kHz_in[TransmitterID.Tx1], txFreqs_kHz_in[TransmitterID.Tx2]);
						int pointIndex = 1;
						try
						{
							while (m_running && sweepNumber == m_sweepNumber)
							{
								m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] PIM Sweep point: {txFreqs_kHz_in[TransmitterID.Tx1]}, {txFreqs_kHz_in[TransmitterID.Tx2]}, {rxFreq_kHz}");
								Thread.Sleep(100);
								// Progress uses a 1-based point index, so the nth point reports n
								// / PointCount × 100; with 10 points, the third reports 30%.
								var progPC = ((double)pointIndex / pimSweep.PointCount) * 100.0;
								double power = (m_transceiver.Tx[TransmitterID.Tx1].DutPower_dBm.Value + m_transceiver.Tx[TransmitterID.Tx2].DutPower_dBm.Value) / 2.0;
								double nf = -130 + (power * 1.5) + rand.NextDouble();
								// Steps first, then tests: a point is reported as unfinished only
								// if the next frequency is still in range. The last in-range point
								// is sent with finished = true and the loop stops. For an
								// inclusive range 900000–900200, step 100, sweeping Tx1: 900000
								// and 900100 are unfinished and 900200 is finished.
								sweptTxFreq = pimSweep.TxSweepID == TransmitterID.Tx1 ? sweptTxFreq + pimSweep.TxStep_kHz : sweptTxFreq - pimSweep.TxStep_kHz;
								if (pimSweep.TxRange_kHz.Contains(sweptTxFreq))
								{
									Result?.Invoke(this, new PimSweepEventArgs(sweepNumber, progPC,  finished, rxFreq_kHz, nf, 0.0, txPowers_dBm, txFreqs_kHz_in));
								}
								else
								{
									finished = true;
									m_transceiver.Logger?.LogDebug( "PIM Sweep is finished.");
									m_running = false;
									Result?.Invoke(this, new PimSweepEventArgs(sweepNumber, progPC, finished, rxFreq_kHz, nf, 0.0, txPowers_dBm, txFreqs_kHz_in));
									break;
								}

                                txFreqs_kHz_in[pimSweep.TxSweepID] = sweptTxFreq;
                                m_transceiver.Tx[pimSweep.TxSweepID].Frequency_kHz = sweptTxFreq;
                                rxFreq_kHz = pimSweep.Measurement.Product.GetRxFrequency_kHz(txFreqs_kHz_in[TransmitterID.Tx1], txFreqs_kHz_in[TransmitterID.Tx2]);
                                pointIndex +=1;
							}
						}
						catch (Exception ex)
						{
							m_transceiver.Logger?.LogError($"[SimualtedSweeper] Exception: ", ex);
						}
						m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] PIM Sweep finished: {pimSweep}");
					}
					else if (sweep is MultiSweep)
					{
						MultiSweep multiSweep = sweep as MultiSweep;
						try
						{
							double progPC = 0.0;
							bool finished = false;
							// An empty Points_kHz throws here, and the catch below logs it and
							// abandons the sweep.
							double rxFreq_kHz = multiSweep.Points_kHz[0];
							double nf = -130;
							double power = 0;
							int pointCount = 0;
							Dictionary<TransmitterID, double> txPowers_dBm = new Dictionary<TransmitterID, double>() { { TransmitterID.Tx1, m_transceiver.Tx[TransmitterID.Tx1].DutPower_dBm.Value },
							{ TransmitterID.Tx2, m_transceiver.Tx[TransmitterID.Tx2].DutPower_dBm.Value } };
							Dictionary<TransmitterID, double> txFreqs = new Dictionary<TransmitterID, double>() {{TransmitterID.Tx1, multiSweep.Tx1Freq_kHz},
							 {TransmitterID.Tx2, multiSweep.Tx2Freq_kHz}};
							// StopSweep or a newer StartSweep ends the MultiSweep at the next point.
							// It reports finished only on the last point of the last repetition.
							for (int rep = 0; rep < multiSweep.Repetitions && m_running && sweepNumber == m_sweepNumber; rep++)
							{
								pointCount = 0;
								foreach (double freq in multiSweep.Points_kHz)
								{
									if (!m_running || sweepNumber != m_sweepNumber)
										break;
									power = (m_transceiver.Tx[TransmitterID.Tx1].DutPower_dBm.Value + m_transceiver.Tx[TransmitterID.Tx2].DutPower_dBm.Value) / 2.0;
									nf = -130.0 + (power * 1.5) + rand.NextDouble();
									// Progress restarts each repetition: point k (counted from 0)
									// of N reports (k+1)/N × 100, so N = 4 gives 25, 50, 75 and
									// 100. Measurements is indexed by the point's position and
									// needs an entry for every point.
									progPC = ((double)(pointCount + 1) / multiSweep.PointCount) * 100;
									finished = (rep + 1 == multiSweep.Repetitions && pointCount + 1 == multiSweep.PointCount);
									if (finished)
										m_running = false;
									// Reports the current m_sweepNumber, while the PIM and Rx
									// sweeps report the number taken at the start of the pass.
									Result?.Invoke(this, new MultiSweepEventArgs(m_sweepNumber, progPC, finished, pointCount, multiSweep.Measurements[pointCount],
										freq, nf, 0.0, txPowers_dBm, txFreqs));
									pointCount++;
									Thread.Sleep(50);//simulate the time it takes to measure the point
								}
								// Each point takes 50 ms and each repetition adds another 50 ms,
								// so 3 points × 2 repetitions take about 400 ms.
								Thread.Sleep(50);
							}
						}
						catch (Exception ex)
						{
							m_transceiver.Logger?.LogError("MultiSweep Exception.", ex);
						}
					}
					else if (sweep is RxSweep)
					{
                        RxSweep rxSweep = sweep as RxSweep;
                        m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] Creating Rx sweep: {rxSweep}");
                        var finished = false;
                        // Starts at the start of RxRange and steps upward. As in the PIM sweep, a
                        // point is unfinished only if the next step stays in range, and the last
                        // in-range point carries finished = true. The noise figure is -130 plus a
                        // value in [0, 2) and does not depend on transmitter power.
                        double rxFreq = rxSweep.RxRange_kHz.Start;
                        int pointIndex = 1;
                        try
                        {
							while (m_running && sweepNumber == m_sweepNumber)
							{
								m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] Rx Sweep point: {rxFreq}");
								Thread.Sleep(100);
								var progPC = ((double)pointIndex / rxSweep.PointCount) * 100.0;
								double nf = -130.0 + rand.NextDouble() * 2.0;
								if (rxSweep.RxRange_kHz.Contains(rxFreq + rxSweep.RxStep_kHz))
								{
									Result?.Invoke(this, new RxSweepEventArgs(sweepNumber, progPC, finished, rxFreq, nf, 0.0));
								}
								else
								{
									finished = true;
									m_transceiver.Logger?.LogDebug("Rx Sweep is finished.");
									m_running = false;
									Result?.Invoke(this, new RxSweepEventArgs(sweepNumber, progPC, finished, rxFreq, nf, 0.0));
									break;
								}
								rxFreq += rxSweep.RxStep_kHz;
								pointIndex +=1;
							}
						}
						catch (Exception ex)
						{
							m_transceiver.Logger?.LogError($"[SimualtedSweeper] Exception: ", ex);
						}
						m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] Rx Sweep finished: {rxSweep}");
					}
					else
					{
						m_sweep = null;
						m_running = false;
					}
				}
			}
			public void StartDtpCalibration(DtpSweep dtpSweep)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Rejects the sweep with a warning while another is running. If either tone is on, it
			/// polls both transmitters' PowerOk every 100 ms while holding the lock. It throws when
			/// the check still fails after 22 sleeps, about 2.2 s. The throw leaves m_running false
			/// and the event unsignalled, so no sweep runs.
			/// </summary>
			public void StartSweep(Sweep sweep)
			{
				lock (m_lock)
				{
					if (m_running)
					{
						m_transceiver.Logger?.LogWarning("Cannot start sweep. Sweep is already in progress");
						return;
					}
					m_sweepNumber++;
					m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] Starting Sweep {m_sweepNumber}");
					m_sweep = sweep;
					if (m_transceiver.Tx[TransmitterID.Tx1].On || m_transceiver.Tx[TransmitterID.Tx2].On)
					{
						int iterations = 0;
						while (!m_transceiver.Tx[TransmitterID.Tx1].PowerOk || !m_transceiver.Tx[TransmitterID.Tx2].PowerOk)
						{
							Thread.Sleep(100);
							if (iterations++ > 20)
							{
								throw new Exception("Sweep failed. Power control error");
							}
						}
					}
					m_running = true;
					m_sweepWait.Set();
				}
			}
			/// <summary>
			/// With checkAlarms the call first waits 500 ms, outside the lock; the legacy stop never waits.
			/// </summary>
			public void StopSweep(bool checkAlarms = false, bool legacyBehaviour = false)
			{
				if (checkAlarms && !legacyBehaviour)
					Thread.Sleep(500);
				// Clearing m_sweep and m_running makes the worker leave its point loop at the next
				// check; this call does not wait for the worker.
				lock (m_lock)
				{
					m_transceiver.Logger?.LogDebug($"[SimulatedSweeper] StopSweep");
					m_sweep = null;
					m_running = false;
				}
			}

			/// <summary>
			/// Called from Start. Each call starts a new worker thread.
			/// </summary>
			public void Open()
			{
				m_open = true;
				m_sweepEventThread = new Thread(SweepEventGenerator)
				{
					IsBackground = true,
					Name = "SimulatedSweepEventThread",
				};
				m_sweepEventThread.Start();
				m_transceiver.Logger?.LogDebug("[SimulatedSweeper] Sweeper thread started");
			}

			/// <summary>
			/// Stops any sweep, clears m_open, then sets the event so a worker blocked in WaitOne
			/// wakes, sees m_open false and exits. The join waits at most 200 ms.
			/// </summary>
			public void Close()
			{
				StopSweep(false);
				m_open = false;
				if (m_sweepEventThread != null)
				{
					m_sweepWait.Set();
					m_sweepEventThread.Join(200);
					m_sweepEventThread = null;
				}
				m_transceiver.Logger?.LogDebug("[SimulatedSweeper] Sweeper thread stopped");
			}
		}
	}
}
