/*
 * Simulates the transceiver without hardware. Two simulated transmitters hold on/off state, power
 * setpoints and frequencies, and two background threads turn that state into fake PIM readings.
 * Start opens the nested sweeper, whose thread waits for StartSweep and then steps through a PIM,
 * multi or Rx sweep, raising Result for each point. Start then launches a thread that raises
 * PimUpdated about every 50 ms. The level is -130 dBm plus 1.5 times the average transmitter power
 * plus up to 1 dB of noise, except in Rx sweeps, which ignore power. Return-loss sweeps,
 * reflectometer links and spur checks get fixed answers or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Gardezo.RtfCore;
using static Gardezo.RtfCore.Reflectometer;

using Mirotix.IQACore;
using static Mirotix.IQACore.Ranger;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Transceiver
{
    public class SimulatedTransceiver : ITransceiver
    {
        public event EventHandler<EventArgs<bool>> RFOnChanged;
        public event EventHandler<AlarmEventArgs> AlarmAdded;
        public event EventHandler<AlarmEventArgs> AlarmRemoved;
        public event EventHandler<EventArgs<Exception>> Exception;
        public event EventHandler<EventArgs<ClosedInfo>> Closed;

        public event ResultEventHandler RangerRLResult;
        public event ProgressEventHandler RangerRLProgress;
        public event EventHandler<StoppedEventArgs> RangerRLStopped;

        public event EventHandler<EventArgs<double>> PimUpdated;

        /// <summary>
        /// Created by Start and set back to null by Stop, so it is null while the transceiver is
        /// closed.
        /// </summary>
        private Thread m_measurementEventThread;

        public Dictionary<TransmitterID, ITransmitter> Tx { get; private set; }
        public ISweeper Sweeper { get; private set; }

        public SimulatedTransceiver(string configuration, string calibration, string appDataPath)
        {
            // The path uses the fixed serial "SIM01", so every simulated instance writes to the
            // same log file.
            string logFile = Path.Combine(appDataPath, "Logs", "Transceiver", SerialNumber, $"{SerialNumber}_Core.txt");
            // Created before the try, so Logger is never null even when the log file cannot be
            // opened and logging falls back to disabled.
            m_logger = new Logger();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                Logger.Stream = new System.IO.StreamWriter(logFile);
                Logger.Enabled = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unable to create log file {logFile}. Using Console instead. Exception: {ex}");
                Logger.Enabled = false;
            }

            // Any exception from building the configuration is not caught here and leaves the
            // constructor, unlike the calibration below.
            Configuration = new TransceiverConfiguration(configuration);
            // A bad calibration is tolerated, and Calibration then stays null.
            try
            {
                // Calibration needs the parsed Configuration, so the order of these two steps
                // matters.
                Calibration = new TransceiverCalibration(SerialNumber, calibration, Configuration);
            }
            catch (Exception ex)
            {
                Calibration = null;
                Console.WriteLine($"Error creating SimulatedTransceiver Calibration. {ex.ToString()}");
            }

            Alarms = new Dictionary<string, Gardezo.Platform.Pim.Alarm>();

            // Both transmitters start with On false and a 43 dBm setpoint, so RFOn is false and
            // the simulated PIM sits near -130 dBm until a caller turns one on.
            Tx = new Dictionary<TransmitterID, ITransmitter>
            {
                { TransmitterID.Tx1, new SimulatedTransmitter() },
                { TransmitterID.Tx2, new SimulatedTransmitter() }
            };

            // The sweeper keeps this transceiver so it can read transmitter powers and write
            // transmitter frequencies; its thread does not run until Start calls Open.
            Sweeper = new SimulatedSweeper(this);
        }

        /// <summary>
        /// Runs until Stop clears m_isOpen and raises PimUpdated about every 50 ms.
        /// </summary>
        private void MeasurementEventGenerator()
        {
            Random random = new Random();
            while (m_isOpen)
            {
                try
                {
                    // The sleep comes before the reading, so the first PimUpdated arrives about 50
                    // ms after Start and a cleared m_isOpen is seen within one sleep.
                    Thread.Sleep(50);
                    
                    double avgTxPower = (Tx[TransmitterID.Tx1].Power_dBm.Value + Tx[TransmitterID.Tx2].Power_dBm.Value) / 2.0;
                    // Worked example: both transmitters on at 43 dBm give -130 + 64.5 + [0,1) =
                    // -65.5 to -64.5 dBm; with both off the result is about -130 dBm.
                    double pim_dBm = -130.0 + avgTxPower * 1.5 + random.NextDouble();

                    if (PimUpdated != null)
                        PimUpdated(this, new EventArgs<double>(pim_dBm));
                } catch (Exception ex)
                {
                    // The catch keeps the loop alive, so an exception thrown by a PimUpdated
                    // handler is logged and the next reading is still produced.
                    Console.WriteLine($"Error generating simulated PIM measurement. {ex}");
                }
            }
        }

        #region ITransceiver
        public TransceiverConfiguration Configuration { get; private set; }

        public TransceiverCalibration Calibration { get; private set; }

        public string SerialNumber
        {
            get
            {
                return "SIM01";
            }
        }

        public string RLLogFileName
        {
            get
            {
                return "";
            }
        }

        public bool LogEnabled { get; set; }

        private Logger m_logger;
        public Logger Logger
        {
            get
            {
                return m_logger;
            }
        }

        public List<string> SupportedRTFs
        {
            get
            {
                // A new list is built on every call, so items a caller adds to it are not kept.
                return new List<string>();
            }
        }

        public string LinkedRTFSerial
        {
            get
            { 
                return "";
            }
            // The value is discarded, so the getter keeps returning the same fixed value after any
            // assignment.
            set { }
        }

        public string LinkedRTFIPaddress
        {
            get
            {
                return "";
            }
            set { }
        }

        public string RangerModel
        {
            get
            {
                return "";
            }
        }

        public Mirotix.IQACore.Ranger.State RangerStatus
        {
            get
            {
                // The simulated transceiver has no ranger, so this state never changes.
                return Mirotix.IQACore.Ranger.State.Undefined;
            }
        }

        private bool m_isOpen = false;
        public bool IsOpen
        {
            get
            {
                return m_isOpen;
            }
        }

        public double ReceiverFrequency_kHz { get; set; }

        public double RxTestPortCableLoss_dB { get; set; }

        public bool RFOn
        {
            get
            {
                // True when either transmitter is on. Power_dBm follows the same flag, so turning
                // a transmitter on also raises the simulated PIM level.
                return Tx[TransmitterID.Tx1].On || Tx[TransmitterID.Tx2].On;
            }
        }

        public Dictionary<string, Gardezo.Platform.Pim.Alarm> Alarms { get; private set; }

        private bool m_rxSynthsEnabled = true;
        /// <summary>
        /// Only these flags change here; nothing in the simulator reads them.
        /// </summary>
        public void EnableRxSynths(bool enabled)
        {
            m_rxSynthsEnabled = enabled;
        }

        private bool m_txSynthsEnabled = true;
        public void EnableSynths(bool enabled)
        {
            // Unlike EnableRxSynths, this sets both the receive flag and the transmit flag.
            m_rxSynthsEnabled = enabled;
            m_txSynthsEnabled = enabled;
        }

        public bool IsSpurGenerated(double rxFreq_kHz)
        {
            // No spurs are simulated, so both overloads treat every receive frequency as free of
            // spurs.
            return false;
        }

        public bool IsSpurGenerated(double tone1Freq_kHz, double tone2Freq_kHz, double rxFreq_kHz)
        {
            return false;
        }

        public void PowerAndBiasTransmitters()
        {
            // Only waits one second; the transmitters' Enabled, HPAOn and On flags are left as
            // they were.
            Thread.Sleep(1000);
        }

        private bool m_CheckingPower;
        public bool CheckingPower
        {
            get
            {
                return m_CheckingPower;
            }
            set
            {
                m_CheckingPower = value;
            }
        }

        /// <summary>
        /// Returns false whatever CheckingPower holds.
        /// </summary>
        public virtual bool CheckTransceiverPower()
        {
            return false;
        }

        /// <summary>
        /// Holds plain settable flags and setpoints. The sweeper writes Frequency_kHz, and the
        /// measurement threads read Power_dBm.
        /// </summary>
        protected class SimulatedTransmitter : ITransmitter
        {
            public SimulatedTransmitter()
            {
                Enabled = false;
                HPAOn = false;
                On = false;
                PowerSetpoint_dBm = 43.0;
                TestPortCableLoss_dB = 0.0;
                Frequency_kHz = 0.0;
            }

            public TxState State
            {
                get
                {
                    // On takes precedence: a transmitter with On true reports RFOn even if Enabled
                    // is false.
                    if (On)
                        return TxState.RFOn;
                    else if (Enabled)
                        return TxState.Biased;
                    else
                        return TxState.Off;
                }
            }

            public bool On { get; set; }
            public bool Enabled { get; set; }
            public bool HPAOn { get; set; }
            public double PowerSetpoint_dBm { get; set; }
            public double TestPortCableLoss_dB { get; set; }
            public double Frequency_kHz { get; set; }

            /// <summary>
            /// Reports 0 dBm rather than null when off, so the .Value calls in the sweeps never
            /// throw.
            /// </summary>
            public double? Power_dBm
            {
                get
                {
                    return On ? PowerSetpoint_dBm : 0.0;
                }
            }

            /// <summary>
            /// Health readings are fixed: power is always reported OK and the temperature is always
            /// 25 °C.
            /// </summary>
            public bool PowerOK
            {
                get
                {
                    return true;
                }
            }

            public double Temperature_degC
            {
                get
                {
                    return 25.0;
                }
            }
        }

		/// <summary>
		/// The sweeper thread starts before m_isOpen is set, and the PIM thread needs m_isOpen
		/// true, or its loop would exit at once.
		/// </summary>
		public void Start()
		{
			System.Threading.Thread.Sleep(100);
			(Sweeper as SimulatedSweeper).Open();

			m_isOpen = true;

			// A background thread, so it does not keep the process alive if Stop is never called.
			m_measurementEventThread = new System.Threading.Thread(MeasurementEventGenerator);
			m_measurementEventThread.IsBackground = true;
			m_measurementEventThread.Name = "SimulatedMeasurementEventThread";
			m_measurementEventThread.Start();
		}

        public void StartRLSweep(Range freqRange_kHz, double range_m, double velocityFactor, bool calcDistance, bool continuous, bool internalSynth, bool interpolatePeaks, bool calcProny)
        {
            // Always throws, so RangerRLResult, RangerRLProgress and RangerRLStopped are never
            // raised by this class.
            throw new InvalidOperationException($"Unable to perform Return Loss sweep. RTF is not available in simulator");
        }

        /// <summary>
        /// The joins wait a bounded time, so shutdown may return while a background thread is still
        /// finishing its last sleep.
        /// </summary>
        public void Stop()
        {
            // Closing the sweeper first stops any running sweep and its thread before the PIM
            // thread is told to end by clearing m_isOpen.
            System.Threading.Thread.Sleep(100);
            (Sweeper as SimulatedSweeper).Close();
            m_isOpen = false;

            if (m_measurementEventThread != null)
            {
                // The 100 ms wait is longer than the PIM loop's 50 ms sleep, so the thread
                // normally ends before the reference is dropped.
                m_measurementEventThread.Join(100);
                m_measurementEventThread = null;
            }
        }

        /// <summary>
        /// Does nothing, since a return-loss sweep can never start in the simulator.
        /// </summary>
        public void StopRLSweep()
        {
            
        }

        #endregion

        /// <summary>
        /// A single background thread waits on m_sweepWait and runs one sweep per signal; StopSweep
        /// ends PIM and Rx sweeps by clearing m_running.
        /// </summary>
        protected class SimulatedSweeper : ISweeper
        {
            public event EventHandler<SweepEventArgs> Result;
            public event EventHandler<DTPSweepEventArgs> DTPResult;
            public event EventHandler<DTPCalibrationEventArgs> DTPCalibrationResult;
            public event EventHandler<EventArgs<Gardezo.Platform.Pim.Measurement>> MeasurementChanged;

            private Thread m_sweepEventThread;
            /// <summary>
            /// An AutoResetEvent lets one Set release a single WaitOne and then resets. Each
            /// accepted StartSweep, and Close, therefore wakes the thread once.
            /// </summary>
            private AutoResetEvent m_sweepWait;
            /// <summary>
            /// Guards m_sweep, m_sweepNumber and m_running in StartSweep, StopSweep and the
            /// snapshot taken by the sweep thread.
            /// </summary>
            private object m_lock;

            private SimulatedTransceiver m_transceiver;

            public SimulatedSweeper(SimulatedTransceiver transceiver)
            {
                m_transceiver = transceiver;
                m_lock = new object();
                m_sweepWait = new AutoResetEvent(false);
            }

            private void SweepEventGenerator()
            {
                Random random = new Random();
                while (m_open)
                {
                    // Close sets the event after clearing m_open, which wakes the thread here so
                    // it can exit.
                    m_sweepWait.WaitOne();
                    // Close clears m_open before signalling, so a wake-up caused by Close ends the
                    // thread instead of running a sweep.
                    if (m_open == false)
                    {
                        break;
                    }

                    Sweep sweepToRun;
                    int sweepNumber;
                    // Taking the sweep and its number together under the lock means a later
                    // StopSweep or StartSweep cannot mix one sweep's object with another's number.
                    lock (m_lock)
                    {
                        sweepToRun = m_sweep;
                        sweepNumber = m_sweepNumber;
                    }

                    // If StopSweep ran between the signal and this snapshot, sweepToRun is null,
                    // matches no type below, and falls into the final else.
                    if (sweepToRun is PIMSweep)
                    {
                        PIMSweep sweep = sweepToRun as PIMSweep;
                        Console.WriteLine("[SimulatedSweeper] Creating PIM sweep: {0}", sweep);

                        // The other transmitter stays at TxFixed_kHz; Tx1 sweeps upward from Start
                        // and Tx2 sweeps downward from End.
                        TransmitterID fixedTx = sweep.TxSweepID == TransmitterID.Tx1 ? TransmitterID.Tx2 : TransmitterID.Tx1;

                        double currentFixedFreq_kHz = sweep.TxFixed_kHz;
                        double currentSweeptFreq_kHz = sweep.TxSweepID == TransmitterID.Tx1 ? sweep.TxRange_kHz.Start : sweep.TxRange_kHz.End;
                        double progressPct = 0.0;
                        bool complete = false;
                        Dictionary<TransmitterID, double> currentTxs_kHz = new Dictionary<TransmitterID, double> { { sweep.TxSweepID, currentSweeptFreq_kHz }, { fixedTx, currentFixedFreq_kHz } };
						// Powers are captured once, so results report the powers at the start even
						// if setpoints change during the sweep.
						Dictionary<TransmitterID, double> currentTxPowers_dBm = new Dictionary<TransmitterID, double> { { TransmitterID.Tx1, m_transceiver.Tx[TransmitterID.Tx1].Power_dBm.Value }, { TransmitterID.Tx2, m_transceiver.Tx[TransmitterID.Tx2].Power_dBm.Value } };

                        m_transceiver.Tx[fixedTx].Frequency_kHz = currentFixedFreq_kHz;
                        m_transceiver.Tx[sweep.TxSweepID].Frequency_kHz = currentSweeptFreq_kHz;

                        // The product is always given the Tx1 frequency first and the Tx2
                        // frequency second, whichever transmitter sweeps.
                        double currentRx_kHz = sweep.Measurement.Product.GetRxFrequency_kHz(currentTxs_kHz[TransmitterID.Tx1], currentTxs_kHz[TransmitterID.Tx2]);

                        int index = 1;

                        double avgTxPower = 0.0;
                        double pim_dBm = -130.0;

                        try
                        {
                            while (m_running)
                            {
                                Console.WriteLine("[SimulatedSweeper] PIM Sweep point: {0}, {1}, {2}", currentTxs_kHz[TransmitterID.Tx1], currentTxs_kHz[TransmitterID.Tx2], currentRx_kHz);
                                Thread.Sleep(100);
                                // A different live number means StopSweep and a new StartSweep
                                // happened during the sleep, so this older sweep stops without
                                // sending a result.
                                if (sweepNumber != m_sweepNumber)
                                    break;

                                // Worked example: point 3 of 10 gives 30%.
                                progressPct = (double)index / sweep.PointCount * 100.0;
                                // PIM uses the live powers at each point, while the reported
                                // powers stay the ones captured at the start.
                                avgTxPower = (m_transceiver.Tx[TransmitterID.Tx1].Power_dBm.Value + m_transceiver.Tx[TransmitterID.Tx2].Power_dBm.Value) / 2.0;
                                pim_dBm = -130.0 + avgTxPower * 1.5 + random.NextDouble();

                                // The step is taken before the range check and the point before
                                // the step is reported; the last frequency inside the range is
                                // sent as the completion result.
                                currentSweeptFreq_kHz = sweep.TxSweepID == TransmitterID.Tx1 ? currentSweeptFreq_kHz + sweep.TxStep_kHz : currentSweeptFreq_kHz - sweep.TxStep_kHz;
                                // Worked example: Tx1 sweeping by 5 kHz over a range that contains
                                // 1000 and 1005 but not 1010 sends 1000 as progress, then 1005
                                // with complete set.
                                if (sweep.TxRange_kHz.Contains(currentSweeptFreq_kHz))
                                {
                                    if (Result != null)
                                        Result(this, new PIMSweepEventArgs(m_sweepNumber, progressPct, complete, currentRx_kHz, pim_dBm, 0.0, currentTxPowers_dBm, currentTxs_kHz));
                                }
                                else
                                {
                                    complete = true;
                                    Console.WriteLine("PIM Sweep is finished.");
                                    m_running = false;

                                    if (Result != null)
                                        Result(this, new PIMSweepEventArgs(m_sweepNumber, progressPct, complete, currentRx_kHz, pim_dBm, 0.0, currentTxPowers_dBm, currentTxs_kHz));

                                    break;
                                }

                                // The tracked frequency and the transmitter are updated only after
                                // the result, so each result carries the point that was just
                                // measured.
                                currentTxs_kHz[sweep.TxSweepID] = currentSweeptFreq_kHz;
                                m_transceiver.Tx[sweep.TxSweepID].Frequency_kHz = currentSweeptFreq_kHz;

                                currentRx_kHz = sweep.Measurement.Product.GetRxFrequency_kHz(currentTxs_kHz[TransmitterID.Tx1], currentTxs_kHz[TransmitterID.Tx2]);

                                ++index;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[SimualtedSweeper] Exception: {0}", ex);
                        }

                        Console.WriteLine("[SimulatedSweeper] PIM Sweep finished: {0}", sweep);
                    }
                    else if (sweepToRun is MultiSweep)
                    {
                        MultiSweep sweep = sweepToRun as MultiSweep;

                        try
                        {
                            double progressPct = 0.0;
                            bool complete = false;
                            // Throws on an empty Points_kHz, which is caught below, so no result
                            // is sent.
                            double currentRx_kHz = sweep.Points_kHz[0];

                            double pim_dBm = -130.0;
							double avgTxPower = 0.0;

							int pointIndex = 0;

							Dictionary<TransmitterID, double> currentTxPowers_dBm = new Dictionary<TransmitterID, double> { 
								{ TransmitterID.Tx1, m_transceiver.Tx[TransmitterID.Tx1].Power_dBm.Value },
								{ TransmitterID.Tx2, m_transceiver.Tx[TransmitterID.Tx2].Power_dBm.Value }
							};

                            // The transmit frequencies come from the sweep and stay fixed; unlike
                            // the PIM sweep, nothing here writes them to the transmitters.
                            Dictionary<TransmitterID, double> currentTxs_kHz = new Dictionary<TransmitterID, double> { 
								{ TransmitterID.Tx1, sweep.Tx1Freq_kHz }, 
								{ TransmitterID.Tx2, sweep.Tx2Freq_kHz }
							};

							// Progress restarts at each repetition, and complete is true only on
							// the last point of the last repetition. A multi-sweep ends on
							// StopSweep and clears m_running when it finishes.
							for (int count = 0; count < sweep.Repetitions && m_running && sweepNumber == m_sweepNumber; ++count)
							{
								// Point numbering restarts for each repetition, which also selects
								// the matching entry in Measurements.
								pointIndex = 0;
								foreach (double rx_kHz in sweep.Points_kHz)
								{
									// Checked before each point, so StopSweep or a newer sweep
									// ends the run within one 50 ms sleep.
									if (!m_running || sweepNumber != m_sweepNumber)
										break;

									avgTxPower = (m_transceiver.Tx[TransmitterID.Tx1].Power_dBm.Value + m_transceiver.Tx[TransmitterID.Tx2].Power_dBm.Value) / 2.0;
									pim_dBm = -130.0 + avgTxPower * 1.5 + random.NextDouble();

									progressPct = (double)(pointIndex + 1) / sweep.PointCount * 100.0;
									// Worked example: 2 repetitions of 3 points give progress of
									// about 33, 67 and 100 twice, and complete is set only on the
									// sixth result. This relies on PointCount matching the number
									// of Points_kHz.
									complete = ((count + 1 == sweep.Repetitions) && (pointIndex + 1 == sweep.PointCount));

									// Measurements is indexed in step with Points_kHz, so it needs
									// at least as many entries; otherwise the exception is caught
									// below and the sweep ends early.
									if (Result != null)
										Result(this, new MultiSweepEventArgs(m_sweepNumber, progressPct, complete, pointIndex, sweep.Measurements[pointIndex], rx_kHz, pim_dBm, 0.0, currentTxPowers_dBm, currentTxs_kHz));

									++pointIndex;

									Thread.Sleep(50);
								}

								Thread.Sleep(50);
							}
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"MultiSweep Exception. {ex}");
                        }

                        // Only the sweep that is still current clears m_running, so a newer sweep
                        // started in the meantime keeps running.
                        lock (m_lock)
                        {
                            if (sweepNumber == m_sweepNumber)
                                m_running = false;
                        }
					}
					else if (sweepToRun is RxSweep)
					{
						RxSweep sweep = sweepToRun as RxSweep;
						Console.WriteLine("[SimulatedSweeper] Creating Rx sweep: {0}", sweep);

						double progressPct = 0.0;
						bool complete = false;

						// Rx sweeps always step upward from the start of the receive range.
						double currentRx_kHz = sweep.RxRange_kHz.Start;

						int index = 1;

						double pim_dBm = -130.0;

						try
						{
							while (m_running)
							{
								Console.WriteLine("[SimulatedSweeper] Rx Sweep point: {0}", currentRx_kHz);
								Thread.Sleep(100);
								if (sweepNumber != m_sweepNumber)
									break;

								progressPct = (double)index / sweep.PointCount * 100.0;
								// The level ignores transmitter power and lies between -130 and
								// -128 dBm.
								pim_dBm = -130.0 + random.NextDouble() * 2.0;

								// The check looks one step ahead, so the final point inside the
								// range is sent with complete set.
								if (sweep.RxRange_kHz.Contains(currentRx_kHz + sweep.RxStep_kHz))
								{
									// Worked example: with a 10 kHz step over a range containing
									// 100, 110 and 120 but not 130, the sweep sends 100 and 110 as
									// progress, then 120 with complete set.
									if (Result != null)
										Result(this, new RxSweepEventArgs(m_sweepNumber, progressPct, complete, currentRx_kHz, pim_dBm, 0.0));
								}
								else
								{
									complete = true;
									Console.WriteLine("Rx Sweep is finished.");
									m_running = false;

									if (Result != null)
										Result(this, new RxSweepEventArgs(m_sweepNumber, progressPct, complete, currentRx_kHz, pim_dBm, 0.0));

									break;
								}

								currentRx_kHz += sweep.RxStep_kHz;

								++index;
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine("[SimualtedSweeper] Exception: {0}", ex);
						}

						Console.WriteLine("[SimulatedSweeper] Rx Sweep finished: {0}", sweep);
					}
                    else 
                    {
                        // An unknown sweep type is dropped and the sweeper is freed for the next
                        // StartSweep.
                        m_sweep = null;
                        m_running = false;
                    }
                }
            }

            private bool m_running;
        
            /// <summary>
            /// True from an accepted StartSweep until the sweep ends, StopSweep is called, or an
            /// unknown or null sweep is discarded.
            /// </summary>
            public bool Running 
            { 
                get { 
                    return m_running; 
                }
            }

            /// <summary>
            /// Starts at zero, so the first accepted sweep is number 1.
            /// </summary>
            private int m_sweepNumber;

            public int SweepNumber
            {
                get
                {
                    return m_sweepNumber;
                }
            }

            public string LogFileName
            {
                get
                {
                    return "";
                }
            }

            public DTPCalibration DtpCalibration
            {
                get
                {
                    return null;
                }
            }

            public void StartDTPCalibration(DTPSweep dtpSweep)
            {
                throw new NotImplementedException();
            }

            private Sweep m_sweep;

            /// <summary>
            /// A second start while a sweep is running is ignored, and the sweep number only goes
            /// up for sweeps that are accepted.
            /// </summary>
            public void StartSweep(Sweep sweep)
            {
                // StartSweep may be called before Open. The event stays signalled, so the sweep
                // runs as soon as Open starts the thread.
                lock (m_lock)
                {
                    if (m_running)
                    {
                        Console.WriteLine("Cannot start sweep. Sweep is already in progress");
                        return;
                    }

                    ++m_sweepNumber;
                    Console.WriteLine("[SimulatedSweeper] Starting Sweep {0}", m_sweepNumber);

                    m_sweep = sweep;
                    m_running = true;

                    // Signalling inside the lock makes the new sweep and its number visible before
                    // the thread's snapshot can run.
                    m_sweepWait.Set();
                }
            }

            public void StopSweep()
            {
                // The event is not signalled and the sweep number is not changed; a running loop
                // notices the cleared m_running at its next check, within one sleep.
                lock (m_lock)
                {
                    Console.WriteLine("[SimulatedSweeper] StopSweep");
                    m_sweep = null;
                    m_running = false;
                }
            }

            private bool m_open;

            public void Open()
            {
                // Set before the thread starts, because SweepEventGenerator exits at once while
                // m_open is false.
                m_open = true;
                m_sweepEventThread = new Thread(SweepEventGenerator);
                m_sweepEventThread.IsBackground = true;
                m_sweepEventThread.Name = "SimulatedSweepEventThread";
                m_sweepEventThread.Start();
                Console.WriteLine("[SimulatedSweeper] Sweeper thread started");
            }

            public void Close()
            {
                // Stopping the sweep first makes a sweep in progress leave its loop, so the thread
                // can return to WaitOne and see the closed flag.
                StopSweep();
                m_open = false;
                if (m_sweepEventThread != null)
                {
                    // Wakes the thread from WaitOne so it can see the cleared m_open; the join is
                    // bounded at 200 ms, so Close can return before the thread has ended.
                    m_sweepWait.Set();
                    m_sweepEventThread.Join(200);
                    m_sweepEventThread = null;
                }
                Console.WriteLine("[SimulatedSweeper] Sweeper thread stopped");
            }
        }
    }
}
