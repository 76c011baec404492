/*
 * Keeps the state of one API client's connection to an instrument: sweep settings, a one-shot
 * timeout timer, and the queues that measurement results are pushed into. Setting Instrument moves
 * the measurement and DTP calibration handlers from the old instrument to the new one.
 * OnMeasurement turns each measurement update into Sample or RTFSample objects, depending on the
 * mode, and adds them to the matching BlockingCollection. When the data is marked finished it
 * completes that collection, so a consumer enumerating it stops. Measurements and the collection
 * must be assigned before results arrive, or updates are logged and dropped.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Globalization;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.Platform.Metadata;

namespace Gardezo.BPIM
{
    #region class APISession

    class APISession
    {
        ILogger                 m_logger;
        /// <summary>
        /// One-shot timer that raises TimedOut once, Timeout_ms after it was last started or reset.
        /// </summary>
        Timer                   m_timer;
        Instrument              m_instrument;

        public APISession(string token, ILogger logger)
        {
            Token                   = token;
            m_logger                = logger;
            // Defaults are a single IM product of order 3, no full sweep and a 60 000 ms timeout.
            SingleIM                = true;
            ImOrder                 = 3;
            FullSweep               = false;
            Timeout_ms              = 60 * 1000;
            // Due time Timeout_ms with period Infinite makes the timer fire only once. The handler
            // is copied to a local so an unsubscribe between the null check and the call cannot
            // cause a null invocation. Timeout_ms is read here, so changing it later only takes
            // effect at the next ResetTimer.
            m_timer                 = new Timer(s => { var handler = TimedOut; if (handler != null) handler(this, EventArgs.Empty); }, null, Timeout_ms, Timeout.Infinite);
            // Auto-reset event: each Set releases one waiter and then resets itself.
            DtpCalDone              = new AutoResetEvent(false);
        }
        /// <summary>
        /// Messages are silently dropped when no logger was supplied.
        /// </summary>
        void Log(string format, params object[] args) { if (m_logger != null) m_logger.Log(format, args); }
        public event EventHandler TimedOut;
        /// <summary>
        /// Restarts the countdown from the current Timeout_ms, so each call postpones TimedOut by a
        /// full timeout from now.
        /// </summary>
        public void ResetTimer() { m_timer.Change(Timeout_ms, Timeout.Infinite); }
        public Instrument Instrument { get { return m_instrument; } set
        {

            // Detaching from the old instrument first stops it from still pushing results or
            // calibration events into this session.
            if (m_instrument != null)
            {
                m_instrument.LogToInstrument($"API Connection to instrument terminated: {Token}");
                m_instrument.Measurement -= OnMeasurement;
                m_instrument.BPIM.Transceiver.Sweeper.DTPCalibrationResult -= OnDTPCalibrationResult;
            }

            m_instrument = value;

            if (m_instrument != null)
            {
                // The first key of each band dictionary is taken as the default band. An empty
                // dictionary makes First throw before any handler is attached to the new
                // instrument.
                TxBand = m_instrument.BPIM.FrontEnd.Configuration.TxBands.Keys.First();
                RxBand = m_instrument.BPIM.FrontEnd.Configuration.RxBands.Keys.First();
                m_instrument.Measurement += OnMeasurement;
                m_instrument.BPIM.Transceiver.Sweeper.DTPCalibrationResult += OnDTPCalibrationResult;
                m_instrument.LogToInstrument($"API Connection to instrument established: {Token}");
            }

        } }           // Instrument
        /// <summary>
        /// DtpCalDone is set on both success and failure, so a waiter must check
        /// DtpCalibrationMessage, which is empty on success and holds the exception text on
        /// failure.
        /// </summary>
        void OnDTPCalibrationResult  (object sender, DTPCalibrationEventArgs   e) { if (e.Exception != null) { DtpCalibrationMessage = $"Calibration failed. {e.Exception}"; } else { DtpCalibrationMessage = ""; } DtpCalDone.Set(); }
        public  string              Token                       { get; private set; }
        public double               F1_kHz                      { get; set; }
        public double               F2_kHz                      { get; set; }
        public bool                 SingleIM                    { get; set; }
        public int                  ImOrder                     { get; set; }
        /// <summary>
        /// TxBand and RxBand are only assigned by the Instrument setter.
        /// </summary>
        public string               TxBand                      { get; private set; }
        public string               RxBand                      { get; private set; }
        public int                  Timeout_ms                  { get; set; }

        public MeasurementData
                                    Measurements                { get; set; }
        public BlockingCollection<APIServer.Sample>
                                    Samples                     { get; set; }
        public BlockingCollection<APIServer.RTFSample>
                                    RTFSamples                  { get; set; }

        public APIServer.Sample     Sample                      { get; set; }
        /// <summary>
        /// Running index stamped on each sample added in any mode; nothing in this class resets it.
        /// </summary>
        public int                  SampleCount                 { get; set; }
        public int                  SampleTotal                 { get; set; }
        public bool                 FullSweep                   { get; set; }
        public string               DtpCalibrationMessage       { get; set; }
        public Exception            MeasurementException        { get; set; }
        public AutoResetEvent       DtpCalDone;
        void OnMeasurement(object sender, MeasurementEventArgs e)
        { lock (this) {

            try { Console.WriteLine($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}[APISession.OnMeasurement] Mode - {e.ModeID}, Sweep Number - {e.SweepNumber}, Finsihed - {e.Data.Finished}");

            // Without a Measurements object there is nothing to update. The event is logged and
            // dropped without completing any collection.
            if (Measurements == null) { m_instrument.LogToInstrument($"[APISession.OnMeasurement] Sweep {e.SweepNumber}, Expected sweep {m_instrument.BPIM.Transceiver.Sweeper.SweepNumber}. Measurements == null"); return; }

            // Events from earlier sweeps are discarded. For example, with the sweeper at sweep 5,
            // an event for sweep 4 returns here, while sweep 5 or later is processed.
            if (e.SweepNumber < m_instrument.BPIM.Transceiver.Sweeper.SweepNumber) { m_instrument.LogToInstrument($"[APISession.OnMeasurement] Sweep {e.SweepNumber}, Expected sweep {m_instrument.BPIM.Transceiver.Sweeper.SweepNumber}"); return; }

            // The exception is kept but processing continues, and a later event without an
            // exception does not clear it.
            if (e.Exception != null) MeasurementException = e.Exception;
            // Updating first means Measurements.Peak already includes this data when peaks are
            // read into the samples below.
            Measurements.Update(e.Data);

            if (e.ModeID == ModeID.Time)
            {
                if (e.Data.Points.Count > 0)
                {
                    if (Samples == null) { Console.WriteLine($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}[APISession] TimeMode - Cannot add sample {SampleCount}. Samples is null."); return; }       //SBD - 593
                    if (Samples.IsAddingCompleted) { Console.WriteLine($"[APISession] TimeMode - Cannot add sample {SampleCount}. Samples is marked as AddingCompleted."); return; }

                    // The first item of the first product segment supplies the transmitter
                    // conditions, giving one sample per time-mode event.
                    var point = e.Data.Points.Values.First().Items[0];
                    var txData = new Dictionary<TransmitterID, APIServer.Sample.TxData>();
                    // One TxData is built per TransmitterID value, with the three boolean flags
                    // fixed to false.
                    foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
                        txData[id] = new APIServer.Sample.TxData(point.Tx[id].Frequency_kHz, point.Tx[id].Power_dBm, PIMUnitConverter.DBmToWatts(point.Tx[id].Power_dBm), false, false, false, point.Tx[id].On, point.Tx[id].Temperature_degC);      // SBD-351 - Add Temperature
                    Console.WriteLine($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}[APISession] TimeMode - Adding Sample {SampleCount} to Samples. Total Count - {SampleTotal}");              // SBD-593, SBD-644
                    // Rx entries are built only for metadata keys present in this event. Each uses
                    // that segment's first Y, its dBc against the Tx1 and Tx2 powers, and the
                    // running peak and order of the product.
                    Samples.Add(new APIServer.Sample(SampleCount++, SampleTotal, e.Data.Finished, point.Tx[TransmitterID.Tx1].Frequency_kHz, point.Tx[TransmitterID.Tx2].Frequency_kHz, 0, "", txData, Measurements.Metadata.Where(pair => e.Data.Points.ContainsKey(pair.Key)).Select(pair => new APIServer.Sample.RxData(pair.Value.Product.GetRxFrequency_kHz(point.Tx[TransmitterID.Tx1].Frequency_kHz, point.Tx[TransmitterID.Tx2].Frequency_kHz), e.Data.Points[pair.Key].Items[0].Y, PIMUnitConverter.ToDBc(e.Data.Points[pair.Key].Items[0].Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm), Measurements.Peak[pair.Value.Product].Y, PIMUnitConverter.ToDBc(Measurements.Peak[pair.Value.Product].Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm), pair.Value.Product.Order)).ToArray()));           //SBD-647, SBD-648
                }
            }
            else if (e.ModeID == ModeID.PIM)
            {
                if (Samples == null) { Console.WriteLine($"[APISession] PIM Sweep Mode - Cannot add sample {SampleCount}. Samples is null."); return; }

                if (Samples.IsAddingCompleted) { Console.WriteLine($"[APISession] PIM Sweep Mode - Cannot add sample {SampleCount}. Samples is marked as AddingCompleted."); return; }

                // PIM mode adds one sample per point for each product, in metadata order. The
                // frequencies come from the session's F1_kHz and F2_kHz rather than from the
                // point.
                foreach (var pair in Measurements.Metadata)
                    if (e.Data.Points.TryGetValue(pair.Key, out var segment))
                        foreach (var point in segment.Items)
                        {
                            var txData = new Dictionary<TransmitterID, APIServer.Sample.TxData>();
                            foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
                                txData[id] = new APIServer.Sample.TxData(point.Tx[id].Frequency_kHz, point.Tx[id].Power_dBm, PIMUnitConverter.DBmToWatts(point.Tx[id].Power_dBm), false, false, false, point.Tx[id].On, point.Tx[id].Temperature_degC);  // SBD-351 - Add Temperature
                            // TxStep_kHz and TxSweepID are read with Value, so sweep metadata must
                            // carry both or this throws and the exception is logged.
                            Samples.Add(new APIServer.Sample(SampleCount++, SampleTotal, e.Data.Finished, F1_kHz, F2_kHz, pair.Value.TxStep_kHz.Value, pair.Value.TxSweepID.Value == TransmitterID.Tx1 ? "F1Up" : "F2Down", txData, new[] { new APIServer.Sample.RxData(point.X, point.Y, PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm), Measurements.Peak[pair.Value.Product].Y, PIMUnitConverter.ToDBc(Measurements.Peak[pair.Value.Product].Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm), pair.Value.Product.Order) }));    //SBD-648
                        }
            }
            else
            {
                // Every mode other than Time and PIM is handled here and feeds RTFSamples.
                if (RTFSamples == null) { Console.WriteLine($"[APISession] RTF Mode - Cannot add sample {SampleCount}. Samples is null."); return; }

                if (RTFSamples.IsAddingCompleted) { Console.WriteLine($"[APISession] RTFMode - Cannot add sample {SampleCount}. RTFSamples is marked as AddingCompleted."); return; }

                foreach (var pair in Measurements.Metadata)
                    if (e.Data.Points.TryGetValue(pair.Key, out var segment))
                    { 
                        // SampleTotal is overwritten per product with the count of its standard
                        // segment. With several products the last one wins, and enhanced and Prony
                        // samples for a product report the standard count.
                        SampleTotal = segment.Items.Count;      //SBD-355
                        // Standard metadata produces samples that carry the product and a dBc
                        // value. Other types use the overload without either.
                        if (pair.Value.Type == MetadataType.Standard)
                        { 
                            foreach (var point in segment.Items)
                            {
                                RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Standard, pair.Value.Product, point.X, point.Y, PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm)));          //SBD-648  //SBD-1749
                            }

                            // segment is reused as the out target, so the enhanced lookup and then
                            // the Prony lookup each replace the standard segment.
                            if (e.Data.EnhancedPoints.TryGetValue(pair.Key, out segment))
                            { 
                                foreach (var point in segment.Items)
                                {
                                    RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Enhanced, pair.Value.Product, point.X, point.Y, PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm)));          //SBD-648  //SBD-1749
                                }
                            }

                            if (e.Data.PronyPoints.TryGetValue(pair.Key, out segment))
                            { 
                                foreach (var point in segment.Items)    
                                {
                                    RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Prony,    pair.Value.Product, point.X, point.Y, PIMUnitConverter.ToDBc(point.Y, point.Tx[TransmitterID.Tx1].Power_dBm, point.Tx[TransmitterID.Tx2].Power_dBm)));
                                }
                            }



                        }
                        else
                        { 
                            foreach (var point in segment.Items)                //("Noise") //SBD-355
                            {
                                RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Standard, point.X, point.Y));          //SBD-649
                            }

                            if (e.Data.EnhancedPoints.TryGetValue(pair.Key, out segment))
                            { 
                                foreach (var point in segment.Items)
                                {
                                    RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Enhanced, point.X, point.Y));          //SBD-649
                                }
                            }

                            if (e.Data.PronyPoints.TryGetValue(pair.Key, out segment))
                            { 
                                foreach (var point in segment.Items)    
                                {
                                    RTFSamples.Add(new APIServer.RTFSample(SampleCount++, SampleTotal, e.Data.Finished, pair.Value.Type, RtfResultsType.Prony, point.X, point.Y));
                                }
                            }
                        }
                    }
            }


            // A finished update completes the collection for its mode so consumers stop waiting;
            // Time and PIM both complete Samples. The logged figure is SampleCount - 1, the index
            // of the last sample added.
            if (e.Data.Finished) { Console.WriteLine($"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}[APISession] Finished adding {SampleCount - 1} Samples"); if (e.ModeID == ModeID.RTF) RTFSamples.CompleteAdding(); else Samples.CompleteAdding(); }
                 
        } catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so the instrument's event raising is not
            // interrupted.
            Log("API Exception: {0}", ex);
            // Only a failure in the final update records the exception and completes the
            // collection, so a consumer does not block forever. After a failure in an earlier
            // update the collection stays open for later events.
            if (e.Data != null && e.Data.Finished)
            {
                MeasurementException = ex;
                if (e.ModeID == ModeID.RTF) { if (RTFSamples != null && !RTFSamples.IsAddingCompleted) RTFSamples.CompleteAdding(); }
                else if (Samples != null && !Samples.IsAddingCompleted) Samples.CompleteAdding();
            }
        } } }           // OnMeasurement
    }                                                                           // APISession

    #endregion
}
