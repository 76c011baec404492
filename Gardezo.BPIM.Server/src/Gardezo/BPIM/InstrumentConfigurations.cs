/*
 * Builds a snapshot of an instrument from a BPIM object: its model and name, the transceiver and
 * front-end modules with serial numbers and calibration due dates, optional RTF details, and
 * optional per-band stimulus and response settings. The main constructor reads everything from the
 * bpim argument in one pass. Bands are keyed by band name. Transmit bands are added first and
 * receive bands are merged in by the same key, so a name present in both ends up as one BandData
 * holding both halves.
 */
using Platform = Mirotix.Platform;

namespace Gardezo.BPIM
{
    public class InstrumentConfiguration
    {
        /// <summary>
        /// Leaves every property null, so a caller must fill them before use.
        /// </summary>
        public InstrumentConfiguration()
        {
        }

        /// <summary>
        /// Modules always holds exactly the keys "Transceiver" and "FrontEnd". Rtf is always
        /// created but filled only under the condition below. Bands stays null unless includeBands
        /// is true.
        /// </summary>
        public InstrumentConfiguration(string instrumentName, BPIM bpim, bool includeBands = false)
        {
            Model = bpim.Model;
            Name = instrumentName;
            Modules = new System.Collections.Generic.Dictionary<string, Module>();
            Modules.Add("Transceiver", new Module(bpim.Transceiver.Configuration.Model, bpim.Transceiver.Calibration.SerialNumber, bpim.Transceiver.Calibration.DueDate));
            Modules.Add("FrontEnd", new Module(bpim.FrontEnd.Configuration.Model, bpim.FrontEnd.Calibration.SerialNumber, bpim.FrontEnd.Calibration.DueDate));

            Rtf = new RtfData();
            // RTF details are copied only when the transceiver's RTF table contains the non-blank
            // RangerModel. Otherwise Rtf keeps null ModelNumber, SerialNumber and
            // TxFrequencyRange_kHz and an empty product list.
            if (bpim.Transceiver.Configuration.RTF.Keys.Count > 0 && !string.IsNullOrWhiteSpace(bpim.Transceiver.RangerModel) && bpim.Transceiver.Configuration.RTF.ContainsKey(bpim.Transceiver.RangerModel))
            {
                Rtf.ModelNumber = bpim.Transceiver.RangerModel;
                Rtf.SerialNumber = bpim.Transceiver.LinkedRTFSerial;
                Rtf.Products = new System.Collections.Generic.List<Platform.Pim.Product>();
                foreach (string p in bpim.Transceiver.Configuration.RTF[Rtf.ModelNumber].Products)
                {
                    Rtf.Products.Add(Platform.Pim.Product.ByName(p));
                }
                // The range spans from Tx1's start to Tx2's end, taken from either the high-band
                // or the low-band table. For example, if high band is chosen and Tx1 starts at 100
                // while Tx2 ends at 900, the range is 100 to 900.
                Rtf.TxFrequencyRange_kHz = bpim.Transceiver.Configuration.RTF[Rtf.ModelNumber].DTPTxHighBand ? new Platform.Range(bpim.Transceiver.Configuration.Tx.HighBand_kHz[Platform.Pim.TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.HighBand_kHz[Platform.Pim.TransmitterID.Tx2].End) : new Platform.Range(bpim.Transceiver.Configuration.Tx.LowBand_kHz[Platform.Pim.TransmitterID.Tx1].Start, bpim.Transceiver.Configuration.Tx.LowBand_kHz[Platform.Pim.TransmitterID.Tx2].End);
            }

            if (includeBands)
            {
                Bands = new System.Collections.Generic.Dictionary<string, BandData>();
                FrontEnd.FrontEndConfiguration fec = bpim.FrontEnd.Configuration;
                Transceiver.TransceiverConfiguration tc = bpim.Transceiver.Configuration;

                // Each base step is scaled into five sweep-step choices, ordered from finest to
                // coarsest.
                double[] multipliers = new double[] { 1.0, 2.0, 5.0, 10.0, 20.0 };

                foreach (System.Collections.Generic.KeyValuePair<string, FrontEnd.FrontEndConfiguration.TxBand> tx in fec.TxBands)
                {
                    // Tracks the largest transmitter step in the band. Because every transmitter
                    // reads the same TxFreqStep_kHz, this equals that value whenever the band has
                    // at least one transmitter, and stays 0 when it has none.
                    double fStep = 0.0;
                    StimulusData sd = new StimulusData();
                    sd.Ports = tx.Value.Ports.ToArray();
                    sd.Tx = new System.Collections.Generic.Dictionary<string, TxData>();
                    foreach (System.Collections.Generic.KeyValuePair<Platform.Pim.TransmitterID, Platform.Range> txid in tx.Value.FrequencyRange_kHz)
                    {
                        TxData td = new TxData();
                        td.FrequencyBand_kHz = txid.Value.Copy();
                        td.FrequencyStep_kHz = tc.TxFreqStep_kHz;
                        if (td.FrequencyStep_kHz > fStep)
                        {
                            fStep = td.FrequencyStep_kHz;
                        }
                        td.PowerStep_dB = tc.TxPowerStep_dB;
                        // A front-end power range takes precedence over the transceiver's own
                        // range.
                        if (fec.TxPowerRange_dBm != null)
                        {
                            td.PowerRange_dBm = fec.TxPowerRange_dBm.Copy();
                        }
                        else
                        {
                            td.PowerRange_dBm = tc.Tx.PowerRange_dBm.Copy();
                        }
                        // Keyed by the transmitter ID's text, so each ID appears at most once per
                        // band.
                        sd.Tx.Add(txid.Key.ToString(), td);
                    }
                    // The fallback covers bands with no transmitters and a zero or negative
                    // configured step. With TxFreqStep_kHz = 100 the steps are 100, 200, 500,
                    // 1000, 2000; with the fallback they are 200, 400, 1000, 2000, 4000.
                    if (fStep <= 0.0)
                    {
                        fStep = 200.0;
                    }
                    sd.SweepSteps_kHz = new double[multipliers.Length];
                    for (int i = 0; i < multipliers.Length; i++)
                    {
                        sd.SweepSteps_kHz[i] = fStep * multipliers[i];
                    }
                    // The empty ResponseData is a placeholder that the receive loop replaces when
                    // a receive band has the same name. Dictionary.Add throws if the key is
                    // already present.
                    Bands.Add(tx.Key, new BandData(sd, new ResponseData()));
                }

                foreach (System.Collections.Generic.KeyValuePair<string, FrontEnd.FrontEndConfiguration.RxBand> rx in fec.RxBands)
                {
                    ResponseData rd = new ResponseData();
                    rd.Ports = rx.Value.Ports.ToArray();
                    rd.FrequencyRange_kHz = rx.Value.FrequencyRange_kHz.Copy();
                    rd.SweepSteps_kHz = new double[multipliers.Length];
                    for (int i = 0; i < multipliers.Length; i++)
                    {
                        // Receive steps come from the synthesizer resolution rather than the
                        // transmit step, and there is no fallback. A resolution of 0 yields five
                        // zero steps.
                        rd.SweepSteps_kHz[i] = tc.Synth.FrequencyResolution_kHz * multipliers[i];
                    }
                    rd.Rx = new RxData();
                    // This assigns the list reference, so every receive band shares the front-end
                    // configuration's product list, and changes to one are seen through all of
                    // them.
                    rd.Rx.Products = fec.Products;
                    BandData bd;
                    // A receive band whose name matches a transmit band fills in that band's
                    // response in place.
                    if (Bands.TryGetValue(rx.Key, out bd))
                    {
                        bd.Response = rd;
                    }
                    else
                    {
                        // A receive-only band gets a StimulusData whose Ports, Tx and
                        // SweepSteps_kHz are all null.
                        Bands.Add(rx.Key, new BandData(new StimulusData(), rd));
                    }
                }
            }
        }

        public string Model { get; set; }
        public string Name { get; set; }
        public System.Collections.Generic.Dictionary<string, Module> Modules { get; set; }
        public RtfData Rtf { get; set; }
        public System.Collections.Generic.Dictionary<string, BandData> Bands { get; set; }
    }

