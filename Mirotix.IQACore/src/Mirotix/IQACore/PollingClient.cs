/*
 * PollingClient connects to an iQA device through a protocol client and turns its replies into
 * core messages on the IQA message queue. The constructor only builds the client and wires its
 * Closed and Command events. Open connects and checks version compatibility, then starts a
 * background thread running HWPoll and blocks until one full poll cycle has finished. HWPoll
 * either polls sweep results or cycles through general info, synths, transmitters and receiver,
 * mapping each reply into core types. Close stops and joins that thread before closing the client.
 * The command wrappers rethrow failures through MapException as ConnectionException or the
 * FirmwareException family declared at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mirotix.IQACore.Sweeping;
using P = ProtoMan.IQA_4;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.Platform.ProtoMan;

namespace Mirotix.IQACore
{

	/// <summary>
	/// Relays low level Client commands up to the IQA Core
	/// </summary>
	internal class PollingClient
	{
	    #region Setup

	    /// <summary>
	    /// Runs once before the class is first used and registers the USB, serial and pdp stream
	    /// factories so CreateClient can resolve connection strings that name them; the USB factory
	    /// is given POLL_TIMEOUT_ms (1000).
	    /// </summary>
	    static PollingClient()
	    {
			P.ProtoManFactory.AddStreamFactory(new Gardezo.Communication.FTUSBStreamFactory(-1, "ftusb", -1, POLL_TIMEOUT_ms));
			P.ProtoManFactory.AddStreamFactory(new Gardezo.Communication.SerialStreamFactory("serial", -1));
            P.ProtoManFactory.AddStreamFactory(new Gardezo.Communication.PDPStreamFactory("pdp"));
        }

		/// <summary>
		/// Only builds and wires the client; nothing talks to the device until Open is called.
		/// </summary>
		public PollingClient( IQA iqa, string connectionString )
		{
		    var connect = new ConnectionParameters(connectionString);
		    // The serial number is read from the same connection string that is later handed
		    // unchanged to CreateClient.
		    UsbSerialNumber = connect.GetString("SerialNumber", true, null);

			m_iqa = iqa;
			m_iqa.Logger.Log("[IQACore.PollingClient] Create Polling Client: {0}", connectionString);

			m_client = P.ProtoManFactory.CreateClient(connectionString, null);
			// Closed is handed to the thread pool so the thread raising it does not block on the
			// message queue or on application handlers; an InvalidOperationException from the
			// queue is ignored so the Closed event is still raised.
			m_client.Closed += (sender, e) =>
				{
					var closed = new ClosedInfo(e.Message, e.Error);

					//fire these in separate thread to avoid deadlock with app thread
					ThreadPool.QueueUserWorkItem(b =>
					{
						//Pass to app layer for closed reason
						try
						{
							m_iqa.MessageQueue.QueueCoreMessage(closed);
						}
						catch ( InvalidOperationException )
						{
						}
						if ( Closed != null )
						{
							Closed(iqa, closed);
						}
					});
				};
			// Command timing is queued as an application message, unlike the polled data, which
			// goes through QueueCoreMessage.
			m_client.Command += ( ( name, count, idleTime_ms, waitTime_ms, runTime_ms, exception ) => m_iqa.MessageQueue.QueueApplicationMessage(new CommandInfo( name, count, idleTime_ms, waitTime_ms, runTime_ms, exception ) ));
		}

		public string UsbSerialNumber { get; private set; }

		/// <summary>
		/// Maps ProtoMan exceptions to core exceptions
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		static Exception MapException( Exception e )
		{
			return MapException(e, Component.IQA);
		}

		static Exception MapException( Exception e, Component c )
		{
			return MapException(e, c, null);
		}

		/// <summary>
		/// Checks run in order: ConnectionException, then VersionException, then ProtoManException.
		/// The object argument is used only when its runtime type matches the component; otherwise
		/// a plain FirmwareException is built, and any other exception is returned unchanged.
		/// </summary>
		static Exception MapException( Exception e, Component c, object o )
		{
			if ( e is ConnectionException )
			{
				return new ConnectionException(e.Message, e);
			}
			else if ( e is VersionException )
			{
				var v = ( VersionException )e;
				// The version is appended in quotes, so a message "Unsupported" with version 3.1
				// becomes "Unsupported '3.1'".
				return new ConnectionException(( v.Message + " '" ) + v.Version + "'", e);
			}
			else if ( e is ProtoManException )
			{
				if (c == Component.Transmitter && o is TransmitterID)
				{
					return new TxFirmwareException(e.Message, e, (TransmitterID)o);
				}
				if ( c == Component.Synth && o is SynthID )
				{
					return new SynthFirmwareException(e.Message, e, ( SynthID ) o);
				}
				return new FirmwareException(e.Message, e, c);
			}
			else
			{
				return e;
			}
		}

		/// <summary>
		/// One-to-one mapping of the four synths; any other value throws ArgumentException.
		/// </summary>
		static SynthID MapSynthFromPM( P.Synth from )
		{
			switch ( from )
			{
			case P.Synth.Tx1:
				return SynthID.Tx1;
			case P.Synth.Tx2:
				return SynthID.Tx2;
			case P.Synth.RxLO1:
				return SynthID.RxLO1;
			case P.Synth.RxLO2:
				return SynthID.RxLO2;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' to an IQA type.");
		}
		}

		static TransmitterID MapTxFromPM( P.Tx from )
		{
			switch ( from )
			{
			case P.Tx.Tx1:
				return TransmitterID.Tx1;
			case P.Tx.Tx2:
				return TransmitterID.Tx2;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' to an IQA type.");
			}
		}

		/// <summary>
		/// Alarms are cast straight to IQAAlarmID, so the device's bit layout must match that flags
		/// enum.
		/// </summary>
		static IQAInfo MapInfo( P.Info pmInfo )
		{
			return new IQAInfo( pmInfo.CacheNumber )
			{
				VoltPIC_mV = pmInfo.VoltPIC,
				Volt10MHzDetect_mV = pmInfo.Volt10MHzDetect,
				Volt5VA_mV = pmInfo.Voltage5VA,
				Volt26VA_mV = pmInfo.Voltage26VA,
				CachePeriod_ms = pmInfo.CachePeriod,
				PollInterval_ms = pmInfo.PollInterval,
				AlarmFlags = ( IQAAlarmID )pmInfo.Alarms
			};
		}


		/// <summary>
		/// Any FET value outside the five listed throws ArgumentException, which MapTxInfo does not
		/// catch.
		/// </summary>
		static FETInfo MapFETInfo( P.FET fet, P.FETInfo pmInfo )
		{
			FETID id;
			switch ( fet )
			{
			case P.FET.PreAmp:
				id = FETID.PreAmp;
				break;
			case P.FET.AmpB:
				id = FETID.AmpB;
				break;
			case P.FET.AmpC:
				id = FETID.AmpC;
				break;
			case P.FET.AmpD:
				id = FETID.AmpD;
				break;
			case P.FET.AmpE:
				id = FETID.AmpE;
				break;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + fet + "' to an IQA type.");
			}
			return new FETInfo( id ) { VGS_mV = pmInfo.Vgs, IDS1_mA = pmInfo.Ids1, IDS2_mA = pmInfo.Ids2 };
		}

		/// <summary>
		/// All four IDS2 values are read before any entry is changed, because the loop overwrites
		/// them. AmpB to AmpE must all be present or the indexer throws. Example: IDS2 of B, C, D,
		/// E = 10, 20, 30, 40 gives B IDS1=10, IDS2=20 and C IDS1=30, IDS2=40, with D and E zeroed;
		/// PreAmp is left alone.
		/// </summary>
		static void RearrangeFETs( ref Dictionary<FETID, FETInfo> fets )
		{
			ushort ampB_ids2 = fets[FETID.AmpB].IDS2_mA;
			ushort ampC_ids2 = fets[FETID.AmpC].IDS2_mA;
			ushort ampD_ids2 = fets[FETID.AmpD].IDS2_mA;
			ushort ampE_ids2 = fets[FETID.AmpE].IDS2_mA;
			foreach ( FETID i in fets.Keys )
			{
				switch ( i )
				{
				case FETID.AmpB:
					fets[i].IDS2_mA = ampC_ids2;
					fets[i].IDS1_mA = ampB_ids2;
					break;
				case FETID.AmpC:
					fets[i].IDS2_mA = ampE_ids2;
					fets[i].IDS1_mA = ampD_ids2;
					break;
				case FETID.AmpD:
					fets[i].IDS2_mA = 0;
					fets[i].IDS1_mA = 0;
					break;
				case FETID.AmpE:
					fets[i].IDS2_mA = 0;
					fets[i].IDS1_mA = 0;
					break;
				}
			}
		}

		static TxState MapHPAState( P.TxState from )
		{
			switch ( from )
			{
			case P.TxState.Off:
				return TxState.Off;
			case P.TxState.Biasing:
				return TxState.Biasing;
			case P.TxState.Biased:
				return TxState.Biased;
			case P.TxState.RFOn:
				return TxState.RFOn;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' from a ProtoMan type.");
			}
		}

		//if alternate HCU fet configuration, swap arround B and C
		static void MapTxInfo( TransmitterInfo info, P.TxInfo pmInfo, bool rearrangeFETs )
		{
			info.State = MapHPAState(pmInfo.State);
			info.RawPower_mV = pmInfo.RawPower;
			// Reports the higher of the first two temperature readings, so the array needs at
			// least two entries.
			info.Temperature_degC = Math.Max(pmInfo.Temperature[0], pmInfo.Temperature[1]);
			var fet = new Dictionary<FETID, FETInfo>();
			// The array position is cast to P.FET, so entry i must be FET value i; a repeated id
			// would make Add throw.
			for ( int i = 0; i < pmInfo.FET.Length; i++ )
			{
				var fetInfo = MapFETInfo(( P.FET )i, pmInfo.FET[i]);
				fet.Add(fetInfo.ID, fetInfo);
			}
			if ( rearrangeFETs )
			{
				RearrangeFETs(ref fet);
			}
			// The read-only wrapper stops callers adding or removing FETs, but the FETInfo objects
			// inside stay the same instances.
			info.FET = new System.Collections.ObjectModel.ReadOnlyDictionary<FETID, FETInfo>(fet);
			info.AlarmFlags = ( TransmitterAlarmID )pmInfo.Alarms;
			info.AttenuatorValue_mV = pmInfo.AttValue;
			info.AttenuatorFeedback_mV = pmInfo.AttFeedback;
			info.PreAmpLevel_mV = pmInfo.PreAmpLevel;
			info.PreAmp1Bias_mV = pmInfo.PreAmp1Bias;
			info.PreAmp2Bias_mV = pmInfo.PreAmp2Bias;

		}

		static void MapRxInfo( ReceiverInfo info, P.RxInfo pmInfo )
		{
			info.RawPower = pmInfo.RawPower;
			info.AttenuatorValue = pmInfo.AttValue;
			info.Amp1ABias_mV = pmInfo.Amp1ABias;
			info.Amp1BBias_mV = pmInfo.Amp1BBias;
			info.Amp2ABias_mV = pmInfo.Amp2ABias;
			info.Amp2BBias_mV = pmInfo.Amp2BBias;
		}

		static void MapSynthInfo( SynthInfo info, P.SynthInfo pmInfo )
		{
			// Divides by 1000, the inverse of the multiply in SetFrequency, so 2,450,000 becomes
			// 2450 kHz.
			info.Frequency_kHz = pmInfo.Frequency / 1000d;
			info.FreqStep_kHz = pmInfo.FreqStep / 1000d;
			info.BufferBiasVoltage_mV = pmInfo.BufferBiasVoltage;
			info.OutputLevelVoltage_mV = pmInfo.OutputLevelVoltage;
			info.VCOControlVoltage_mV = pmInfo.VCOControlVoltage;
			info.LockDetectVoltage_mV = pmInfo.LockDetectVoltage;
		}

		static void MapSweepInfo( SweepInfo info, P.SweepInfo pmInfo )
		{
			info.CacheNumber = pmInfo.CacheNumber;
			info.PointTime_ms = pmInfo.PointTime;
			// Averages the summed samples as a double; a zero count yields NaN or infinity rather
			// than an exception.
			info.RxRawPower = pmInfo.RxRawPowerSum / ( double ) pmInfo.RxRawPowerCount;
			info.RxAttenuator_dB = pmInfo.RxAttValue;
			info.SampleCount = pmInfo.RxRawPowerCount;
			// The TxRawPower length bounds the loop, so TxState and TxAttValue must be at least as
			// long, and index i is cast to P.Tx.
			for ( int i = 0; i < pmInfo.TxRawPower.Length; i++ )
			{
				info.TxState[MapTxFromPM(( P.Tx )i)] = MapHPAState(pmInfo.TxState[i]);
				info.TxRawPower_mV[MapTxFromPM(( P.Tx )i)] = pmInfo.TxRawPower[i];
				info.TxAttenuator_mV[MapTxFromPM(( P.Tx )i)] = pmInfo.TxAttValue[i];
			}
			for ( int i = 0; i < pmInfo.Frequency.Length; i++ )
			{
				// Index i is cast to P.Synth, so frequency entry i belongs to synth value i.
				info.Frequency_kHz[MapSynthFromPM(( P.Synth )i)] = pmInfo.Frequency[i] / 1000d;
			}
		}


		#endregion

		#region HW Polling

		private IQA m_iqa;
		private P.Client m_client;
		const int DATA_TIMEOUT_ms = 15000; //total time to wait for device response

		// Polling timing
		const int POLL_INTERVAL_ms = 50; //poll interval if enough time
		const int CACHE_WAIT_ms = 10; //time to wait if cache invalid yet
		const int POLL_TIMEOUT_ms = 1000; //max poll delay
		const int TIME_TO_SYNTH_LOCK_ms = 10000;

		/// <summary>
		/// Created in Open and joined in Close.
		/// </summary>
		Thread m_pollThread;
		/// <summary>
		/// Written by Close and read by the poll loop at the top of each pass.
		/// </summary>
		bool m_pollStop;
		/// <summary>
		/// Signalled by HWPoll after the first full cycle, or when the thread dies, so Open can
		/// stop waiting.
		/// </summary>
		AutoResetEvent m_polledResetEvent;
		/// <summary>
		/// False until the first full info cycle completes; it also makes the first cycle accept
		/// any cache number.
		/// </summary>
		bool m_dataReady;

		public event IQA.ClosedEventHandler Closed;
		public event IQA.OpenedEventHandler Opened;

		/// <summary>
		/// Runs on the polling thread until m_pollStop is set or an exception escapes the loop.
		/// Protocol errors inside a pass are queued as messages and polling carries on.
		/// </summary>
		private void HWPoll()
		{
			m_iqa.Logger.Log("[IQACore.PollingClient] Starting HW Poll Thread");

			long longestLoopTime = 0;
			long longestPICInterval = 0;
			var pollSW = new Stopwatch();
			var sw = new Stopwatch();
			bool getMeas = false;

			pollSW.Restart();
			try
			{
				// Cache number of the last accepted info reply; it is stamped on every synth,
				// transmitter and receiver message.
				byte cacheNumber = 0;
				while ( !m_pollStop )
				{
					sw.Restart();

					// While a sweep runs only SweepPoll is used, and the pass sleeps 0 ms.
					if ( m_iqa.Sweeper.Running ) //Polling for sweep data
					{
						try
						{
							var res = m_client.SweepPoll();
							if ( res.Ready )
							{
								var ssweepInfo = new SweepInfo();
								MapSweepInfo(ssweepInfo, res);
								m_iqa.MessageQueue.QueueCoreMessage(ssweepInfo);
							}
						}
						catch ( ProtoManException ex )
						{
							m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException(ex.Message, ex, Component.IQA));
						}
					}
					else //Polling for regular info
					{
						//Info
						try
						{
							var reply = m_client.Poll();
							if ( reply.Ready )
							{
								// After the first cycle, an unchanged cache makes the loop sleep
								// 10 ms and restart without polling components, so each cache is
								// processed once.
								if ( !m_dataReady || IQA.CacheUpdated(reply.CacheNumber, cacheNumber, 1) )
								{
									var iqaInfo = MapInfo(reply);
									cacheNumber = iqaInfo.CacheNumber;
									m_iqa.MessageQueue.QueueCoreMessage(iqaInfo);
									//update cache time estimate
									if ( m_dataReady && iqaInfo.PollInterval_ms > longestPICInterval )
									{
										longestPICInterval = iqaInfo.PollInterval_ms;
									}
								}
								else
								{
									Thread.Sleep(CACHE_WAIT_ms);
									continue;
								}
							}
							else
							{
								//tried to poll too early without waiting on cache period
								Thread.Sleep(CACHE_WAIT_ms);
								continue;
							}
						}
						catch ( ProtoManException ex )
						{
							// A failed info poll still lets the component polls run, stamped with
							// the previous cacheNumber.
							m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException(
								"Error retrieving iQA information", ex, Component.IQA));
						}

						//log invalid synth on firmware issue, retaining invalid flag and bias voltages
						// make multiple poll requests of 1 item each to keep polling speed high

						// Synth Info
						foreach ( var synth in (P.Synth[])Enum.GetValues(typeof(P.Synth)) )
						{
							// Once getMeas is set, a receiver poll and a MeasurementInfo are added
							// before each synth and each transmitter poll, so receiver readings
							// refresh several times per pass.
							if ( getMeas )
							{
								//getting a pollTime failure for RX
								try
								{
									var rxInfo = new ReceiverInfo(cacheNumber);

									MapRxInfo(rxInfo, m_client.RxPoll());
									m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
								}
								catch ( ProtoManException ex )
								{
									m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException(
										"Error retrieving receiver information", ex));
								}

								// Elapsed time is measured from the start of the current pass.
								m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, cacheNumber, sw.ElapsedMilliseconds));
							}
							var synthID = MapSynthFromPM( synth );
							try
							{
								var synthInfo = new SynthInfo(synthID, cacheNumber);
								MapSynthInfo(synthInfo, m_client.SynthPoll(synth));
								m_iqa.MessageQueue.QueueCoreMessage(synthInfo);
							}
							catch ( ProtoManException ex )
							{
								m_iqa.MessageQueue.QueueCoreMessage(new SynthFirmwareException(
									string.Format("Error retrieving {0} synthesiser information", synthID),
									ex, synthID));
							}
						}

						// Tx Info
						foreach ( var Tx in (P.Tx[])Enum.GetValues(typeof(P.Tx)) )
						{
							if ( getMeas )
							{
								//getting a pollTime failure for RX
								try
								{
									var rxInfo = new ReceiverInfo(cacheNumber);

									MapRxInfo(rxInfo, m_client.RxPoll());
									m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
								}
								catch ( ProtoManException ex )
								{
									m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException(
										"Error retrieving receiver information", ex));
								}

								m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, cacheNumber, sw.ElapsedMilliseconds));
							}
							var txID = MapTxFromPM(Tx);
							try
							{
								var txInfo = new TransmitterInfo(txID, cacheNumber);
								// The FET configuration flag is read on every poll, so a change
								// applies from the next transmitter poll.
								MapTxInfo(txInfo, m_client.TxPoll(Tx), m_iqa.Configuration.Tx.AlternateFETConfiguration);
								m_iqa.MessageQueue.QueueCoreMessage(txInfo);
							}
							catch ( ProtoManException ex )
							{
								m_iqa.MessageQueue.QueueCoreMessage(new TxFirmwareException(
									string.Format("Error retrieving {0} t information", txID), ex, txID));
							}
						}

						// Final rx info updates
						try
						{
							var rxInfo = new ReceiverInfo(cacheNumber);
							MapRxInfo(rxInfo, m_client.RxPoll());
							m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
						}
						catch ( ProtoManException ex )
						{
							m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException(
								"Error retrieving receiver information", ex));
						}

						// receive power updated from synth
						m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, cacheNumber, sw.ElapsedMilliseconds));
						m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, cacheNumber, sw.ElapsedMilliseconds));

						// The first completed cycle signals Open and skips the sleep, so the next
						// cycle starts at once; getMeas becomes true only after the first cycle
						// that runs with m_dataReady set.
						if ( !m_dataReady )
						{
							m_dataReady = true;
							m_polledResetEvent.Set(); //only triggers once since AutoReset
							Thread.Sleep(0); //ensure non-busy loop
							continue;
						}
						else
						{
							getMeas = true;
						}
					}

					int time_ms = (int)sw.ElapsedMilliseconds;
					if ( time_ms > longestLoopTime )
					{
						longestLoopTime = time_ms;
					}
					// Pads the pass to POLL_INTERVAL_ms: a 32 ms pass sleeps 18 ms, while a 70 ms
					// pass sleeps 0.
					Thread.Sleep(m_iqa.Sweeper.Running ? 0 : Math.Max(0, POLL_INTERVAL_ms - time_ms)); //ensure polling interval
				}
			}
			catch ( ConnectionException conn )
			{
				// Signalling lets Open return straight away; it then sees m_dataReady false and
				// throws. This path only writes to the console.
				m_polledResetEvent.Set();

				// The possible disconnect situation
				Console.WriteLine("{0}\r\n{1}", conn.Message, conn.StackTrace);
			}
			catch ( Exception ex )
			{
				// The error is queued, and the thread then ends; nothing restarts polling.
				m_polledResetEvent.Set();

				// Other possible failures: critical for hwPoll
				m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException("HWPoll Error", ex, Component.IQA));
			}
			sw.Stop();
			pollSW.Stop();
			m_iqa.Logger.Log("[IQACore.PollingClient] Leaving HWPoll Thread. Max Loop: {0}, Max PIC: {1}", longestLoopTime, longestPICInterval);
		}

		/// <returns>The reported software version inside the device</returns>
		/// <exception cref="ConnectionException"/>
		public string Open()
		{
			VersionInfo devInfo;
            try
            {
				m_iqa.Logger.Log("[IQACore.PollingClient] Client opening");
                devInfo = m_client.Open();
            }
            catch (Exception ex)
			{
				var msg = "[IQACore.PollingClient] Failed to connect to Device.\r\n" + ex.Message;
                if (ex is VersionException)
				{
					msg += " (" + ((VersionException)ex).Version + ")";
                }
				m_iqa.Logger.Log(msg);
				// The original message, plus the version for a VersionException, is folded into
				// the text; the new exception carries no inner exception.
				throw new ConnectionException(msg);
            }

		    m_iqa.Logger.Log("[IQACore.PollingClient] Checking compatibility: (Local) {0} vs {1} (Remote)", m_client.VersionInfo, devInfo);
			if ( !m_client.VersionInfo.IsCompatibleWith(devInfo) )
			{
				m_client.Close();
				string msg;
				// A different protocol name means the wrong kind of device. Otherwise a higher
				// core or protocol version on the device means newer software is needed, and any
				// other mismatch is treated as an older device.
				if ( devInfo.ProtocolName != m_client.VersionInfo.ProtocolName )
				{
					msg = "Incorrect device for this software. Please confirm it is an iQA you are connected to";
				}
				else if ( devInfo.CoreVersion > m_client.VersionInfo.CoreVersion ||
					devInfo.ProtocolVersion > m_client.VersionInfo.ProtocolVersion )
				{
					msg = "Device is using a newer communications protocol. Please update software";
				}
				else
				{
					msg = "Device uses an older, incompatible communications protocol.\r\nPlease use the older supplied software or discuss upgrading your unit with your local service center";
				}
				m_iqa.Logger.Log(string.Format("[IQACore.PollingClient] {0}\r\nDevice: {1}\r\nSoftware: {2}", msg, devInfo, m_client.VersionInfo));
				throw new ConnectionException(string.Format("{0}\r\nDevice: {1}\r\nSoftware: {2}", msg, devInfo, m_client.VersionInfo));
			}

			m_iqa.Logger.Log("[IQACore.PollingClient] Starting first poll");
			// State is reset before the thread starts, so a reopen begins with a fresh event and
			// m_dataReady false.
			m_dataReady = false;
			m_polledResetEvent = new AutoResetEvent(false);
			m_pollThread = new Thread( HWPoll );
			m_pollThread.Name = "IQAPollingThread";
			m_pollThread.Priority = ThreadPriority.Highest;
			// As a background thread it does not keep the process alive.
			m_pollThread.IsBackground = true;
			m_pollStop = false;
			m_pollThread.Start();
			// Wait for a connection
			if ( !m_polledResetEvent.WaitOne(DATA_TIMEOUT_ms, true) || !m_dataReady )
			{
				if ( IsOpen() ) //leave neat
				{
					// Close stops and joins the thread before closing the client.
					Close();
				}
				throw new ConnectionException("Data collection timeout");
			}
			m_iqa.Logger.Log("[IQACore.PollingClient] Finished first poll");
			// Copying the event to a local keeps the null check and the call on the same delegate.
			var handler = Opened;
			if ( handler != null )
			{
				handler( m_iqa );
			}
			return devInfo.SoftwareVersion;
		}

		public bool IsOpen()
		{
			return m_client.IsOpen();
		}

		/// <summary>
		/// Callable even if Open never ran, thanks to the null check. Join waits for the current
		/// pass to finish, which can take up to a few device timeouts.
		/// </summary>
		public void Close()
		{
			m_pollStop = true;

			if ( m_pollThread != null && m_pollThread.IsAlive)
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Joining poll thread");
				m_pollThread.Join();
			}
			m_iqa.Logger.Log("[IQACore.PollingClient] Polling stopped");

			try
			{
				if ( m_client.IsOpen() )
				{
					m_client.Close();
				}
			}
			catch ( Exception ex )
			{
				// Client close errors are mapped, and in that case no ClosedInfo is queued.
				throw MapException( ex );
			}

			try
			{
				m_iqa.MessageQueue.QueueCoreMessage(new ClosedInfo("Connection closed", false));
			}
			catch ( InvalidOperationException )
			{
			}
			m_iqa.Logger.Log("[IQACore.PollingClient] Polling Client closed");
		}

        /// <summary>
        /// Checks power status
        /// </summary>
		/// <returns>True if power on</returns>		
		public bool CheckPower()
		{
			try	{
				// Any exception is swallowed and reported as power on, so a connect sequence is
				// not aborted.
				return m_client.CheckPower();
			}
			catch {
				m_iqa.Logger.Log("[IQACore.PollingClient] Returning power status true from exception");
				//during connect do not abort
				return true;
			}
		}

		public void SetSweepPoint( SweepPoint point )
		{
			var pmPoint = new P.SweepPoint();
			foreach (var k in point.Frequency_kHz.Keys)
			{
				// Frequencies are converted from kHz and cast to ulong, dropping any fraction:
				// 2450.5 kHz becomes 2450500. The slot is the synth's enum value, and synths
				// missing from the point keep P.SweepPoint's defaults.
				pmPoint.Frequency[(int)MapSynthToPM(k)] = (ulong)(point.Frequency_kHz[k] * 1000);
			}
			pmPoint.Averaging = point.Averaging;
			pmPoint.Timeout = point.Timeout;
			pmPoint.SettleTime = point.SettleTime;
			pmPoint.PowerCheck = point.PowerCheck;

			try
			{
				m_client.SetSweepPoint(pmPoint);
			}
			catch ( Exception ex )
			{
				throw MapException(ex, Component.IQA);
			}
		}

		/// <summary>
		/// Like the other wrappers, this forwards one command and converts failures through
		/// MapException under the IQA component.
		/// </summary>
		public void StopSweep()
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Stopping sweep");
				m_client.StopSweep();
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.IQA  );
			}
		}

		public void SetPartNumber( string pnum )
		{
			try
			{
				m_client.SetPartNumber( pnum );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.IQA  );
			}
		}

		public string GetPartNumber()
		{
			try
			{
				return m_client.GetPartNumber();
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.IQA  );
			}
		}

		public void SetBeeper( bool on, ushort interval )
		{
			try
			{
				m_client.SetBeeper( on, interval );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.IQA  );
			}
		}
		public void ClearAlarms()
		{
			try
			{
				m_client.ClearAlarms();
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.IQA  );
			}
		}

		static P.Tx MapTxToPM( TransmitterID from )
		{
			switch ( from )
			{
			case TransmitterID.Tx1:
				return P.Tx.Tx1;
			case TransmitterID.Tx2:
				return P.Tx.Tx2;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' to a ProtoMan type.");
			}
		}

		static P.FET MapFETToPM( FETID from )
		{
			switch ( from )
			{
			case FETID.PreAmp:
				return P.FET.PreAmp;
			case FETID.AmpB:
				return P.FET.AmpB;
			case FETID.AmpC:
				return P.FET.AmpC;
			case FETID.AmpD:
				return P.FET.AmpD;
			case FETID.AmpE:
				return P.FET.AmpE;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' to a ProtoMan type.");
			}
		}

		public void HPAEnable( TransmitterID device, bool on )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] HPA Enable: {0} - {1}", device, on);
				m_client.HPAEnable( MapTxToPM( device ), on );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Transmitter, device  );
			}
		}

		public float[] GetFETBiasFactors( TransmitterID device )
		{
			// No try block here, so client exceptions reach the caller unmapped.
			return m_client.GetFETBiasFactor( MapTxToPM( device ) );
		}

		public void SetFETBiasFactors( TransmitterID device, float[] factors )
		{
			try
			{
				// Null factors make ConvertAll throw, and MapException passes that exception
				// through unchanged.
				m_iqa.Logger.Log("[IQACore.PollingClient] Set Bias Factors: {0} - {1}", device, string.Join(", ", Array.ConvertAll(factors, FloatFToString)));

				m_client.SetFETBiasFactor(MapTxToPM(device), factors);
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Transmitter, device  );
			}
		}

		public static string FloatFToString( float f )
		{
			// Uses the current culture's number format.
			return f.ToString();
		}

		public void HPAShutdown()
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] HPA Shutdown");
				m_client.Shutdown();
			}
			catch ( Exception ex )
			{
				// The one-argument overload maps under Component.IQA, since shutdown is not tied
				// to one transmitter.
				throw MapException( ex  );
			}
		}

		public void SetToneSwitchState( TransmitterID device, bool on )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Set Tone state: {0} - {1}", device, on);
				m_client.SetToneSwitchState( MapTxToPM( device ), on );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Transmitter, device  );
			}
		}

		public void SetAttenuatorValue( TransmitterID device, ushort value )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Set Tx attenuator value: {0} - {1}", device, value);
				m_client.SetAttenuatorValue( MapTxToPM( device ), value );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Transmitter, device  );
			}
		}

		static P.Synth MapSynthToPM( SynthID from )
		{
			switch ( from )
			{
			case SynthID.Tx1:
				return P.Synth.Tx1;
			case SynthID.Tx2:
				return P.Synth.Tx2;
			case SynthID.RxLO1:
				return P.Synth.RxLO1;
			case SynthID.RxLO2:
				return P.Synth.RxLO2;
			default:
				throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from + "' to a ProtoMan type.");
			}
		}

		public void SetFrequency( SynthID device, double freq )
		{
			try
			{
				m_iqa.Logger.Log("Set Synth frequency: {0} - {1}", device, freq);
				// freq is in kHz and truncated after scaling, so 2450.0005 becomes 2450000.
				m_client.SetFrequency( MapSynthToPM( device ), ( ulong )( freq * 1000 ) );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Synth, device  );
			}
		}

		public void SetFrequencyStep( SynthID device, double fstep )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Set frequency step: {0} - {1}", device, fstep);
				// Same scaling as SetFrequency, but into a uint.
				m_client.SetFrequencyStep( MapSynthToPM( device ), ( uint )( fstep * 1000 ) );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Synth, device  );
			}
		}

		public void SynthEnable( SynthID device, bool on )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Synth Enable: {0} - {1}", device, on);
				m_client.SynthEnable( MapSynthToPM( device ), on );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Synth, device  );
			}
		}

		public uint GetSynthRegVal( SynthID device, byte reg )
		{
			// Exceptions are not mapped here either.
			return m_client.GetSynthRegVal( MapSynthToPM( device ), reg );
		}

		public void SetReceiverAttenuation( byte att )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Set Rx Attenuator: {0}", att);
				m_client.SetReceiverAttenuation( att );
			}
			catch ( Exception ex )
			{
				// No id is passed for receiver errors, so protocol errors become a plain
				// FirmwareException rather than RxFirmwareException.
				throw MapException( ex, Component.Receiver );
			}
		}

		public void SetReceiverBand( bool high )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] Set Rx High band: {0}", high);
				m_client.SetReceiverBand( high );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Receiver );
			}
		}

		public void Switch10MHz( bool on )
		{
			try
			{
				m_iqa.Logger.Log("[IQACore.PollingClient] 10MHz reference Enable: {0}", on);
				// Failures are reported under the Receiver component.
				m_client.Switch10MHz( on );
			}
			catch ( Exception ex )
			{
				throw MapException( ex, Component.Receiver );
			}
		}

		#endregion
	}

	/// <summary>
	/// Implements IMessage so firmware errors can be queued alongside polled data.
	/// </summary>
	public class FirmwareException : Exception, IMessage
	{
		internal FirmwareException( string m, Exception e, Component c )
			: base( m, e )
		{
			Component = c;
		}

		/// <summary>
		/// The Component that this firmware exception is associated with
		/// </summary>
		public Component Component;

		private bool m_handled;
		public bool Handled
		{
			get { return m_handled; }
			set { m_handled = value; }
		}

		/// <summary>
		/// Two firmware exceptions count as equal when both wrap a ProtoManException of the same
		/// Type, whatever their message or component; in every other case the base Equals decides.
		/// </summary>
		public override bool Equals( object obj )
		{
			if ( obj is FirmwareException )
			{
				var f = ( FirmwareException )obj;
				if ( f.InnerException is ProtoManException && InnerException is ProtoManException )
				{
					return ( (ProtoManException)f.InnerException ).Type == ( (ProtoManException)InnerException ).Type;
				}
			}
			return base.Equals( obj );
		}

		public override int GetHashCode()
		{
			// Hash codes come from the base implementation, not from the Type compared in Equals.
			return base.GetHashCode();
		}
}
	/// <summary>
	/// Adds the transmitter id, set by MapException or by the transmitter poll.
	/// </summary>
	public class TxFirmwareException : FirmwareException
	{
		internal TxFirmwareException( string m, Exception e, TransmitterID id )
			: base( m, e, Component.Transmitter )
		{
			ID = id;
		}

		public TransmitterID ID;
	}
	/// <summary>
	/// Fixes the component to Receiver and adds no id.
	/// </summary>
	public class RxFirmwareException : FirmwareException
	{
		internal RxFirmwareException( string m, Exception e )
			: base( m, e, Component.Receiver )
		{
		}
	}
	/// <summary>
	/// Adds the synth id, and the component is fixed to Synth.
	/// </summary>
	public class SynthFirmwareException : FirmwareException
	{
		internal SynthFirmwareException( string m, Exception e, SynthID id )
			: base( m, e, Component.Synth )
		{
			ID = id;
		}

		public SynthID ID;
	}
}
