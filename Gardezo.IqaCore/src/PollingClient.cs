/*
 * Connects to an iQA device and turns its protocol traffic into messages on the owning Iqa's
 * message queue. The protocol client is built from a connection string, with its transport chosen
 * by name from a static registry of stream factories. Open checks that the local and remote
 * versions are compatible, then starts a background poll thread. That thread either reads sweep
 * results or reads device, synthesiser, transmitter and receiver status. Open blocks until the
 * first full status cycle sets m_dataReady and signals the reset event. Close stops and joins the
 * thread before closing the client. Command methods convert Iqa identifiers to protocol enums,
 * forward them to the client and pass failures through MapException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.ObjectModel;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Protoman;
using Gardezo.IqaCore.ProtoMan;
using Gardezo.IqaCore.Sweeping;
using System.Diagnostics;
using PmIqa = Gardezo.IqaCore.ProtoMan.Iqa;

namespace Gardezo.IqaCore
{
	/// <summary>
	/// Shares one protocol client between the poll thread and callers of the public command
	/// methods.
	/// </summary>
	class PollingClient
	{
        /// <summary>
        /// Owning device object; it supplies the logger, the message queue, the sweeper state and
        /// the transmitter configuration read on each poll.
        /// </summary>
        private readonly Iqa m_iqa;
        /// <summary>
        /// Created once in the constructor and never replaced, so reopening after Close reuses this
        /// same client.
        /// </summary>
        private readonly PmIqa.Client m_client;

        #region constants
        /// <summary>
        /// Open waits this long on m_polledResetEvent; when it expires, Open closes the client and
        /// throws a ConnectionException.
        /// </summary>
        const int DATA_TIMEOUT_ms = 15000; // maximum time to allow to collect the first set of data
        /// <summary>
        /// The loop sleeps for this interval minus the time the iteration took: a 20 ms iteration
        /// sleeps 30 ms, and one of 50 ms or more does not sleep.
        /// </summary>
        const int POLL_INTERVAL_ms = 50; // maximum frequency of iQA data collection update, in milliseconds
        /// <summary>
        /// After this sleep the loop restarts at once, skipping the interval sleep and the loop
        /// timing.
        /// </summary>
        const int CACHE_WAIT_ms = 10;       // Wait time when cache hasn't updated
        /// <summary>
        /// Passed only to the USB stream factory.
        /// </summary>
        const int POLL_TIMEOUT_ms = 1000; // Timeout for a command/reply
        const int TIME_TO_SYNTH_LOCK_ms = 10000;
        #endregion constants

        #region Polling thread
        /// <summary>
        /// Created in Open and joined by Close.
        /// </summary>
        Thread m_pollThread;
        /// <summary>
        /// Checked only at the top of each loop iteration, so Close waits for the current iteration
        /// to finish.
        /// </summary>
        bool m_pollStop;
        /// <summary>
        /// Replaced on every Open. The poll thread sets it after the first full cycle, and also
        /// when it exits through an exception, so Open never waits the whole timeout for a thread
        /// that has died.
        /// </summary>
        AutoResetEvent m_polledResetEvent;
        /// <summary>
        /// False until the first full status cycle ends. Until then the cache-number check and
        /// maxPIC tracking are skipped, and the receiver is read only once per cycle.
        /// </summary>
        bool m_dataReady;
        /// <summary>
        /// Backing field for FastRxPollEnable.
        /// </summary>
        private bool m_pollRxAlways;
        #endregion Polling thread

        /// <summary>
        /// Keyed by each factory's Name; the "Stream" value of a connection string must match one
        /// of these keys.
        /// </summary>
        static Dictionary<string, IStreamFactory> m_streamFactories = new Dictionary<string, IStreamFactory>();

        /// <summary>
        /// Registers the USB, serial and PDP transports once per process. Registering another
        /// factory under one of these names later throws.
        /// </summary>
        static PollingClient()
        {
            AddStreamFactory(new FtdiSharp.FtUsbStreamFactory("IqaUsb", DeviceType.Iqa, -1, -1, POLL_TIMEOUT_ms));
            AddStreamFactory(new Serial.SerialStreamFactory("IqaSerial"));
            AddStreamFactory(new Pdp.PdpStreamFactory("IqaPdp"));
        }

        /// <summary>
        /// Reads the serial number (null if absent) and builds the client. When the client reports
        /// that it closed, the handler moves the queueing of a ClosedInfo and the raising of Closed
        /// onto a thread-pool thread, so the client's callback returns without waiting for either.
        /// Closed is raised with the Iqa as its sender.
        /// </summary>
        public PollingClient(Iqa iqa, string connectionString)
        {
            UsbSerialNumber = connectionString.GetString("SerialNumber", null);
            m_iqa = iqa;
            m_client = CreateClient(connectionString);
            m_client.Closed += (sender, e) =>
            {
                var info = new ClosedInfo(e.Message, e.Error);
                ThreadPool.QueueUserWorkItem(b =>
                {
                    try
                    {
                        // A queue that has stopped accepting messages throws
                        // InvalidOperationException; the catch below drops the message, and Closed
                        // is still raised.
                        m_iqa.MessageQueue.QueueCoreMessage(info);
                    }
                    catch (InvalidOperationException)
                    {
                        // Couldn't queue message because the queue is no longer accepting messages. So just ignore this one.
                    }
                    if (Closed != null)
                    {
                        Closed(iqa, info);
                    }
                });
            };
        }

        /// <summary>
        /// Taken from the connection string's "SerialNumber" key, or null when that key is missing.
        /// </summary>
        public string UsbSerialNumber { get; private set; }

        public event Iqa.ClosedEventHandler Closed;
        public event Iqa.OpenedEventHandler Opened;

        /// <summary>
        /// After the first full cycle, a true value makes the poll loop read the receiver and queue
        /// a MeasurementInfo before every synthesiser and every transmitter poll, not just once at
        /// the end. HWPoll sets this to true when it starts, so any value set before Open is
        /// overwritten.
        /// </summary>
        public bool FastRxPollEnable
        {
            get
            {
                return m_pollRxAlways;
            }
            set
            {
                m_pollRxAlways = value;
            }
        }

        /// <summary>
        /// Exposes the registry as a read-only view; additions still go through AddStreamFactory.
        /// </summary>
        public static IReadOnlyDictionary<string, IStreamFactory> StreamFactories
        {
            get
            {
                return m_streamFactories;
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a factory with the same Name is already
        /// registered.
        /// </summary>
        public static void AddStreamFactory(IStreamFactory factory)
        {
            m_streamFactories.Add(factory.Name, factory);
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown name.
        /// </summary>
        public static IStreamFactory GetStreamFactory(string stream)
        {
            IStreamFactory factory;
            if (!m_streamFactories.TryGetValue(stream, out factory))
            {
                return null;
            }
            return factory;
        }
        /// <summary>
        /// Reads "Stream", "Debug" (default false) and "MainLoopSleepTime_ms" (default 0). An
        /// unknown Stream name makes GetStreamFactory return null, so the Create call throws a
        /// NullReferenceException. The constructor passes no logger, so the client receives null.
        /// </summary>
        private PmIqa.Client CreateClient(string connectionString, Logger logger = null)
        {
            var name = connectionString.GetString("Stream");
            bool debug = connectionString.GetBoolean("Debug", false);
            int sleepTime = connectionString.GetInt32("MainLoopSleepTime_ms", 0);
            return new PmIqa.Client(GetStreamFactory(name).Create(connectionString), debug, sleepTime, logger);
        }

        /// <summary>
        /// Shorthand for failures that belong to no specific part; it tags them as Component.Iqa.
        /// </summary>
        static Exception MapException(Exception e)
        {
            return PollingClient.MapException(e, Component.Iqa);
        }

        static Exception MapException(Exception e, Component c)
        {
            return PollingClient.MapException(e, c, null);
        }

        /// <summary>
        /// A ConnectionException is re-wrapped with the same message. A VersionException becomes a
        /// ConnectionException with the version appended in quotes. A ProtomanException becomes a
        /// transmitter or synthesiser firmware exception when the component and the type of o
        /// match; otherwise it becomes a FirmwareException tagged with c. Any other exception is
        /// returned unchanged, including the ArgumentException from a failed ID mapping.
        /// </summary>
        static Exception MapException(Exception e, Component c, object o)
        {
            if (e is ConnectionException)
            {
                return new ConnectionException(e.Message, e);
            }
            else if (e is VersionException)
            {
                return new ConnectionException(((VersionException)e).Message + " '" + ((VersionException)e).Version.ToString() + "'", e);
            }
            else if (e is PmIqa.ProtomanException)
            {
                if (c == Component.Transmitter && o is TransmitterID)
                {
                    return new TxFirmwareException(e.Message, e, (TransmitterID)o);
                }
                else if (c == Component.Synth && o is SynthId)
                {
                    return new SynthFirmwareException(e.Message, e, (SynthId)o);
                }
                else
                {
                    return new FirmwareException(e.Message, e, c);
                }
            }
            return e;
        }

        /// <summary>
        /// The poll loop calls this outside its try blocks. An enum value with no case here throws
        /// ArgumentException, which reaches HWPoll's outer catch and ends the poll thread.
        /// </summary>
        static SynthId MapSynthFromPM(PmIqa.Synth from)
        {
            switch (from)
            {
                case PmIqa.Synth.Tx1:
                    return SynthId.Tx1;
                case PmIqa.Synth.Tx2:
                    return SynthId.Tx2;
                case PmIqa.Synth.RxLO1:
                    return SynthId.RxLo1;
                case PmIqa.Synth.RxLO2:
                    return SynthId.RxLo2;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' to an IQA type.");
            }
        }

        /// <summary>
        /// MapSweepInfo uses array indices cast to PmIqa.Tx, so a TxRawPower array longer than the
        /// defined cases throws here.
        /// </summary>
        static TransmitterID MapTxFromPM(PmIqa.Tx from)
        {
            switch (from)
            {
                case PmIqa.Tx.Tx1:
                    return TransmitterID.Tx1;
                case PmIqa.Tx.Tx2:
                    return TransmitterID.Tx2;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' to an IQA type.");
            }
        }

        /// <summary>
        /// Alarms is cast through ulong into the IqaAlarmId flags, so every alarm bit carries over
        /// unchanged.
        /// </summary>
        static IqaInfo MapInfo(PmIqa.Info pmInfo)
        {
            return new IqaInfo(pmInfo.CacheNumber)
            {
                VoltPIC_mV = pmInfo.VoltPIC,
                Volt10MHzDetect_mV = pmInfo.Volt10MHzDetect,
                Volt5VA_mV = pmInfo.Voltage5VA,
                Volt26VA_mV = pmInfo.Voltage26VA,
                CachePeriod_ms = pmInfo.CachePeriod,
                PollInterval_ms = pmInfo.PollInterval,
                AlarmFlags = (IqaAlarmId)(ulong)pmInfo.Alarms
            };
        }

        /// <summary>
        /// An OEM HPA reports through the first FET record: its Vgs field is reported as Vswr and
        /// its Ids1 as SupplyCurrent_mA.
        /// </summary>
        static OemHpaInfo MapOemHpaInfo(PmIqa.FETInfo pmInfo)
        {
            return new OemHpaInfo()
            {
                Vswr = pmInfo.Vgs,
                SupplyCurrent_mA = pmInfo.Ids1
            };
        }

        /// <summary>
        /// Called with the FET array index cast to PmIqa.FET. An index with no case throws
        /// ArgumentException, which the Tx poll's catch does not handle.
        /// </summary>
        static FetInfo MapFETInfo(PmIqa.FET fet, PmIqa.FETInfo pmInfo)
        {
            FETID id;
            switch (fet)
            {
                case PmIqa.FET.PreAmp:
                    id = FETID.PreAmp;
                    break;
                case PmIqa.FET.AmpB:
                    id = FETID.AmpB;
                    break;
                case PmIqa.FET.AmpC:
                    id = FETID.AmpC;
                    break;
                case PmIqa.FET.AmpD:
                    id = FETID.AmpD;
                    break;
                case PmIqa.FET.AmpE:
                    id = FETID.AmpE;
                    break;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + fet.ToString() + "' to an IQA type.");
            }
            return new FetInfo(id)
            {
                VGS_mV = pmInfo.Vgs,
                IDS1_mA = pmInfo.Ids1,
                IDS2_mA = pmInfo.Ids2
            };
        }

        /// <summary>
        /// Needs AmpB, AmpC, AmpD and AmpE in the dictionary, or the indexer throws
        /// KeyNotFoundException. All four IDS2 values are read before the loop because the loop
        /// overwrites them. For example, with IDS2 values B=10, C=20, D=30 and E=40, AmpB ends with
        /// IDS1=10 and IDS2=20, AmpC with 30 and 40, and AmpD and AmpE with zeros. PreAmp is left
        /// as it was.
        /// </summary>
        static void RearrangeFETs(ref Dictionary<FETID, FetInfo> fets)
        {
            //Normal firmware:          Modified firmware:
            //AMPB   AMPC               AMPB   AMPC
            //  1   1                     1   1
            //  2   2                     2   2
            //-AMPD------               -AMPE--
            //  3   3                     3   3
            //  4   4                     4   4
            //-AMPE------               --------
            ushort ampB_ids2 = fets[FETID.AmpB].IDS2_mA;
            ushort ampC_ids2 = fets[FETID.AmpC].IDS2_mA;
            ushort ampD_ids2 = fets[FETID.AmpD].IDS2_mA;
            ushort ampE_ids2 = fets[FETID.AmpE].IDS2_mA;
            // The assignments change the FetInfo objects, not the dictionary, so the key
            // enumeration is not invalidated.
            foreach (FETID key in fets.Keys)
            {
                switch (key)
                {
                    case FETID.AmpB:
                        fets[key].IDS2_mA = ampC_ids2;
                        fets[key].IDS1_mA = ampB_ids2;
                        break;
                    case FETID.AmpC:
                        fets[key].IDS2_mA = ampE_ids2;
                        fets[key].IDS1_mA = ampD_ids2;
                        break;
                    case FETID.AmpD:
                        fets[key].IDS2_mA = 0;
                        fets[key].IDS1_mA = 0;
                        break;
                    case FETID.AmpE:
                        fets[key].IDS2_mA = 0;
                        fets[key].IDS1_mA = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Any state without a case throws ArgumentException; in the poll loop this comes from
        /// inside the Tx poll and sweep poll try blocks, but only ProtomanException is caught
        /// there.
        /// </summary>
        static TxState MapHPAState(PmIqa.TxState from)
        {
            switch (from)
            {
                case PmIqa.TxState.Off:
                    return TxState.Off;
                case PmIqa.TxState.Biasing:
                    return TxState.Biasing;
                case PmIqa.TxState.Biased:
                    return TxState.Biased;
                case PmIqa.TxState.RFOn:
                    return TxState.RFOn;

                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' from a ProtoMan type.");
            }
        }

        /// <summary>
        /// In OEM mode the OemHpa record is filled and FET stays unset. Otherwise one FetInfo is
        /// built per FET array entry, optionally reshuffled by RearrangeFETs, and wrapped
        /// read-only. The alarm, attenuator and preamp fields are copied in both modes.
        /// </summary>
        static void MapTxInfo(TransmitterInfo info, PmIqa.TxInfo pmInfo, bool rearrangeFETs, bool oemHpa)
        {
            info.State = MapHPAState(pmInfo.State);
            info.RawPower_mV = pmInfo.RawPower;
            // Reports the hotter of the two readings, so either sensor can raise the reported
            // value.
            info.Temperature_degC = Math.Max(pmInfo.Temperature[0], pmInfo.Temperature[1]); // [0] is interface board, [1] is ALC HPA
            if (oemHpa)
            {
                info.OemHpa = MapOemHpaInfo(pmInfo.FET[0]);
                info.OemHpa.InterfaceboardTemperature_C = pmInfo.Temperature[0];
                info.OemHpa.Temperature_C = pmInfo.Temperature[1];
            }
            else
            {
                var fets = new Dictionary<FETID, FetInfo>();
                for (int i = 0; i < pmInfo.FET.Length; ++i)
                {
                    var finfo = MapFETInfo((PmIqa.FET)i, pmInfo.FET[i]);
                    fets.Add(finfo.ID, finfo);
                }
                if (rearrangeFETs)
                {
                    RearrangeFETs(ref fets);
                }
                info.FET = new ReadOnlyDictionary<FETID, FetInfo>(fets);
            }
            info.AlarmFlags = (TransmitterAlarmId)(ulong)pmInfo.Alarms;
            info.AttenuatorValue_mV = pmInfo.AttValue;
            info.AttenuatorFeedback_mV = pmInfo.AttFeedback;
            info.PreAmpLevel_mV = pmInfo.PreAmpLevel;
            info.PreAmp1Bias_mV = pmInfo.PreAmp1Bias;
            info.PreAmp2Bias_mV = pmInfo.PreAmp2Bias;
        }

        static void MapRxInfo(ReceiverInfo info, PmIqa.RxInfo pmInfo)
        {
            info.RawPower = pmInfo.RawPower;
            info.AttenuatorValue = pmInfo.AttValue;
            info.Amp1ABias_mV = pmInfo.Amp1ABias;
            info.Amp1BBias_mV = pmInfo.Amp1BBias;
            info.Amp2ABias_mV = pmInfo.Amp2ABias;
            info.Amp2BBias_mV = pmInfo.Amp2BBias;
        }

        /// <summary>
        /// Frequency and step are divided by 1000 for the kHz fields; for example, 2,450,000,000
        /// becomes 2,450,000. The voltages are copied unchanged.
        /// </summary>
        static void MapSynthInfo(SynthInfo info, PmIqa.SynthInfo pmInfo)
        {
            info.Frequency_kHz = pmInfo.Frequency / 1E3;
            info.FreqStep_kHz = pmInfo.FreqStep / 1E3;
            info.BufferBiasVoltage_mV = pmInfo.BufferBiasVoltage;
            info.OutputLevelVoltage_mV = pmInfo.OutputLevelVoltage;
            info.VCOControlVoltage_mV = pmInfo.VCOControlVoltage;
            info.LockDetectVoltage_mV = pmInfo.LockDetectVoltage;
        }

        /// <summary>
        /// The Rx raw power is the mean of the summed samples, done in double; for example, a sum
        /// of 900 over 3 samples gives 300. A zero count gives NaN or infinity, not an exception.
        /// </summary>
        static void MapSweepInfo(SweepInfo info, PmIqa.SweepInfo pmInfo)
        {
            info.CacheNumber = pmInfo.CacheNumber;
            info.PointTime_ms = pmInfo.PointTime;
            info.RxRawPower = (double)pmInfo.RxRawPowerSum / (double)pmInfo.RxRawPowerCount;
            info.RxAttenuator_dB = pmInfo.RxAttValue;
            info.SampleCount = pmInfo.RxRawPowerCount;
            // The loop runs to TxRawPower's length and reads TxState and TxAttValue at the same
            // index, so those arrays must be at least as long.
            for (int tx = 0; tx < pmInfo.TxRawPower.Length; tx++)
            {
                info.TxState[MapTxFromPM((PmIqa.Tx)tx)] = MapHPAState(pmInfo.TxState[tx]);
                info.TxRawPower_mV[MapTxFromPM((PmIqa.Tx)tx)] = pmInfo.TxRawPower[tx];
                info.TxAttenuator_mV[MapTxFromPM((PmIqa.Tx)tx)] = pmInfo.TxAttValue[tx];
            }
            for (int synth = 0; synth < pmInfo.Frequency.Length; synth++)
            {
                info.Frequency_kHz[MapSynthFromPM((PmIqa.Synth)synth)] = pmInfo.Frequency[synth] / 1E3;
            }
        }

        #region Polling

        /// <summary>
        /// Body of the poll thread. In sweep mode each iteration makes one SweepPoll. In status
        /// mode it makes an info Poll, one poll per synthesiser, one per transmitter, and a final
        /// receiver read with a MeasurementInfo. Each failed part queues a firmware exception and
        /// the loop carries on. A ConnectionException ends the thread with only console output; any
        /// other exception is queued and logged before the thread ends.
        /// </summary>
        void HWPoll()
        {
            m_iqa.Logger.LogInfo("[IQACore.PollingClient] Starting HW Poll Thread");

            // These two values appear only in the final log line.
            long maxLoop = 0;
            long maxPIC = 0;
            Stopwatch fullstopwatch = new Stopwatch();
            Stopwatch sw = new Stopwatch();

            // Starts false, so the first cycle reads the receiver only once, at the end.
            bool RxPolled = false;
            FastRxPollEnable = true;

            fullstopwatch.Restart();
            try
            {

                // Holds the last cache number queued. Every record built in the same iteration is
                // stamped with it, so they can be matched up.
                byte CacheNumber = 0;
                while (m_pollStop != true)
                {
                    sw.Restart();
                    // While a sweep runs, no status polling is done and the end-of-loop sleep is
                    // zero.
                    if (m_iqa.Sweeper.Running)
                    {
                        try
                        {
                            PmIqa.SweepInfo pmsInfo = m_client.SweepPoll();
                            // A result that is not ready queues nothing, and the next SweepPoll
                            // follows at once.
                            if (pmsInfo.Ready == true)
                            {
                                SweepInfo sweepInfo = new SweepInfo();
                                MapSweepInfo(sweepInfo, pmsInfo);
                                m_iqa.MessageQueue.QueueCoreMessage(sweepInfo);
                            }
                        }
                        catch (PmIqa.ProtomanException e)
                        {
                            m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException(e.Message, e, Component.Iqa));
                        }
                    }
                    else
                    {
                        try
                        {
                            PmIqa.Info pmInfo = m_client.Poll();
                            IqaInfo info;
                            // The iteration is abandoned when the firmware has no record yet or,
                            // once data is flowing, when Iqa.CacheUpdated returns false for the
                            // new and the previous cache numbers.
                            if (pmInfo.Ready == false ||
                                (m_dataReady && !Iqa.CacheUpdated(pmInfo.CacheNumber, CacheNumber, 1)))
                            {
                                System.Threading.Thread.Sleep(CACHE_WAIT_ms);
                                // This continue returns to the top of the loop, so the maxLoop
                                // update and the interval sleep are skipped for this pass.
                                continue; // skip if don't have a cached record yet
                            }

                            info = MapInfo(pmInfo);
                            // Updated before the synthesiser and transmitter polls so that they
                            // share this number.
                            CacheNumber = info.CacheNumber;
                            m_iqa.MessageQueue.QueueCoreMessage(info);
                            if (m_dataReady && info.PollInterval_ms > maxPIC)
                            {
                                maxPIC = info.PollInterval_ms;
                            }
                        }
                        catch (PmIqa.ProtomanException e)
                        {
                            m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException("Error retrieving iQA information", e, Component.Iqa));
                        }

                        // Poll Synths
                        foreach (PmIqa.Synth pmId in Enum.GetValues(typeof(PmIqa.Synth)))
                        {

                            if (RxPolled == true)
                            {
                                try
                                {
                                    var rxInfo = new ReceiverInfo(CacheNumber);
                                    MapRxInfo(rxInfo, m_client.RxPoll());
                                    m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
                                }
                                catch (PmIqa.ProtomanException e)
                                {
                                    m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException("Error retrieving receiver information", e));
                                }

                                // The elapsed time runs from the start of this iteration.
                                m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, CacheNumber, sw.ElapsedMilliseconds));
                            }


                            // Mapped outside the try block, so a mapping failure ends the thread.
                            SynthId id = MapSynthFromPM(pmId);
                            try
                            {
                                var synthInfo = new SynthInfo(id, CacheNumber);
                                MapSynthInfo(synthInfo, m_client.SynthPoll(pmId));
                                m_iqa.MessageQueue.QueueCoreMessage(synthInfo);
                            }
                            catch (PmIqa.ProtomanException e)
                            {
                                m_iqa.MessageQueue.QueueCoreMessage(new SynthFirmwareException(string.Format("Error retrieving {0} synthesiser information", id), e, id));
                            }
                        }

                        // Poll Txs
                        foreach (PmIqa.Tx pmId in Enum.GetValues(typeof(PmIqa.Tx)))
                        {
                            if (RxPolled == true)
                            {
                                try
                                {
                                    var rxInfo = new ReceiverInfo(CacheNumber);
                                    MapRxInfo(rxInfo, m_client.RxPoll());
                                    m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
                                }
                                catch (PmIqa.ProtomanException e)
                                {
                                    m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException("Error retrieving receiver information", e));
                                }

                                m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, CacheNumber, sw.ElapsedMilliseconds));
                            }

                            TransmitterID id = MapTxFromPM(pmId);
                            try
                            {
                                var txInfo = new TransmitterInfo(id, CacheNumber);
                                // The configuration flags are read on every poll, so a change
                                // takes effect at the next cycle.
                                MapTxInfo(txInfo, m_client.TxPoll(pmId), m_iqa.Configuration.Tx.AlternateFETConfiguration, m_iqa.Configuration.Tx.OemHpa);
                                m_iqa.MessageQueue.QueueCoreMessage(txInfo);
                            }
                            catch (PmIqa.ProtomanException e)
                            {
                                m_iqa.MessageQueue.QueueCoreMessage(new TxFirmwareException(string.Format("Error retrieving {0} t information", id), e, id));
                            }
                        }

                        {
                            try
                            {
                                // This receiver read runs once per status cycle whatever RxPolled
                                // is.
                                var rxInfo = new ReceiverInfo(CacheNumber);
                                MapRxInfo(rxInfo, m_client.RxPoll());
                                m_iqa.MessageQueue.QueueCoreMessage(rxInfo);
                            }
                            catch (PmIqa.ProtomanException e)
                            {
                                m_iqa.MessageQueue.QueueCoreMessage(new RxFirmwareException("Error retrieving receiver information", e));
                            }

                            m_iqa.MessageQueue.QueueCoreMessage(new MeasurementInfo(m_iqa, CacheNumber, sw.ElapsedMilliseconds));
                        }

                        // Only the first complete cycle takes this path. It marks the data as
                        // ready and wakes Open. The continue skips the interval sleep, so the
                        // second cycle starts at once, and RxPolled stays false for it.
                        if (m_dataReady == false)
                        {
                            m_dataReady = true;
                            m_polledResetEvent.Set();
                            // Cause the thread to yield, so that the main thread that's waiting has a chance to notice.
                            System.Threading.Thread.Sleep(0);
                            continue;
                        }
                        else if (FastRxPollEnable == true)
                        {
                           
                            RxPolled = true;
                        }
                        else
                        {
                           
                            RxPolled = false;
                        }
                    }

                    int time_ms = (int)sw.ElapsedMilliseconds;
                    if (time_ms > maxLoop)
                    {
                        maxLoop = time_ms;
                    }

                    // For example, a 35 ms status cycle sleeps 15 ms; a sweep never sleeps.
                    System.Threading.Thread.Sleep((m_iqa.Sweeper.Running) ? 0 : Math.Max(0, (POLL_INTERVAL_ms - time_ms)));

                } // while (loop)

            }
            catch (ConnectionException e)
            {
                // Wakes a waiting Open, which then finds m_dataReady false and throws its timeout
                // error. Nothing is queued for this case.
                m_polledResetEvent.Set();
                Console.WriteLine("{0}\r\n{1}", e.Message, e.StackTrace);
            }
            catch (Exception e)
            {
                // The event is set before queueing, so Open is released even if the queue rejects
                // the message.
                m_polledResetEvent.Set();
                try
                {
                    m_iqa.MessageQueue.QueueCoreMessage(new FirmwareException("HWPoll Error", e, Component.Iqa));
                    m_iqa.Logger.LogError("[IQACore.PollingClient] HWPoll Error.", e);
                }
                catch (InvalidOperationException)
                {
                    // The message cannot be queued because the PERUSE message queue is not allowing messages at this time. So just ignore this one.
                }
            }

            sw.Stop();
            fullstopwatch.Stop();

            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Leaving HWPoll Thread. Max Loop: {maxLoop}, Max PIC: {maxPIC}");
        }

        #endregion Polling

        #region Methods

        /// <summary>
        /// Opens the client and checks version compatibility. It then starts the poll thread and
        /// blocks until the first full status cycle, and finally raises Opened and returns the
        /// device's software version. A failed connection is logged with the original exception;
        /// the thrown ConnectionException carries only the message.
        /// </summary>
        public string Open()
        {
            VersionInfo info;
            try
            {
                m_iqa.Logger.LogInfo("[IQACore.PollingClient] Client opening");
                info = m_client.Open();
            }
            catch (Exception e)
            {
                var msg = "[IQACore.PollingClient] Failed to connect to Device.\r\n" + e.Message;
                if (e is VersionException)
                {
                    msg += " (" + ((VersionException)e).Version.ToString() + ")";
                }
                m_iqa.Logger.LogError(msg, e);
                throw new ConnectionException(msg);
            }

            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Checking compatibility: (Local) {m_client.VersionInfo} vs {info} (Remote)");
            // Picks a message from the kind of mismatch. A different protocol name means the wrong
            // device; a higher remote core or protocol version means the software needs updating;
            // anything else means the device is older. The client is closed before the throw.
            if (!m_client.VersionInfo.IsCompatibleWith(info))
            {
                m_client.Close();
                string msg;
                if (info.ProtocolName != m_client.VersionInfo.ProtocolName)
                {
                    msg = "Incorrect device for this software. Please confirm it is an iQA you are connected to";
                }
                else if (info.CoreVersion > m_client.VersionInfo.CoreVersion || info.ProtocolVersion > m_client.VersionInfo.ProtocolVersion)
                {
                    msg = "Device is using a newer communications protocol. Please update software";
                }
                else
                {
                    msg = "Device uses an older, incompatible communications protocol.\r\nPlease use the older supplied software or discuss upgrading your unit with your local service center";
                }
                m_iqa.Logger.LogWarning($"[IQACore.PollingClient] {msg}\r\nDevice: {info}\r\nSoftware: {m_client.VersionInfo}");
                throw new ConnectionException($"{msg}\r\nDevice: {info}\r\nSoftware: {m_client.VersionInfo}");
            }

            m_iqa.Logger.LogInfo("[IQACore.PollingClient] Starting first poll");
            
            // Then set DataReady flag to false and start the poll thread
            m_dataReady = false;
            m_polledResetEvent = new AutoResetEvent(false);
            // As a background thread it does not keep the process alive.
            m_pollThread = new Thread(HWPoll) { Name = "IQAPollingThread", Priority = ThreadPriority.Highest, IsBackground = true };
            m_pollStop = false;
            m_pollThread.Start();

            // Success needs both the signal and m_dataReady, because the thread's exception paths
            // set the event without setting the flag.
            if (!m_polledResetEvent.WaitOne(DATA_TIMEOUT_ms, true) || !m_dataReady)
            {
                // This shouldn't happen, if it does, somehow the HWPoll thread completed or timed out.
                if (IsOpen())
                {
                    // Close sets the stop flag and joins the thread before closing the client.
                    Close();
                }
                throw new ConnectionException("Data collection timeout");
            }

            m_iqa.Logger.LogInfo("[IQACore.PollingClient] Finished first poll");

            if (Opened != null)
            {
                Opened(m_iqa);
            }
            return info.SoftwareVersion;
        }

        public bool IsOpen()
        {
            return m_client.IsOpen();
        }

        /// <summary>
        /// Stops the poll thread first so that no poll is in progress while the client closes. The
        /// join waits for the current iteration. Client close errors pass through MapException,
        /// which skips queueing the ClosedInfo. A queue that refuses messages is ignored.
        /// </summary>
        public void Close()
        {
            m_pollStop = true;
            if (m_pollThread != null && m_pollThread.IsAlive)
            {
                m_iqa.Logger.LogInfo("[IQACore.PollingClient] Joining poll thread");
                m_pollThread.Join();
            }
            m_iqa.Logger.LogInfo("[IQACore.PollingClient] Polling stopped");

            try
            {
                if (m_client.IsOpen())
                {
                    m_client.Close();
                }
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
            try
            {
                m_iqa.MessageQueue.QueueCoreMessage(new ClosedInfo("Connection closed", false));
            }
            catch (InvalidOperationException)
            {
                // Couldn't queue message because the queue is no longer accepting messages. So just ignore this one.
            }

            m_iqa.Logger.LogInfo("[IQACore.PollingClient] Polling Client closed");
        }

        /// <summary>
        /// Errors pass through unmapped.
        /// </summary>
        public bool CheckPower()
        {
            return m_client.CheckPower();
        }

        /// <summary>
        /// Only the synthesisers present in the point are set, each at the array index of its
        /// protocol enum value. The kHz values are multiplied by 1000 and truncated; for example,
        /// 2450.0005 kHz becomes 2450000. The remaining fields are copied as given.
        /// </summary>
        public void SetSweepPoint(SweepPoint point)
        {
            var pmPoint = new PmIqa.SweepPoint();
            foreach (SynthId syn in point.Frequency_kHz.Keys)
            {
                pmPoint.Frequency[(int)MapSynthToPM(syn)] = (ulong)(point.Frequency_kHz[syn] * 1E3);
            }
            pmPoint.Averaging = point.Averaging;
            pmPoint.Timeout = point.Timeout;
            pmPoint.SettleTime = point.SettleTime;
            pmPoint.PowerCheck = point.PowerCheck;

            try
            {
                m_iqa.Logger.LogDebug("[IQACore.PollingClient] SetSweepPoint: " + string.Join(", ", point.Frequency_kHz));
                m_client.SetSweepPoint(pmPoint);
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        /// <summary>
        /// Protocol errors come back as FirmwareException tagged Component.Iqa.
        /// </summary>
        public void StopSweep()
        {
            try
            {
                m_iqa.Logger.LogInfo("[IQACore.PollingClient] Stopping sweep");
                m_client.StopSweep();
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        /// <summary>
        /// Like the following wrappers without a device argument, any protocol error is reported as
        /// a FirmwareException for Component.Iqa.
        /// </summary>
        public void SetPartNumber(string pnum)
        {
            try
            {
                m_client.SetPartNumber(pnum);
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        public string GetPartNumber()
        {
            try
            {
                return m_client.GetPartNumber();
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        public void SetBeeper(bool on, ushort interval)
        {
            try
            {
                m_client.SetBeeper(on, interval);
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        /// <summary>
        /// Errors are mapped the same way as in the other wrappers without a device argument.
        /// </summary>
        public void ClearAlarms()
        {
            try
            {
                m_client.ClearAlarms();
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        #endregion Methods

        #region HPA

        /// <summary>
        /// Inverse of MapTxFromPM; it runs inside the callers' try blocks, so an unknown ID
        /// surfaces as an unchanged ArgumentException.
        /// </summary>
        static PmIqa.Tx MapTxToPM(TransmitterID from)
        {
            switch (from)
            {
                case TransmitterID.Tx1:
                    return PmIqa.Tx.Tx1;
                case TransmitterID.Tx2:
                    return PmIqa.Tx.Tx2;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' to a ProtoMan type.");
            }
        }

        /// <summary>
        /// Gives the protocol FET for each of the five FET IDs and throws ArgumentException for any
        /// other.
        /// </summary>
        static PmIqa.FET MapFETToPM(FETID from)
        {
            switch (from)
            {
                case FETID.PreAmp:
                    return PmIqa.FET.PreAmp;
                case FETID.AmpB:
                    return PmIqa.FET.AmpB;
                case FETID.AmpC:
                    return PmIqa.FET.AmpC;
                case FETID.AmpD:
                    return PmIqa.FET.AmpD;
                case FETID.AmpE:
                    return PmIqa.FET.AmpE;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' to a ProtoMan type.");
            }
        }

        /// <summary>
        /// Passing the device to MapException turns a protocol error into a TxFirmwareException
        /// carrying that transmitter.
        /// </summary>
        public void HPAEnable(TransmitterID device, bool on)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] HPA Enable: {device} - {on}");
            try
            {
                m_client.HPAEnable(MapTxToPM(device), on);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Transmitter, device);
            }
        }
        /// <summary>
        /// Uses the current culture's default formatting; SetFETBiasFactors uses it only to build
        /// the log line.
        /// </summary>
        static public string FloatFToString(float f)
        {
            return f.ToString();
        }

        /// <summary>
        /// Errors here reach the caller unmapped.
        /// </summary>
        public float[] GetFETBiasFactors(TransmitterID device)
        {
            return m_client.GetFETBiasFactor(MapTxToPM(device));
        }

        public void SetFETBiasFactors(TransmitterID device, float[] factors)
        {
            m_iqa.Logger.LogDebug($"[IQACore.PollingClient] Set Bias Factors: {device} - {string.Join(", ", Array.ConvertAll(factors, new Converter<float, string>(FloatFToString)))}");
            try
            {
                m_client.SetFETBiasFactor(MapTxToPM(device), factors);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Transmitter, device);
            }
        }

        /// <summary>
        /// Reads the first bias factor and truncates it; for example, 12.7 gives 12. This mirrors
        /// the array layout written by SetHpaAttenuation_dB.
        /// </summary>
        public uint GetHpaAttenuation_dB(TransmitterID device)
        {
            return (uint)m_client.GetFETBiasFactor(MapTxToPM(device))[0];
        }

        public void SetHpaAttenuation_dB(TransmitterID device, uint attenuation_dB)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set HPA Attenuation: {device} - {attenuation_dB}dB");
            try
            {
                // All five factors are written, so the four after the attenuation are replaced
                // with zero.
                m_client.SetFETBiasFactor(MapTxToPM(device), new float[5] { attenuation_dB, 0, 0, 0, 0 });
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Transmitter, device);
            }
        }

        /// <summary>
        /// Failures are tagged Component.Iqa rather than a transmitter, because no device is given.
        /// </summary>
        public void HPAShutdown()
        {
            m_iqa.Logger.LogInfo("[IQACore.PollingClient] HPA Shutdown");
            try
            {
                m_client.Shutdown();
            }
            catch (Exception e)
            {
                throw MapException(e);
            }
        }

        /// <summary>
        /// Errors become a TxFirmwareException for this device.
        /// </summary>
        public void SetToneSwitchState(TransmitterID device, bool on)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set Tone state: {device} - {on}");
            try
            {
                m_client.SetToneSwitchState(MapTxToPM(device), on);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Transmitter, device);
            }
        }

        /// <summary>
        /// Errors become a TxFirmwareException for this device.
        /// </summary>
        public void SetAttenuatorValue(TransmitterID device, ushort value)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set Tx attenuator value: {device} - {value}");
            try
            {
                m_client.SetAttenuatorValue(MapTxToPM(device), value);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Transmitter, device);
            }
        }

        #endregion HPA

        #region Synths

        /// <summary>
        /// SetSweepPoint uses the result, cast to int, as the frequency array index.
        /// </summary>
        static PmIqa.Synth MapSynthToPM(SynthId from)
        {
            switch (from)
            {
                case SynthId.Tx1:
                    return PmIqa.Synth.Tx1;
                case SynthId.Tx2:
                    return PmIqa.Synth.Tx2;
                case SynthId.RxLo1:
                    return PmIqa.Synth.RxLO1;
                case SynthId.RxLo2:
                    return PmIqa.Synth.RxLO2;
                default:
                    throw new ArgumentException("[IQACore.PollingClient] Cannot map '" + from.ToString() + "' to a ProtoMan type.");
            }
        }

        /// <summary>
        /// Multiplies by 1000 to match the division in MapSynthInfo, then truncates; for example,
        /// 2400.5 becomes 2400500.
        /// </summary>
        public void SetFrequency(SynthId device, double freq)
        {
            m_iqa.Logger.LogInfo($"Set Synth frequency: {device} - {freq}");
            try
            {
                m_client.SetFrequency(MapSynthToPM(device), (ulong)(freq * 1E3));
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Synth, device);
            }
        }

        /// <summary>
        /// Converted the same way as SetFrequency, but to a 32-bit unsigned step.
        /// </summary>
        public void SetFrequencyStep(SynthId device, double fstep)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set frequency step: {device} - {fstep}");
            try
            {
                m_client.SetFrequencyStep(MapSynthToPM(device), (uint)(fstep * 1E3));
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Synth, device);
            }
        }

        public void SynthEnable(SynthId device, bool on)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Synth Enable: {device} - {on}");
            try
            {
                m_client.SynthEnable(MapSynthToPM(device), on);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Synth, device);
            }
        }

        /// <summary>
        /// Errors pass through unmapped.
        /// </summary>
        public uint GetSynthRegVal(SynthId device, byte reg)
        {
            return m_client.GetSynthRegVal(MapSynthToPM(device), reg);
        }

        #endregion Synths

        #region Receiver

        /// <summary>
        /// Protocol errors become FirmwareException tagged Component.Receiver.
        /// </summary>
        public void SetReceiverAttenuation(byte att)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set Rx Attenuator: {att}");
            try
            {
                m_client.SetReceiverAttenuation(att);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Receiver);
            }
        }

        /// <summary>
        /// Protocol errors become FirmwareException tagged Component.Receiver.
        /// </summary>
        public void SetReceiverBand(bool high)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] Set Rx High band: {high}");
            try
            {
                m_client.SetReceiverBand(high);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Receiver);
            }
        }

        #endregion Receiver

        #region Extra

        /// <summary>
        /// Errors are tagged Component.Receiver, the same as the receiver commands.
        /// </summary>
        public void Switch10MHz(bool on)
        {
            m_iqa.Logger.LogInfo($"[IQACore.PollingClient] 10MHz reference Enable: {on}");
            try
            {
                m_client.Switch10MHz(on);
            }
            catch (Exception e)
            {
                throw MapException(e, Component.Receiver);
            }
        }

        #endregion Extra
    }
}
