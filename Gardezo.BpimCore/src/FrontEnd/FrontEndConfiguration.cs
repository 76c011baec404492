/*
 * Holds a front end's band plan and moves it to and from an XML file. The plan is made of receive
 * bands, transmit bands with a range per transmitter, ports, an Rx switch and a list of supported
 * intermodulation products. Read follows an Include element first, so the included file loads
 * before this one. This file's scalar fields and Products then override the included ones, while
 * bands from both files accumulate. Write emits the element layout that Read parses.
 * UpdateSupportedProducts derives Products from the current bands, so it has to run after the
 * bands are filled, as both front-end constructors do.
 */
namespace Gardezo.BpimCore.FrontEnd
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq; 

    using Gardezo.Platform;
    using Gardezo.Platform.Pim;
    using Gardezo.Platform.Xml;
    using Range = Gardezo.Platform.Range;

    public class FrontEndConfiguration
    {
        /// <summary>
        /// Highest file format version Read accepts; a file with a larger Version is rejected,
        /// while equal or smaller ones load.
        /// </summary>
        public static int LATEST_VERSION = 1;

        public int ModelID;

        public int CustomOption;

        public string Model;

        public uint BuildStandard;

        public Range TxPowerRange_dBm;

        public Dictionary<string, RxBand> RxBands;

        public Dictionary<string, TxBand> TxBands;

        public List<Product> Products;

        public bool ForwardPimSupported;

        public FrontEndConfiguration() : this(null) { }

        /// <summary>
        /// Read checks the file's Version but never stores it here, so this keeps its initial
        /// LATEST_VERSION value and Write always emits that.
        /// </summary>
        public int Version = LATEST_VERSION;

        /// <summary>
        /// The collections are created before Read runs because Read adds bands into them; a null
        /// or empty name leaves an empty configuration with CustomOption 0.
        /// </summary>
        public FrontEndConfiguration(string fileName)
        {
            CustomOption = 0;
            RxBands = new Dictionary<string, RxBand>();
            TxBands = new Dictionary<string, TxBand>();
            Products = new List<Product>();

            if (!string.IsNullOrEmpty(fileName))
            {
                Read(fileName);
            }
        }

        /// <summary>
        /// Merges into the current state rather than replacing it. Scalar fields absent from the
        /// file keep their values. Bands are added with Dictionary.Add, so a band name already
        /// present, whether from an earlier Read or an included file, throws ArgumentException.
        /// </summary>
        public void Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            System.Xml.XmlDocument cfg = new System.Xml.XmlDocument();
            cfg.Load(fileName);

            System.Xml.XmlElement top_xml = cfg.DocumentElement;

            System.Xml.XmlElement el = (System.Xml.XmlElement)top_xml.SelectSingleNode("Include");
            // The included file is resolved against this file's directory and read first, so this
            // file's values are applied after it; e.g. an Include of base.xml inside cfg/a.xml
            // reads cfg/base.xml.
            if (el != null && !string.IsNullOrEmpty(el.InnerText))
            {
                Read(Path.Combine(Path.GetDirectoryName(fileName), el.InnerText));
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("Version");
            // Unlike the elements below, Version is read without a null check, so a file must
            // carry it.
            int version = Convert.ToInt32(el.InnerText);
            // Only a version above LATEST_VERSION is rejected: with LATEST_VERSION 1, a file with
            // Version 2 throws, while Version 0 or 1 loads.
            if (version != LATEST_VERSION && version > LATEST_VERSION)
            {
                throw new Exception($"Configuration file is using a newer incompatible format, please update software. (Version found is {version}, Latest version supported is {LATEST_VERSION}, File is '{fileName}')");
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("ModelID");
            if (el != null)
            {
                ModelID = Convert.ToInt32(el.InnerText);
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("CustomOption");
            if (el != null)
            {
                CustomOption = Convert.ToInt32(el.InnerText);
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("Model");
            if (el != null)
            {
                Model = el.InnerText;
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("TxPowerRange_dBm");
            if (el != null)
            {
                TxPowerRange_dBm = Range.Deserialize(el);
            }

            // Get Rx bands
            System.Xml.XmlNodeList band_list = top_xml.SelectNodes("RxBand");
            foreach (System.Xml.XmlElement band_xml in band_list)
            {
                RxBand band = new RxBand();
                string band_name = band_xml.GetAttribute("Name");
                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Rx_kHz");
                if (el != null)
                {
                    band.FrequencyRange_kHz = Range.Deserialize(el);
                }

                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Ports");
                if (el != null)
                {
                    band.Ports.Clear();
                    // Splitting on an empty separator array breaks on whitespace, and
                    // RemoveEmptyEntries drops runs of spaces. Each token must be a FrontPort name
                    // or Enum.Parse throws; e.g. "Port1  Port2" gives [Port1, Port2].
                    foreach (string port in el.InnerText.Split(new char[0], StringSplitOptions.RemoveEmptyEntries))
                    {
                        band.Ports.Add((FrontPort)Enum.Parse(typeof(FrontPort), port));
                    }
                }

                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Switch");
                if (el != null)
                {
                    // Without a Switch element the band keeps the default RxSwitch, which is also
                    // the value Write omits, so the two round-trip.
                    band.Switch = (RxSwitch)Enum.Parse(typeof(RxSwitch), el.InnerText);
                }

                RxBands.Add(band_name, band);
            }

            // Get Tx bands
            band_list = top_xml.SelectNodes("TxBand");
            foreach (System.Xml.XmlElement band_xml in band_list)
            {
                TxBand band = new TxBand();
                string band_name = band_xml.GetAttribute("Name");
                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Tx1_kHz");
                if (el != null)
                {
                    // Each transmitter's range is stored only when its element exists, so a TxBand
                    // may hold the Tx1 key, the Tx2 key or both; UpdateSupportedProducts depends
                    // on which keys are present.
                    band.FrequencyRange_kHz[TransmitterID.Tx1] = Range.Deserialize(el);
                }

                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Tx2_kHz");
                if (el != null)
                {
                    band.FrequencyRange_kHz[TransmitterID.Tx2] = Range.Deserialize(el);
                }

                el = (System.Xml.XmlElement)band_xml.SelectSingleNode("Ports");
                if (el != null)
                {
                    band.Ports.Clear();
                    foreach (string port in el.InnerText.Split(new char[0], StringSplitOptions.RemoveEmptyEntries))
                    {
                        band.Ports.Add((FrontPort)Enum.Parse(typeof(FrontPort), port));
                    }
                }

                TxBands.Add(band_name, band);
            }

            el = (System.Xml.XmlElement)top_xml.SelectSingleNode("Products");
            if (el != null)
            {
                // Clearing makes this file's Products replace a list loaded from an included file
                // instead of appending to it.
                Products.Clear();
                foreach (string name in el.InnerText.Split(new char[0], StringSplitOptions.RemoveEmptyEntries))
                {
                    Products.Add(Product.ByName(name));
                }
            }
        }

        /// <summary>
        /// Builds a fresh document with a FrontEnd root and saves it over fileName; its element
        /// names are the ones Read looks for.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            System.Xml.XmlDocument cfg = new System.Xml.XmlDocument();
            System.Xml.XmlElement element = cfg.CreateElement("FrontEnd");
            cfg.AppendChild(element);

            System.Xml.XmlElement xml = cfg.CreateElement("Version");
            xml.InnerText = Version.ToString();
            element.AppendChild(xml);

            xml = cfg.CreateElement("ModelID");
            xml.InnerText = ModelID.ToString();
            element.AppendChild(xml);

            xml = cfg.CreateElement("CustomOption");
            xml.InnerText = CustomOption.ToString();
            element.AppendChild(xml);

            xml = cfg.CreateElement("Model");
            xml.InnerText = Model;
            element.AppendChild(xml);

            xml = cfg.CreateElement("TxPowerRange_dBm");
            XmlUtilities.Serialise<Range>(TxPowerRange_dBm, xml);
            element.AppendChild(xml);

            foreach (KeyValuePair<string, RxBand> pair in RxBands)
            {
                System.Xml.XmlElement band_xml = cfg.CreateElement("RxBand");
                element.AppendChild(band_xml);

                band_xml.SetAttribute("Name", pair.Key);

                xml = cfg.CreateElement("Rx_kHz");
                XmlUtilities.Serialise<Range>(pair.Value.FrequencyRange_kHz, xml);
                band_xml.AppendChild(xml);

                xml = cfg.CreateElement("Ports");
                // Ports are written as enum names separated by single spaces, the form Read splits
                // and parses with Enum.Parse.
                xml.InnerText = String.Join(" ", pair.Value.Ports);
                band_xml.AppendChild(xml);

                // The Switch element is written only for a non-default switch; Read then leaves
                // such a band at the default.
                if (pair.Value.Switch != default(RxSwitch))
                {
                    xml = cfg.CreateElement("Switch");
                    xml.InnerText = pair.Value.Switch.ToString();
                    band_xml.AppendChild(xml);
                }
            }

            foreach (KeyValuePair<string, TxBand> pair in TxBands)
            {
                System.Xml.XmlElement band_xml = cfg.CreateElement("TxBand");
                element.AppendChild(band_xml);

                band_xml.SetAttribute("Name", pair.Key);

                // Only the transmitter ranges the band holds are written, as Read accepts a band
                // with F1, F2 or both.
                if (pair.Value.FrequencyRange_kHz.ContainsKey(TransmitterID.Tx1))
                {
                    xml = cfg.CreateElement("Tx1_kHz");
                    XmlUtilities.Serialise<Range>(pair.Value.FrequencyRange_kHz[TransmitterID.Tx1], xml);
                    band_xml.AppendChild(xml);
                }

                if (pair.Value.FrequencyRange_kHz.ContainsKey(TransmitterID.Tx2))
                {
                    xml = cfg.CreateElement("Tx2_kHz");
                    XmlUtilities.Serialise<Range>(pair.Value.FrequencyRange_kHz[TransmitterID.Tx2], xml);
                    band_xml.AppendChild(xml);
                }

                xml = cfg.CreateElement("Ports");
                xml.InnerText = String.Join(" ", pair.Value.Ports);
                band_xml.AppendChild(xml);
            }

            xml = cfg.CreateElement("Products");
            xml.InnerText = String.Join(" ", Products);
            element.AppendChild(xml);

            cfg.Save(fileName);
        }

        // "supported" means that a RxBand in the configuration is able to successfully measure an \
        // Intermodulation Product on a particular TxBand
        public void UpdateSupportedProducts()
        {
            // Rebuilds Products from scratch. A product is kept when, for some Tx band holding a
            // Tx1 range, some Tx band holding a Tx2 range (the same band counts) and some Rx band,
            // the product's receive frequency over the Tx ranges overlaps that Rx band. The result
            // follows Product.All order, lists each product at most once and replaces any Products
            // read from file. With no Rx band, or no Tx1 or Tx2 range in any band, Products ends
            // empty.
            List<Product> supported = new List<Product>();
            foreach (Product product in Product.All)
            {
                // Set once the product is found, so the three loops break out and the product is
                // added only once.
                bool addededProduct = false;
                foreach (KeyValuePair<string, TxBand> f1band in TxBands)
                {
                    if (addededProduct)
                    {
                        break;
                    }
                    // A band that holds only one transmitter range serves only that transmitter.
                    if (!f1band.Value.FrequencyRange_kHz.TryGetValue(TransmitterID.Tx1, out Range range_t1))
                    {
                        continue;
                    }
                    foreach (KeyValuePair<string, TxBand> f2band in TxBands)
                    {
                        if (addededProduct)
                        {
                            break;
                        }
                        if (!f2band.Value.FrequencyRange_kHz.TryGetValue(TransmitterID.Tx2, out Range range_t2))
                        {
                            continue;
                        }

                        foreach (KeyValuePair<string, RxBand> rxBand in RxBands)
                        {
                            // The four checks map the four edges of the Tx1-by-Tx2 frequency
                            // rectangle through GetRxFrequency_kHz: Tx1 swept at the Tx2 start,
                            // Tx1 swept at the Tx2 end, Tx2 swept at the Tx1 start, and Tx2 swept
                            // at the Tx1 end.
                            Range im_range = new Range();
                            // case 1: start of the internval can be found between the start/end frequencies of the rxBand
                            double cStart = product.GetRxFrequency_kHz(range_t1.Start, range_t2.Start);
                            double cEnd = product.GetRxFrequency_kHz(range_t1.End, range_t2.Start);
                            // The endpoints are ordered because the computed frequency can fall as
                            // an input rises; e.g. values 1800 and 1750 give the range 1750 to
                            // 1800.
                            im_range = cStart < cEnd ?
                                    new Range(cStart, cEnd) : new Range(cEnd, cStart);
                            // Any overlap with the Rx band, even a partial one, marks the product
                            // supported; break leaves the Rx loop and the flag then stops the
                            // outer loops.
                            if (!rxBand.Value.FrequencyRange_kHz.Intersect(im_range).IsEmpty)
                            {
                                Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", product.Name, rxBand.Value.FrequencyRange_kHz, im_range);
                                supported.Add(product);
                                addededProduct = true;
                                break;
                            }

                            // case 2: end of the internval can be found between the start/end frequencies of the rxBand
                            cStart = product.GetRxFrequency_kHz(range_t1.Start, range_t2.End);
                            cEnd = product.GetRxFrequency_kHz(range_t1.End, range_t2.End);
                            im_range = cStart < cEnd ?
                                    new Range(cStart, cEnd) : new Range(cEnd, cStart);
                            if (!rxBand.Value.FrequencyRange_kHz.Intersect(im_range).IsEmpty)
                            {
                                Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", product.Name, rxBand.Value.FrequencyRange_kHz, im_range);
                                supported.Add(product);
                                addededProduct = true;
                                break;
                            }

                            // case 3: the rxBand sits entirely between [start/end] frequencies
                            cStart = product.GetRxFrequency_kHz(range_t1.Start, range_t2.Start);
                            cEnd = product.GetRxFrequency_kHz(range_t1.Start, range_t2.End);
                            im_range = cStart < cEnd ?
                                    new Range(cStart, cEnd) : new Range(cEnd, cStart);
                            if (!rxBand.Value.FrequencyRange_kHz.Intersect(im_range).IsEmpty)
                            {
                                Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", product.Name, rxBand.Value.FrequencyRange_kHz, im_range);
                                supported.Add(product);
                                addededProduct = true;
                                break;
                            }

                            // case 4: the rxBand sits entirely between [start/end] frequencies
                            cStart = product.GetRxFrequency_kHz(range_t1.End, range_t2.Start);
                            cEnd = product.GetRxFrequency_kHz(range_t1.End, range_t2.End);
                            im_range = cStart < cEnd ?
                                    new Range(cStart, cEnd) : new Range(cEnd, cStart);
                            if (!rxBand.Value.FrequencyRange_kHz.Intersect(im_range).IsEmpty)
                            {
                                Console.WriteLine("Product {0} added. RxBand: {1}, IM Range: {2}", product.Name, rxBand.Value.FrequencyRange_kHz, im_range);
                                supported.Add(product);
                                addededProduct = true;
                                break;
                            }
                        }
                    }
                }
            }
            // Products is replaced with a new list rather than edited, so anyone holding the old
            // list still sees the old contents.
            Products = new List<Product>(supported);
        }

        /// <summary>
        /// Transmit band whose ranges are keyed by transmitter; both collections start empty, so
        /// the band holds a range only for the transmitters that are given one.
        /// </summary>
        public class TxBand
        {
            public Dictionary<TransmitterID, Range> FrequencyRange_kHz { get; set; }

            public List<FrontPort> Ports { get; set; }

            public TxBand()
            {
                FrequencyRange_kHz = new Dictionary<TransmitterID, Range>();
                Ports = new List<FrontPort>();
            }
        }

        /// <summary>
        /// Receive band with a single range, which the constructor does not assign, and a Switch
        /// that stays at the default RxSwitch unless set.
        /// </summary>
        public class RxBand
        {
            public Range FrequencyRange_kHz { get; set; }

            public List<FrontPort> Ports { get; set; }

            public RxSwitch Switch { get; set; }

            public RxBand()
            {
                Ports = new List<FrontPort>();
            }
        }
    }
}
