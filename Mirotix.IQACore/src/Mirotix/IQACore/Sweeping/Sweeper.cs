/*
 * Runs a stepped frequency sweep on the instrument one point at a time. StartSweep validates the
 * sweep, works out the first frequency and the total point count, enables the synthesizers, sends
 * the first point through SetFrequencies and arms a point timer. Each SweepInfo from the L1 core
 * stream is checked for frequency and alarms and averaged. When enough readings are in, it becomes
 * a result on the application queue and the sweep either moves to the next point or stops.
 * OnApplicationMessage turns queued objects back into public events and, for DTP sweeps, corrects
 * the RTF readings and processes them into distance results. The state and the per-sweep fields
 * are shared by callers, the timer and the message handlers under m_lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Gardezo.RtfCore;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore.Sweeping
{
	
	//-----------------------------------------------
	// Sweeper
	//-----------------------------------------------	
	public class Sweeper
	{
        /// <summary>
        /// Signature of the Info event, raised from OnApplicationMessage when a SweepInfo comes
        /// through the application queue.
        /// </summary>
        public delegate void InfoEventHandler(Sweeper sweeper, SweepInfo info);

		/// <summary>
		/// Sweeping and Fixing both count as Running. SetFrequencies sets Fixing while it steps a
		/// transmitter synth through intermediate points. StopSweep sets Waiting, and a
		/// MeasurementInfo that arrives while Waiting moves the state to Stopped.
		/// </summary>
		public enum SweepState
		{
			Sweeping,
			Fixing,
			Waiting,
			Stopped
		}

        /// <summary>
        /// Reason text added to the point-timeout message. Each SweepInfo that passes the state
        /// check clears it, and a discarded reading records why, so a timeout reports the last
        /// rejection; it starts as "Unknown" for a timeout before any reading.
        /// </summary>
        private string m_error = "Unknown";

		private IQA                                 m_iqa;
		private RTF                                 m_rtf;
		private Sweep                               m_sweep;
		private SweepState                          m_state = SweepState.Stopped;
		/// <summary>
		/// Frequency of the current point: the receive frequency for receive, PIM and multi sweeps,
		/// and the transmitter frequency for a TxSweep. Incoming readings of non-Tx sweeps must
		/// match it exactly.
		/// </summary>
		private double                              m_sweepFrequency_kHz;
		/// <summary>
		/// Collects the readings for one point, sized by the sweep's AveragedSamples, and is
		/// cleared after each completed point.
		/// </summary>
		private Averager                            m_values;
		/// <summary>
		/// Point timer, rearmed after each point is sent and disarmed by StopSweep; if it fires,
		/// OnTimeout fails the sweep.
		/// </summary>
		private Timer                               m_timer;
		/// <summary>
		/// Set when the hardware confirms a stop and reset each time a point is sent, so StopSweep
		/// with a timeout can wait for that confirmation.
		/// </summary>
		private ManualResetEvent                    m_stoppedResetEvent = new ManualResetEvent( false );
		/// <summary>
		/// Tags every result of a sweep; it goes up by one per started sweep and wraps to 0 after
		/// Int32.MaxValue.
		/// </summary>
		private int                                 m_sweepNumber;
		/// <summary>
		/// Points to collect, including every repetition of a list-based receive sweep; the point
		/// whose number equals this value finishes the sweep.
		/// </summary>
		private int                                 m_totalPointCount;
		/// <summary>
		/// Index of the current point; for list-based receive sweeps it goes back to 0 at each new
		/// repetition.
		/// </summary>
		private int                                 m_sweepPointIndex;
		/// <summary>
		/// Receiver attenuator-control setting captured at start and put back on finish or failure,
		/// because a DTP measurement sweep switches it off.
		/// </summary>
		private bool                                m_enableAttenuatorControl;
		/// <summary>
		/// 1-based repetition counter for list-based receive sweeps.
		/// </summary>
		private int                                 m_repetition;
		/// <summary>
		/// Collects the RTF readings and iQA powers of a DTP measurement sweep; it is queued whole
		/// when the sweep finishes.
		/// </summary>
		private DTPSweepInfo                        m_dtpSweepInfo;
		private DTPCalibration                      m_dtpCalibration;
		/// <summary>
		/// Calibration used by the current DTP sweep: a fresh one being filled while calibrating,
		/// otherwise the sweep's loaded calibration used to correct readings.
		/// </summary>
		private DTPCalibration.DtpSweepCalibration  m_dtpSweepCalibration = new DTPCalibration.DtpSweepCalibration();
		private bool                                m_dtpIsCalibrating;
		/// <summary>
		/// Guards the state and the per-sweep fields against the timer, the message handlers and
		/// public callers.
		/// </summary>
		private object                              m_lock = new object();
        private string                              m_logFileName;
        private StreamWriter                        m_log;
        
        public event InfoEventHandler               Info;		

        /// <summary>
        /// Starts no sweep. The timer is created disarmed with Timeout.Infinite and gets the IQA as
        /// its state argument, which OnTimeout does not use.
        /// </summary>
        internal Sweeper( IQA iqa, RTF rtf )
		{
			m_iqa = iqa;
			m_rtf = rtf;
			m_dtpCalibration = new DTPCalibration();
			m_iqa.MessageQueue.L0CoreMessage += new MessageQueue.MessageEventHandler( OnL0CoreMessage );
			m_iqa.MessageQueue.L1CoreMessage += new MessageQueue.MessageEventHandler( OnL1CoreMessage );
			m_iqa.MessageQueue.ApplicationMessage += new MessageQueue.MessageEventHandler( OnApplicationMessage );
			m_timer = new Timer( new TimerCallback( OnTimeout ), m_iqa, Timeout.Infinite, Timeout.Infinite );
		}
  
        /// <summary>
        /// When set, a DTP calibration start writes a tab-separated log of every point, and DTP
        /// measurement results are written when processed. The file is made writable before it is
        /// overwritten and read-only after it is closed.
        /// </summary>
        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }
          
        public Sweep CurrentSweep
        {
            get { return m_sweep; }
        }

		public event EventHandler<SweepEventArgs> Result;
		public event EventHandler<DTPSweepEventArgs> DTPResult;
		public event EventHandler<DTPCalibrationEventArgs> DTPCalibrationResult;
		public event EventHandler<EventArgs<Measurement>> MeasurementChanged;

		public IQA IQA
		{
			get { return m_iqa; }
		}

		/// <summary>
		/// Fixing counts as running, so a start during synth stepping is refused. C# locks are
		/// re-entrant, so StartSweep can read this while it already holds m_lock.
		/// </summary>
		public bool Running
		{
			get 
			{
				lock( m_lock )
					return m_state == SweepState.Sweeping || m_state == SweepState.Fixing; 
			}
		}

		public int SweepNumber
		{
			get 
			{
				lock( m_lock ) 
					return this.m_sweepNumber; 
			}
		}

		/// <summary>
		/// Finished calibration runs add their data here, keyed by their DTP sweep.
		/// </summary>
		public DTPCalibration DTPCalibration
		{
			get { return m_dtpCalibration; }
			set { m_dtpCalibration = value; }
		}

		/// <summary>
		/// Passes Tx1's configured bands as the bands for both transmitters, with the synth
		/// frequency resolution from configuration.
		/// </summary>
		public List<PIMSweep> GetSweeps( Measurement measurement, double rxStep_kHz )
		{
            var configuration = this.m_iqa.Configuration;
		    return this.GetSweeps( measurement, 
                                   configuration.Synth.FrequencyResolution_kHz,
								   configuration.Tx.LowBand_kHz[TransmitterID.Tx1], 
								   configuration.Tx.HighBand_kHz[TransmitterID.Tx1], 
								   configuration.Rx.LowBand_kHz, 
								   configuration.Rx.HighBand_kHz, 
								   rxStep_kHz
								 );
		}

        
		/// <summary>
		/// Builds candidate PIM sweeps for each non-empty receive band. With both transmit bands
		/// present, there are four per receive band: one transmitter is held at the low band's
		/// start or the high band's end while the other sweeps a band. With one transmit band,
		/// there are two per receive band, each fixing one end and sweeping that band.
		/// AddSweepIfValid drops impossible combinations, so the list holds 0 to 8 sweeps, and it
		/// is empty unless Tx1 and Tx2 have identical configured bands.
		/// </summary>
		public List<PIMSweep> GetSweeps(Measurement measurement, double frequencyResolution_kHz, Range txLow, Range txHigh, Range rxLow, Range rxHigh, double rxStep_kHz)
		{
			var sweeps = new List<PIMSweep>();
            var tx = this.m_iqa.Configuration.Tx;
            if (tx.LowBand_kHz[TransmitterID.Tx1].Equals(tx.LowBand_kHz[TransmitterID.Tx2]) &&
				tx.HighBand_kHz[TransmitterID.Tx1].Equals(tx.HighBand_kHz[TransmitterID.Tx2]))
			{
				if (!txLow.IsEmpty && !txHigh.IsEmpty)
				{
					if (!rxLow.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txHigh, rxLow, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txLow,  rxLow, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txLow,  rxLow, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txHigh, rxLow, rxStep_kHz);
					}
					if (!rxHigh.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txHigh, rxHigh, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txLow,  rxHigh, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txLow,  rxHigh, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txHigh, rxHigh, rxStep_kHz);
					}
				}
				else if (!txLow.IsEmpty)
				{
					if (!rxLow.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txLow, rxLow, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.End,    txLow, rxLow, rxStep_kHz);
					}
					if (!rxHigh.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.Start,  txLow, rxHigh, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txLow.End,    txLow, rxHigh, rxStep_kHz);
					}
				}
				else if (!txHigh.IsEmpty)
				{
					if (!rxLow.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.Start, txHigh, rxLow,  rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txHigh, rxLow,  rxStep_kHz);
					}
					if (!rxHigh.IsEmpty)
					{
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.Start, txHigh, rxHigh, rxStep_kHz);
						AddSweepIfValid(sweeps, measurement, frequencyResolution_kHz, txHigh.End,   txHigh, rxHigh, rxStep_kHz);
					}
				}
			}
			return sweeps;
		}

		private void AddSweepIfValid( List<PIMSweep> sweeps, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz, Range txRange_kHz, Range rxRange_kHz, double rxStep_kHz)
		{
			// The swept transmitter is chosen from where the fixed frequency lies. A fixed
			// frequency at or above the end of the swept range gives Tx1, otherwise Tx2. For
			// example, fixed at txHigh.End sweeping txLow gives Tx1, and fixed at txLow.Start
			// sweeping txHigh gives Tx2.
			TransmitterID txSweepID = txFixed_kHz >=  txRange_kHz.End? TransmitterID.Tx1 : TransmitterID.Tx2;
			try
			{
				sweeps.Add(new PIMSweep(txSweepID, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz, rxStep_kHz, rxRange_kHz));
			}
			catch (ArgumentException)
			{
				//Do nothing, this indicates an invalid sweep so do not add it
			}
		}
       
		/// <summary>
		/// Runs the DTP sweep in calibration mode: each point adds to a new calibration, which is
		/// stored in DTPCalibration when the sweep finishes, instead of correcting with the sweep's
		/// own calibration.
		/// </summary>
		public void StartDTPCalibration( DTPSweep dtpSweep )
		{
			StartSweep( dtpSweep, true );
		}

		public void StartSweep( Sweep sweep )
		{
			StartSweep( sweep, false );
		}

		/// <summary>
		/// All setup runs under m_lock, so the handlers never see a half-built sweep. It throws if
		/// a sweep is already running or the sweep is null, if a DTP sweep lacks an RTF or
		/// calibration or has mismatched transmitter powers, if a listed frequency is out of band,
		/// or if the range is empty or the step is 0. A hardware error while sending the first
		/// point stops the sweep and is rethrown to the caller.
		/// </summary>
		private void StartSweep( Sweep sweep, bool dtpIsCalibrating )
		{
            System.Console.WriteLine("StartSweep: {0}", sweep);
			lock( m_lock )
			{
				if( Running )
					throw new InvalidOperationException( "Sweeper is already running a sweep. You must stop the current sweep before starting another" );

				m_sweep = sweep;
				m_dtpIsCalibrating = dtpIsCalibrating;
				m_enableAttenuatorControl = m_iqa.Receiver.AttenuatorControlEnabled;

				if( m_sweep != null )
				{
				    // Receive-only sweeps use their own configured settle delay; a DTP measurement
				    // sweep then overrides it with 0.
				    sweep.SettleDelay = m_sweep is RxSweep? m_iqa.Configuration.Sweep.SettleDelayRx_ms : m_iqa.Configuration.Sweep.SettleDelay_ms;

					if( m_sweep is DTPSweep )
					{
						DTPSweep dtpSweep = (DTPSweep) m_sweep;
						if( m_rtf == null )
							throw new InvalidOperationException( "This iQA is not configured for use with an RTF module." );

						if( m_dtpIsCalibrating )
						{
							// A new empty calibration gathers this run's points; the stored
							// calibration only changes when the run completes.
							m_dtpSweepCalibration = new DTPCalibration.DtpSweepCalibration();
						}
						else
						{
							m_dtpSweepCalibration = dtpSweep.Calibration;
							if ( m_dtpSweepCalibration == null )
							    throw new InvalidOperationException ("No valid RTF calibration loaded.");
							        
							sweep.SettleDelay = 0;

							// Restored from m_enableAttenuatorControl when the sweep finishes or
							// fails.
							m_iqa.Receiver.AttenuatorControlEnabled = false;
						}
						// Puts the RTF in RTF mode with LO off, LO bias on at the configured
						// power, and receiver mode control on. Finishing and Fail set it back to
						// default with both synths off.
						m_rtf.Mode = RtfMode.RTF;
						m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LO].Mode = Gardezo.RTFCore.SynthMode.Off;
						m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LOBias].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
						m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LOBias].Mode = Gardezo.RTFCore.SynthMode.Enabled;
						m_rtf.Receiver.ModeControl = true;
						
                        // Every transmitter power the sweep lists must already be under power
                        // control at exactly that target, compared as doubles.
                        foreach( TransmitterID txID in dtpSweep.TxPower_dBm.Keys )
						{
							if( !m_iqa.Transmitter[ txID ].PowerControlEnabled || 
								m_iqa.Transmitter[ txID ].TargetPower_dBm != dtpSweep.TxPower_dBm[ txID ] )
							{
								throw new InvalidOperationException( "Transmitter power is not set correctly." );
							}
						}

						m_dtpSweepInfo = new DTPSweepInfo( m_sweepNumber, dtpSweep );
					}

				    // Wraps instead of overflowing: Int32.MaxValue becomes 0.
				    m_sweepNumber = (m_sweepNumber == Int32.MaxValue) ? 0 : m_sweepNumber + 1;

				    m_values            = new Averager( m_sweep.AveragedSamples );
					m_sweepPointIndex   = 0;

					// List-based receive sweeps visit Points_kHz in order, Repetitions times. For
					// example, 5 points and 3 repetitions give 15 total points. Every listed
					// frequency must lie in the low or high receive band.
					if ( m_sweep is RxSweep && ((RxSweep)m_sweep).Points_kHz != null )
					{
						RxSweep rxSweep = (RxSweep) m_sweep;
						foreach( double frequency_kHz in rxSweep.Points_kHz )
						{
							if( !m_iqa.Configuration.Rx.LowBand_kHz.Contains( frequency_kHz ) &&
								!m_iqa.Configuration.Rx.HighBand_kHz.Contains( frequency_kHz ) )
							{
								throw new ArgumentException( "Receiver frequency out of range: " + frequency_kHz + " kHz" );
							}
						}
						m_repetition          = 1;
						m_totalPointCount     = m_sweep.PointCount * rxSweep.Repetitions;
						m_sweepFrequency_kHz  = rxSweep.Points_kHz[ m_sweepPointIndex ];
					}
					else
					{
						// Stepped sweeps need a non-empty range and a non-zero step. A positive
						// step starts at Range.Start and climbs; a negative step starts at
						// Range.End and descends.
						if( m_sweep.Range_kHz.IsEmpty )
							throw new ArgumentException( "Sweep range must not be empty" );
						if( m_sweep.Step_kHz == 0 )
							throw new ArgumentException( "Sweep step must not be 0" );

						m_totalPointCount    = m_sweep.PointCount;
						m_sweepFrequency_kHz = sweep.Step_kHz > 0? m_sweep.Range_kHz.Start : m_sweep.Range_kHz.End;
					}

				    // MeasurementChanged is raised here synchronously, inside the lock, for the
				    // first point's measurement.
				    if( m_sweep is PIMSweep )
				        OnMeasurementChanged( new EventArgs<Measurement>( ((PIMSweep)m_sweep).Measurement ) );
					else if( m_sweep is MultiSweep )
						OnMeasurementChanged( new EventArgs<Measurement>( ((MultiSweep)m_sweep).Measurements[m_sweepPointIndex] ) );

					// The log opens only for a DTP calibration with a log name. The old file is
					// made writable first, because a finished run leaves it read-only, and
					// FileMode.Create truncates it.
					if( m_sweep is DTPSweep && m_dtpIsCalibrating && !String.IsNullOrEmpty( m_logFileName ) )
					{
						if ( System.IO.File.Exists( m_logFileName ) )
						{
							FileInfo  fi;
							fi = new FileInfo( m_logFileName );
							fi.Attributes = FileAttributes.Normal;
						}
						m_log = new StreamWriter( new FileStream( m_logFileName, FileMode.Create ) );
					}

				    try
				    {
						// Initialize synthesizers:
						if ( !m_iqa.Receiver.LO1.Enabled )
							m_iqa.Receiver.LO1.Enabled = true;
						
						if ( !m_iqa.Receiver.LO2.Enabled )
							m_iqa.Receiver.LO2.Enabled = true;

						// Transmitter synths are enabled only for sweeps that are not RxSweep.
						if (!(sweep is RxSweep))
						{
							if (!m_iqa.Transmitter[TransmitterID.Tx1].Synth.Enabled)
								m_iqa.Transmitter[TransmitterID.Tx1].Synth.Enabled = true;
						
							if (!m_iqa.Transmitter[TransmitterID.Tx2].Synth.Enabled)
								m_iqa.Transmitter[TransmitterID.Tx2].Synth.Enabled = true;
						}
							
						// SetFrequencies sends the first point and sets the state to Sweeping. The
						// timer's period equals its due time, so it fires every PointTimeout_ms
						// until rearmed or disarmed.
						SetFrequencies();
				        m_timer.Change( m_iqa.Configuration.Sweep.PointTimeout_ms, m_iqa.Configuration.Sweep.PointTimeout_ms );
				    }
					catch
				    {
						// Failures here are rethrown to the caller, not reported through Fail.
						StopSweep();
						// StopSweep closes the log only once the sweep is running, which a
						// failed start may not have reached.
						if ( m_log != null )
						{
							m_log.Close();
							m_log = null;
						}
						throw;
				    }
			    }
				else
					throw new ArgumentNullException( "sweep" );
			}
		}

		/// <summary>
		/// Requests a stop without waiting for the hardware to confirm it.
		/// </summary>
		public void StopSweep()
		{
			StopSweep( 0 );
		}
        

		/// <summary>
		/// A running sweep moves to Waiting: the timer is disarmed, the log is closed and made
		/// read-only, and the client is told to stop, returning false if that throws. If nothing is
		/// running, only the wait below applies.
		/// </summary>
		public bool StopSweep( int waitTimeout_ms )
		{
			lock( m_lock )
			{
				if( Running )
				{
					m_state = SweepState.Waiting;
					m_timer.Change( Timeout.Infinite, Timeout.Infinite );
	                if ( m_log != null )
	                {
	                    m_log.Close();
	                    m_log = null;
                        if ( System.IO.File.Exists( m_logFileName ) )
                        {
                            FileInfo  fi;
                            fi = new FileInfo( m_logFileName );
                            fi.Attributes = FileAttributes.ReadOnly;
                        }
	                }

					if( m_iqa.IsOpen )
					{
					    try 
					    {
					        m_iqa.Client.StopSweep();
					    }
					    catch
					    {
							return false;
					    }
					}
				}
			}
			// The wait happens after the lock is released, because OnL0CoreMessage needs the same
			// lock to signal. If no point has been sent since construction, the event is unset and
			// a non-zero wait returns false at the timeout.
			if( waitTimeout_ms != 0 ) // User wants to wait?
				return m_stoppedResetEvent.WaitOne( waitTimeout_ms, false );
			else
				return true;
		}
                        
		/// <summary>
		/// Timer callback: fails the sweep using the last rejection reason, for example "Sweep
		/// point timeout. Rx attenuator changing.".
		/// </summary>
		private void OnTimeout( object o )
		{
			Fail( new CoreException( "Sweep point timeout. " + m_error ));
		}
		
		/// <summary>
		/// Completes a stop: the first MeasurementInfo after StopSweep moves Waiting to Stopped and
		/// releases anyone waiting in StopSweep. All other messages and states are ignored.
		/// </summary>
		private void OnL0CoreMessage( IMessage o )
		{
			lock( m_lock )
			{
				if( m_state == SweepState.Waiting && o is MeasurementInfo )
				{
					m_state = SweepState.Stopped;
					m_stoppedResetEvent.Set();
				}
			}
		}
		
		/// <summary>
		/// Readings are handled only while Sweeping, so any that arrive during Fixing, Waiting or
		/// Stopped are dropped. A rejected reading returns without advancing and leaves the timer
		/// running. Accepted readings are averaged; when the Averager is full, a result is queued
		/// and the sweep either advances or finishes.
		/// </summary>
		private void OnL1CoreMessage ( IMessage o )
		{
			lock( m_lock ) 
			{
				if( m_state == SweepState.Sweeping ) 
				{
					if( o is SweepInfo ) 
					{
						SweepInfo sweepInfo = (SweepInfo) o;
						// Check frequency matches sweep frequency:
                        m_error = "";
						// TxSweeps do not tune the receiver, so the receive-frequency check is
						// skipped for them.
						if ( !( ( m_sweep is TxSweep ) ) && ( sweepInfo.RxFrequency_kHz != m_sweepFrequency_kHz ) )
						{
                            m_error = string.Format("Rx frequency not set. ({0} vs {1})", m_sweepFrequency_kHz, sweepInfo.RxFrequency_kHz);
							return;
						}

						// Check alarms:
						if( sweepInfo.AlarmFlags != SweepAlarmID.None ) 
						{
							// Calibration alarms fail the sweep at once. Attenuator-changing and
							// resampling alarms only discard this reading and record why, so a
							// later reading or the timeout decides.
							if ( !( m_sweep is TxSweep ) && ( ( sweepInfo.AlarmFlags & SweepAlarmID.RxPowerNotCalibrated ) != 0 ) ) 
							{
								Fail( new ArgumentNullException( "Calibrated value is null." ) );
								return;
							}
							if ( !( m_sweep is TxSweep ) && ( ( sweepInfo.AlarmFlags & SweepAlarmID.RxAttenuatorChanging ) != 0 ) )
							{
                                m_error = "Rx attenuator changing.";
								return;
							}
							if ( !( m_sweep is TxSweep ) && sweepInfo.AlarmFlags.HasFlag( SweepAlarmID.RxPowerResampling ) )
							{
                                m_error = "Rx power resampling.";
								return;
							}
							// Transmitter alarms are checked for every sweep except a plain
							// RxSweep; MultiSweep is included explicitly.
							if ( !( m_sweep is RxSweep ) || (m_sweep is MultiSweep) )
							{
								if ( ( sweepInfo.AlarmFlags & SweepAlarmID.TxPowerNotCalibrated ) != 0 ) 
								{
									Fail( new ArgumentNullException( "Tx power not calibrated." ) );
									return;
								}
								if( ( sweepInfo.AlarmFlags & SweepAlarmID.TxPowerOutOfRange ) != 0 )
								{
                                    m_error = "Tx power out of range.";
									return;
								}
							}
						}

						// A reading is also discarded if either transmitter reports its power as
						// not OK; m_error stays empty in that case.
						if( (!sweepInfo.TxPowerOK[ TransmitterID.Tx1 ]) || (!sweepInfo.TxPowerOK[ TransmitterID.Tx2 ]) )
							return;
							
						// TxSweeps add a constant 0 because only the fill count matters for them;
						// their result carries the reported transmitter power instead.
						m_values.Add( m_sweep is TxSweep ? 0 : sweepInfo.RxPower_dBm );                     
                        
						if( m_values.IsFull ) 
						{
							//Check if this is the first point of the sweep
							bool first = m_sweepPointIndex == 0;

                            int pointNumber;
                            if ( m_sweep is RxSweep  && ((RxSweep)m_sweep).Points_kHz != null )
							{
								RxSweep rxSweep = (RxSweep) m_sweep;
								// Overall 1-based point number across repetitions. For example,
								// index 2 in repetition 3 of a 5-point list gives 2 + 1 + 5 × 2 =
								// 13 of 15.
								pointNumber = m_sweepPointIndex + 1 + rxSweep.PointCount * (m_repetition - 1);
							}
							else
							{
								pointNumber = m_sweepPointIndex + 1;
							}
                                     
                            // Progress is capped at 100; point 13 of 15 gives about 86.67. Only an
                            // exact match with the total finishes the sweep.
                            double progress_percent  = Math.Min( (100.0 * pointNumber) / m_totalPointCount, 100 );
							bool finished = pointNumber == m_totalPointCount;

							SweepEventArgs result;
							// The DTP code below casts the result to PIMSweepEventArgs, so a
							// DTPSweep must take this first branch.
							if( m_sweep is PIMSweep ) 
							{
								var txFrequencies_kHz = new Dictionary<TransmitterID, double>();
                                // Records the frequency currently held by each transmitter in the
                                // result.
                                foreach( Transmitter tx in m_iqa.Transmitter.Values )
                                    txFrequencies_kHz[ tx.ID ] = tx.Frequency_kHz;

								result = new PIMSweepEventArgs( m_sweepNumber, progress_percent, finished,  
																sweepInfo.RxFrequency_kHz, m_values.Average,
																sweepInfo.RxRawPower, sweepInfo.TxPower_dBm, txFrequencies_kHz );
							}
							else if( m_sweep is TxSweep )
							{
								TransmitterID txID = ((TxSweep) m_sweep).TxSweepID;
								result = new TxSweepEventArgs( m_sweepNumber, progress_percent, finished,
																m_iqa.Transmitter[txID].Frequency_kHz,
																sweepInfo.TxPower_dBm[ txID ],
																sweepInfo.TxRawPower_mV[ txID ] );
							}
							else if ( m_sweep is MultiSweep )
							{
								var txFrequencies_kHz = new Dictionary<TransmitterID, double>();
								foreach (Transmitter tx in m_iqa.Transmitter.Values)
									txFrequencies_kHz[tx.ID] = tx.Frequency_kHz;
								var multiSweep = (MultiSweep)m_sweep;
								result = new MultiSweepEventArgs(m_sweepNumber, progress_percent, finished,   
																m_sweepPointIndex, multiSweep.Measurements[m_sweepPointIndex], 
																sweepInfo.RxFrequency_kHz, m_values.Average,
																sweepInfo.RxRawPower, sweepInfo.TxPower_dBm, txFrequencies_kHz);
							}
							else
							{
								result = new RxSweepEventArgs( m_sweepNumber, progress_percent, finished,
																sweepInfo.RxFrequency_kHz,	m_values.Average,
																sweepInfo.RxRawPower );
							}
                            

							// The result goes to the application queue, where OnApplicationMessage
							// raises Result.
							m_values.Clear();
							m_iqa.MessageQueue.QueueApplicationMessage( result );

							if( m_sweep is DTPSweep )
							{
								if( m_rtf == null )
									throw new InvalidOperationException( "This iQA is not configured for use with an RTF module." );

								DTPSweep dtpSweep = (DTPSweep) m_sweep;
								PIMSweepEventArgs pimResult = (PIMSweepEventArgs) result;

								Gardezo.RtfCore.ReceiverInfo rtfInfo;
								try
								{
									// Reads the RTF receiver and, when primary power is present,
									// adds the receiver's test-port cable loss to it. A
									// ConnectionException fails the sweep.
									rtfInfo = m_rtf.Receiver.GetInfo( 500 );
									if ( rtfInfo.PowerPrimary_dBm.HasValue )
										rtfInfo.PowerPrimary_dBm = rtfInfo.PowerPrimary_dBm.Value + m_iqa.Receiver.TestPortCableLoss_dB;
								}
								catch( ConnectionException ex )
								{
									Fail( ex );
									return;
								}
								// The RTF reference power must lie in the range configured for
								// this RTF model and product, or the sweep fails with a hint to
								// raise the transmitter powers.
								Range pimReferenceRange_dBm = m_iqa.Configuration.RTF[ m_rtf.Model ].Alarms.PIMReferenceRange_dBm[ dtpSweep.Measurement.Product.Name ];
								if ( !rtfInfo.PowerReference_dBm.HasValue )
								{
									Fail( new CoreException( "Unable to read RTF reference power." ) );
									return;
								}
								double pimReferencePower_dBm = rtfInfo.PowerReference_dBm.Value;
								if ( !pimReferenceRange_dBm.Contains( pimReferencePower_dBm ) )
								{
									string msg = String.Format( "Try increasing the transmitter powers.\r\nRTF PIM reference ({0:0.00} dBm) is out of range ({1} to {2} dBm).",
											pimReferencePower_dBm, pimReferenceRange_dBm.Start, pimReferenceRange_dBm.End );
									Fail( new CoreException( msg ) );
									return;
								}

								if( m_dtpIsCalibrating )
								{
									Range pimPrimaryRange_dBm = m_iqa.Configuration.RTF[ m_rtf.Model ].Alarms.PIMPrimaryRange_dBm[ dtpSweep.Measurement.Product.Name ];

									if ( !rtfInfo.PowerPrimary_dBm.HasValue )
									{
										Fail( new CoreException( "The RTF does not have a valid calibration loaded" ) );
										return;
									}
									double pimPrimaryPower_dBm = rtfInfo.PowerPrimary_dBm.Value;

									// Power offset is RTF primary power minus iQA receive power at
									// this frequency; for example, -80 dBm and -85 dBm give 5 dB.
									// Phase offset is the raw RTF phase.
									var point = new DTPCalibration.Point
									           	{
									           		Frequency_kHz = pimResult.RxFrequency_kHz,
									           		PowerOffset_dB = pimPrimaryPower_dBm - pimResult.RxPower_dBm,
									           		PhaseOffset_deg = rtfInfo.Phase_deg.Value
									           	};

	                                // The log row is written before the range checks, so a point
	                                // that is then rejected still appears in the log.
	                                if (m_log != null)
	                                {
	                                    if (first)
	                                        m_log.WriteLine("\nDTPCal\nFreq (kHz)\tRTF Power (dB)\tPhase (deg)\tRef Power (dBm)\tiQA Power (dBm)\tRTF Mode");
	                                    m_log.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", point.Frequency_kHz, rtfInfo.PowerPrimary_dBm, rtfInfo.Phase_deg, rtfInfo.PowerReference_dBm, pimResult.RxPower_dBm, rtfInfo.Mode);
	                                }

									if( !pimPrimaryRange_dBm.Contains( pimPrimaryPower_dBm ) )
									{
										string msg = String.Format( "RTF PIM primary ({0:0.00} dBm) is out of range ({1} to {2} dBm)",
																	pimPrimaryPower_dBm, pimPrimaryRange_dBm.Start, pimPrimaryRange_dBm.End );
										Fail( new CoreException( msg ) );
										return;
									}

									Range powerOffsetRange_dB = m_iqa.Configuration.RTF[ m_rtf.Model ].Alarms.PowerOffsetRange_dB;
									if( !powerOffsetRange_dB.Contains( point.PowerOffset_dB ) )
									{
										string msg = String.Format( "RTF power offset ({0:0.00} dB) is out of range ({1} to {2} dB)",
																	point.PowerOffset_dB, powerOffsetRange_dB.Start, powerOffsetRange_dB.End );
										Fail( new CoreException( msg ) );
										return;
									}

									// Points accumulate in sweep order. On the last point, the
									// whole set is stored for this sweep and a
									// DTPCalibrationEventArgs is queued.
									m_dtpSweepCalibration.Data.Add( point );

									if ( result.Finished )
									{
										m_dtpCalibration.Add( (DTPSweep) m_sweep, m_dtpSweepCalibration );
										m_iqa.MessageQueue.QueueApplicationMessage( new DTPCalibrationEventArgs( m_sweepNumber ) );
									}
								}
								else
								{
									// Measurement sweeps only collect raw readings here;
									// correction and distance processing happen in
									// OnApplicationMessage once the DTPSweepInfo is queued.
									m_dtpSweepInfo.RTFInfos.Add( rtfInfo );
									m_dtpSweepInfo.IQAPowers.Add( pimResult.RxPower_dBm );

									if( result.Finished )
									{
										m_iqa.MessageQueue.QueueApplicationMessage( m_dtpSweepInfo );
									}
								}
							}

							// On finish, the sweep stops, the RTF goes back to default with both
							// synths off (errors ignored), and attenuator control is restored.
							if( result.Finished ) 
							{
								StopSweep();
							    try
							    {
							        if( m_rtf != null && m_rtf.IsOpened ) 
							        {
							            m_rtf.Mode = RtfMode.Default;
							            m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LOBias].Mode = Gardezo.RTFCore.SynthMode.Off;
							            m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LO].Mode = Gardezo.RTFCore.SynthMode.Off;
							        }
							    }
							    catch( Exception )
							    {
							    }
								m_iqa.Receiver.AttenuatorControlEnabled = m_enableAttenuatorControl;
							}
							else 
							{
							    try 
							    {
							        // List sweeps wrap the index to 0 and raise the repetition at
							        // the end of the list, and MultiSweep announces the next
							        // point's measurement. Stepped sweeps add Step_kHz, which may
							        // be negative. Any exception while sending the next point
							        // fails the sweep.
							        m_sweepPointIndex++;

									if( m_sweep is RxSweep && ((RxSweep) m_sweep).Points_kHz != null )
									{
										RxSweep rxSweep = (RxSweep) m_sweep;
										if( m_sweepPointIndex == rxSweep.PointCount )
										{
											m_sweepPointIndex = 0;
											m_repetition++;
										}
										if( m_sweep is MultiSweep )
											OnMeasurementChanged( new EventArgs<Measurement>( ( (MultiSweep) m_sweep ).Measurements[ m_sweepPointIndex ] ) );

										m_sweepFrequency_kHz  = rxSweep.Points_kHz[ m_sweepPointIndex ];
									}
									else
									{
								        m_sweepFrequency_kHz += m_sweep.Step_kHz;
									}
							        SetFrequencies();
							        m_timer.Change( m_iqa.Configuration.Sweep.PointTimeout_ms, m_iqa.Configuration.Sweep.PointTimeout_ms );
							    }
							    catch( Exception e ) 
							    {
							        Fail( e );
							    }
							}
						}
					} 
					else if( o is FirmwareException ) 
					{
						// A firmware error that arrives while Sweeping fails the sweep.
						Fail( o as FirmwareException );
					}
				}
			}
		}

		/// <summary>
		/// Turns queued objects back into public events. A DTPSweepInfo is first corrected and
		/// processed into distance results, and only the outcome is passed to DTPResult.
		/// </summary>
		private void OnApplicationMessage ( IMessage o ) 
		{
			if( o is SweepInfo )
			{
				if ( Info != null )
					Info( this, (SweepInfo) o );
			}
			else if( o is SweepEventArgs )
			{
				if ( Result != null )
					Result( this, (SweepEventArgs) o );
			}
			else if( o is DTPCalibrationEventArgs )
			{
				if ( DTPCalibrationResult != null )
					DTPCalibrationResult( this, (DTPCalibrationEventArgs) o );
			}
			else if( o is DTPSweepInfo )
			{
			    // Processing runs only if DTPResult has a subscriber; otherwise the collected
			    // readings are dropped.
			    var handler = DTPResult;
			    if( handler != null ) 
			    {
					DTPSweepInfo dtpSweepInfo = (DTPSweepInfo) o;
			    	var frequencies_kHz        = new List<double>( dtpSweepInfo.RTFInfos.Count );
			    	var powers_dBm             = new List<double>( dtpSweepInfo.RTFInfos.Count );
			    	var phases_deg             = new List<double>( dtpSweepInfo.RTFInfos.Count );

					StreamWriter log = null;
				    if( !String.IsNullOrEmpty( m_logFileName ) )
					{
						if ( File.Exists( m_logFileName ) )
						{
							FileInfo  fi;
							fi = new FileInfo( m_logFileName );
							fi.Attributes = FileAttributes.Normal;
						}
						log = new StreamWriter( new FileStream( m_logFileName, FileMode.Create ) );
						log.WriteLine( "\nDTPSweep\nFreq (kHz)\tPower (dBm)\tPhase (deg)\tRef Power (dBm)\tiQA Power (dBm)\tRTF Mode" );
					}

					for( int i = 0; i < dtpSweepInfo.RTFInfos.Count; i++ ) 
					{
						Gardezo.RtfCore.ReceiverInfo rtfInfo = dtpSweepInfo.RTFInfos[ i ];
						// Each reading is corrected with the calibration point for its frequency:
						// the phase offset is subtracted and the phase reduced, and the power
						// offset is subtracted. For example, -80 dBm with a 5 dB offset gives -85
						// dBm.
						DTPCalibration.Point calibrationPoint = m_dtpSweepCalibration.GetPoint( rtfInfo.Frequency_kHz );

						double phase_deg = Maths.ReducePhase( rtfInfo.Phase_deg.Value - calibrationPoint.PhaseOffset_deg );
						double power_dBm = rtfInfo.PowerPrimary_dBm.Value - calibrationPoint.PowerOffset_dB;

						frequencies_kHz.Add( rtfInfo.Frequency_kHz );
						powers_dBm.Add( power_dBm );
						phases_deg.Add( phase_deg );


						if ( log != null )
						{
							log.WriteLine( "{0}\t{1}\t{2}\t{3}\t{4}\t{5}", rtfInfo.Frequency_kHz, power_dBm, phase_deg, rtfInfo.PowerReference_dBm, dtpSweepInfo.IQAPowers[i], rtfInfo.Mode );
						}
					}

					DTPSweepEventArgs results;
					try 
					{
						// Applies the sweep's velocity factor to three estimators and peak
						// interpolation to two, then processes the corrected data. Any failure
						// becomes a DTPSweepEventArgs carrying the exception.
						m_rtf.Reflectometer.PeriodogramEstimator.Settings.VelocityFactor = dtpSweepInfo.DTPSweep.VelocityFactor;
					    m_rtf.Reflectometer.ModifiedCovarianceEstimator.Settings.VelocityFactor = dtpSweepInfo.DTPSweep.VelocityFactor;
						m_rtf.Reflectometer.PronyEstimator.Settings.VelocityFactor = dtpSweepInfo.DTPSweep.VelocityFactor;
						m_rtf.Reflectometer.PeriodogramEstimator.Settings.InterpolatePeaks = dtpSweepInfo.DTPSweep.InterpolatePeaks;
						m_rtf.Reflectometer.ModifiedCovarianceEstimator.Settings.InterpolatePeaks = dtpSweepInfo.DTPSweep.InterpolatePeaks;
					    results = new DTPSweepEventArgs( m_dtpSweepInfo.SweepNumber, m_rtf.Reflectometer.ProcessPIMSweepResults( frequencies_kHz, powers_dBm, phases_deg, null, true ).Results );
					}
					catch( Exception e )
					{
						results = new DTPSweepEventArgs( m_dtpSweepInfo.SweepNumber, e );
					}
					
					if ( log != null )
					{
						// Writes a distance/magnitude table for Combined, Periodogram and
						// ModifiedCovariance, in that order, for each one present. The log is then
						// closed and made read-only.
						if ( results.Results != null && results.Results.Count > 0 )
						{
							foreach ( EstimatorResultsType estimator in new EstimatorResultsType[] { EstimatorResultsType.Combined, EstimatorResultsType.Periodogram, EstimatorResultsType.ModifiedCovariance } ) 
							{
								if ( results.Results.ContainsKey(estimator) )
								{
									log.WriteLine( "\n" );
									log.WriteLine( "{0}\nDistance (m)\tMagnitude (logMag)", estimator );
									Dictionary <double, double> points = results.Results[estimator].Points;
									foreach ( var distance in points.Keys )
									{
										log.WriteLine( "{0}\t{1}", distance, points[distance] );
									}
								}
							}
						}
						log.Close();
                        if ( System.IO.File.Exists( m_logFileName ) )
                        {
                            FileInfo  fi;
                            fi = new FileInfo( m_logFileName );
                            fi.Attributes = FileAttributes.ReadOnly;
                        }
					}

					// Raised through the handler copy taken above.
					handler( this, results );
				}
            } else if( o is DTPSweepEventArgs ) 
			{
				if ( DTPResult != null )
					DTPResult( this, (DTPSweepEventArgs) o );
			}
		}

		/// <summary>
		/// Ends a sweep with an error: stops it, restores attenuator control, resets the RTF for
		/// DTP sweeps, and queues a failure result of the sweep's kind. DTPSweep is tested before
		/// PIMSweep so that DTP failures reach the DTP events. A queue that refuses the message is
		/// ignored.
		/// </summary>
		private void Fail ( Exception e ) 
		{
			// This must run before StopSweep, which closes the log.
			if ( m_log != null )
			{
				m_log.WriteLine( "Sweep Failed: {0}\n{1}", e.Message, e.StackTrace );
			}
			StopSweep();

			m_iqa.Receiver.AttenuatorControlEnabled = m_enableAttenuatorControl;

			IMessage result;
			if( m_sweep is DTPSweep ) 
			{
			    try 
			    {
			        m_rtf.Mode = RtfMode.Default;
			        m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LOBias].Mode = Gardezo.RTFCore.SynthMode.Off;
			        m_rtf.Synth[ Gardezo.RtfCore.Synth.Type.LO].Mode = Gardezo.RTFCore.SynthMode.Off;
			    }
			    catch( Exception ) 
			    {
			    }

				if( m_dtpIsCalibrating ) 
					result  = new DTPCalibrationEventArgs( m_sweepNumber, new CoreException( "RTF PIM calibration failed.", e ) );
				else
					result  = new DTPSweepEventArgs( m_sweepNumber, new CoreException( "RTF PIM sweep failed.", e ) );
			} 
			else if( m_sweep is PIMSweep ) 
			{
				result = new PIMSweepEventArgs( m_sweepNumber, new CoreException( "PIM sweep failed.", e ) );
			} 
			else if( m_sweep is TxSweep ) 
			{
				result = new TxSweepEventArgs( m_sweepNumber, new CoreException( "Sweep failed.", e ) );
			} 
			else if( m_sweep is MultiSweep )
			{
				result = new MultiSweepEventArgs( m_sweepNumber, new CoreException( "Multi IM Sweep failed.", e ) );
			}
			else 
			{
				result = new RxSweepEventArgs( m_sweepNumber, new CoreException( "Sweep failed.", e ) );
			}
			try 
			{
				m_iqa.MessageQueue.QueueApplicationMessage( result );
			} 
			catch( InvalidOperationException ) 
			{ // Application probably shut down could not queue message
			}
		}
		
		/// <summary>
		/// Builds the SweepPoint for the current frequency. A TxSweep tunes only its transmitter,
		/// with no settle time. A PIM sweep holds one transmitter fixed and derives the swept one
		/// from the measurement's product and the receive frequency. A MultiSweep uses its two set
		/// transmitter frequencies. Any transmitter that needs stepping is then walked toward its
		/// target before the real point is sent.
		/// </summary>
		private void SetFrequencies()
		{
			var pointInfo = new SweepPoint { Timeout = m_iqa.Configuration.Sweep.PointTimeout_ms, Averaging = m_sweep.HardwareAveraging };
			if( m_sweep is TxSweep )
			{
				TxSweep txSweep   = (TxSweep) m_sweep;
				pointInfo.SettleTime = 0;
				m_iqa.Transmitter[ txSweep.TxSweepID ].SetFrequency( m_sweepFrequency_kHz, pointInfo );
				pointInfo.PowerCheck = true;
			}
			else
			{
				pointInfo.SettleTime = m_sweep.SettleDelay;

				double rxFrequency_kHz   = m_sweepFrequency_kHz;

				if( m_sweep is PIMSweep )
				{
					PIMSweep pimSweep = (PIMSweep) m_sweep;
					pointInfo.PowerCheck = true;
					double txFixedFrequency_kHz   = pimSweep.TxFixed_kHz;
					double txSweepFrequency_kHz = pimSweep.Measurement.Product.GetTxSweptFrequency_kHz( pimSweep.TxSweepID, txFixedFrequency_kHz, rxFrequency_kHz );
					// The fixed transmitter is whichever one is not swept.
					TransmitterID txFixedID = pimSweep.TxSweepID == TransmitterID.Tx1 ? TransmitterID.Tx2 : TransmitterID.Tx1;
					m_iqa.Transmitter[ txFixedID ].SetFrequency( txFixedFrequency_kHz, pointInfo );
					m_iqa.Transmitter[ pimSweep.TxSweepID ].SetFrequency( txSweepFrequency_kHz, pointInfo );
					if ( m_sweep is DTPSweep )
					{
						if( m_rtf == null )
							throw new InvalidOperationException( "This iQA is not configured for use with an RTF module." );

						m_rtf.SetSweepPoint( rxFrequency_kHz, m_iqa.Configuration.RTF[ m_iqa.Ranger.Model ].DTPAveraging );
					}
				}
				else if ( m_sweep is MultiSweep )
				{
					MultiSweep multiSweep = (MultiSweep) m_sweep;
					pointInfo.PowerCheck = true;
					m_iqa.Transmitter[ TransmitterID.Tx1 ].SetFrequency( multiSweep.Tx1Freq_kHz, pointInfo );
					m_iqa.Transmitter[ TransmitterID.Tx2 ].SetFrequency( multiSweep.Tx2Freq_kHz, pointInfo );
				}
				else
				{
					pointInfo.PowerCheck = false;
				}
				
				m_iqa.Receiver.SetFrequency( rxFrequency_kHz, pointInfo );
			}

			// Fast Hack Mode
			var hackPointInfo = new SweepPoint();			
			// Intermediate point: current transmitter frequencies plus pointInfo's RxLO1 entry,
			// with no settle time and no power check.
			hackPointInfo.Frequency_kHz[ SynthID.Tx1     ] = m_iqa.Transmitter[ TransmitterID.Tx1 ].Frequency_kHz;
			hackPointInfo.Frequency_kHz[ SynthID.Tx2     ] = m_iqa.Transmitter[ TransmitterID.Tx2 ].Frequency_kHz;
			hackPointInfo.Frequency_kHz[ SynthID.RxLO1   ] =  pointInfo.Frequency_kHz[ SynthID.RxLO1 ];
			hackPointInfo.SettleTime = 0;
			hackPointInfo.Timeout = m_iqa.Configuration.Sweep.PointTimeout_ms;
			hackPointInfo.Averaging = m_sweep.HardwareAveraging;
			hackPointInfo.PowerCheck = false;

			foreach ( var tx in m_iqa.Transmitter.Values)
			{
				double txFreq_kHz;
				// Only transmitters whose synth has a target frequency in pointInfo are
				// considered.
				if ( pointInfo.Frequency_kHz.TryGetValue(tx.Synth.ID, out txFreq_kHz))
				{
					if (tx.Synth.IsSynthHackRequired( txFreq_kHz) )
					{
						m_state = SweepState.Fixing;

						// The stepping starts from a fixed bound when the current frequency is
						// below Synth.SYNTH_HACK_START_kHz, otherwise from the current frequency.
						// It climbs in SYNTH_HACK_STEP_kHz steps, clamped so the last step lands
						// on the target; each step is sent as its own point. For example, a start
						// 100 kHz below the target with a 40 kHz step sends +40, +80, then the
						// target.
						double safLowerBound_kHz = tx.Frequency_kHz < Synth.SYNTH_HACK_START_kHz ? 1.98e6 : tx.Frequency_kHz;
						while ( safLowerBound_kHz < txFreq_kHz )
						{
							safLowerBound_kHz = Math.Min( safLowerBound_kHz + Synth.SYNTH_HACK_STEP_kHz, txFreq_kHz );

							hackPointInfo.Frequency_kHz[tx.Synth.ID] = safLowerBound_kHz;
							m_iqa.Client.SetSweepPoint( hackPointInfo );
						}
					}
				}
			}
			// The real point is sent last. Only then does the state return to Sweeping and the
			// stop event reset, so readings that arrive during stepping are ignored.
			m_iqa.Client.SetSweepPoint( pointInfo );
			m_state = SweepState.Sweeping; 
			m_stoppedResetEvent.Reset();
		}


		/// <summary>
		/// Raised synchronously; from StartSweep and the L1 handler this happens while m_lock is
		/// held.
		/// </summary>
		private void OnMeasurementChanged( EventArgs<Measurement> e )
		{
			if ( MeasurementChanged != null )
				MeasurementChanged(this, e );
		}
	}
}