    public class Module
    {
        /// <summary>
        /// Holds one module's model, serial number and calibration due date as passed in.
        /// </summary>
        public Module(string mn, string sn, System.DateTime cal)
        {
            Model = mn;
            SerialNumber = sn;
            CalDueDate = cal;
        }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public System.DateTime CalDueDate { get; set; }
    }

    public class BandData
    {
        public BandData()
        {
        }

        /// <summary>
        /// Pairs the transmit-side settings with the receive-side settings of one named band.
        /// </summary>
        public BandData(StimulusData s, ResponseData r)
        {
            Stimulus = s;
            Response = r;
        }

        public StimulusData Stimulus { get; set; }

        public ResponseData Response { get; set; }
    }

    public class StimulusData
    {
        public StimulusData()
        {
        }

        public Platform.Pim.FrontPort[] Ports { get; set; }

        public double[] SweepSteps_kHz { get; set; }

        public System.Collections.Generic.Dictionary<string, TxData> Tx { get; set; }
    }

    public class TxData
    {
        public TxData()
        {
        }

        public Platform.Range FrequencyBand_kHz { get; set; }

        public double FrequencyStep_kHz { get; set; }

        public Platform.Range PowerRange_dBm { get; set; }

        public double PowerStep_dB { get; set; }
    }

    public class ResponseData
    {
        public ResponseData()
        {
        }

        public Platform.Pim.FrontPort[] Ports { get; set; }

        public Platform.Range FrequencyRange_kHz { get; set; }

        public double[] SweepSteps_kHz { get; set; }

        public RxData Rx { get; set; }
    }

    public class RxData
    {
        public RxData()
        {
            // Starts with an empty list, so Products is non-null even when no products are added.
            Products = new System.Collections.Generic.List<Platform.Pim.Product>();
        }

        public System.Collections.Generic.List<Platform.Pim.Product> Products { get; set; }
    }

    public class RtfData
    {
        public RtfData()
        {
            // Starts empty. The InstrumentConfiguration constructor replaces this list with a new
            // one when RTF details are found.
            Products = new System.Collections.Generic.List<Platform.Pim.Product>();
        }

        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public string CalibrationDate { get; set; }

        public System.Collections.Generic.List<Platform.Pim.Product> Products { get; set; }

        public Platform.Range TxFrequencyRange_kHz { get; set; }
    }
}
