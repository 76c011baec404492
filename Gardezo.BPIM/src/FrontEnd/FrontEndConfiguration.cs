/*
 * Describes a front end's model, power range, named receive and transmit bands and supported
 * products, and loads or saves that description as XML. Read fills the current object, first
 * following an optional Include to another file located relative to the current one. The included
 * file's values therefore load first, and this file's scalar values and product list then replace
 * them. Write saves the object as one self-contained FrontEnd document with no Include, in the
 * element layout Read expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Mirotix.Platform;
using Gardezo.Platform.Xml;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.FrontEnd
{
    public class FrontEndConfiguration
    {
        /// <summary>
        /// Read rejects files whose Version is greater than this; older versions load.
        /// </summary>
        public static int LATEST_VERSION = 1;
        /// <summary>
        /// Read does not update this field, so Write records this value rather than the version of
        /// the file that was read.
        /// </summary>
        public int Version = LATEST_VERSION;
        public int ModelID;

        public int CustomOption = 0;
        public string Model;
        public Range TxPowerRange_dBm;
        /// <summary>
        /// Keyed by the band's Name attribute.
        /// </summary>
        public Dictionary<string, RxBand> RxBands = new Dictionary<string, RxBand>();
        public Dictionary<string, TxBand> TxBands = new Dictionary<string, TxBand>();
        public List<Product> Products = new List<Product>();

        /// <summary>
        /// Receive band: a frequency range, the front ports it can use and the receive switch
        /// setting.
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
        /// <summary>
        /// Transmit band: a frequency range per transmitter, which may hold one or both
        /// transmitters, plus its ports.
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

        public FrontEndConfiguration() : this(null)
        {
        }

        /// <summary>
        /// A null or empty name gives an empty configuration with the default Version and no bands,
        /// instead of throwing as Read does.
        /// </summary>
        public FrontEndConfiguration(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                Read(fileName);
            }
        }
        /// <summary>
        /// Adds to the current object rather than resetting it. Bands are added by name, so a band
        /// name repeated within a file or across an Include chain makes Dictionary.Add throw.
        /// </summary>
        public void Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            XmlDocument doc = new XmlDocument();
            // External resources named in the file are not resolved while loading.
            doc.XmlResolver = null;
            doc.Load(fileName);

            XmlElement root = doc.DocumentElement;

            // Look for include of another file
            XmlElement include = (XmlElement)root.SelectSingleNode("Include");
            if (include != null && !string.IsNullOrEmpty(include.InnerText)) // include is not required
            {
                // Recursive. Each include path is joined to the directory of the file naming it,
                // so nested includes resolve relative to their own parent.
                Read(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), include.InnerText));
            }

            XmlElement xml = (XmlElement)root.SelectSingleNode("Version");
            int version = Convert.ToInt32(xml.InnerText);
            // For example, with LATEST_VERSION at 1, a file at Version 2 throws, while Version 0
            // or 1 is read.
            if (version != LATEST_VERSION && version > LATEST_VERSION)
            {
                throw new Exception(string.Format("Configuration file is using a newer incompatible format, please update software. (Version found is {0}, Latest version supported is {1}, File is '{2}')", version, LATEST_VERSION, fileName));
            }


            // ModelID, CustomOption, Model and TxPowerRange_dBm are optional. A missing element
            // leaves the current value, which may come from an included file.
            xml = (XmlElement)root.SelectSingleNode("ModelID");
            if (xml != null)
            {
                ModelID = Convert.ToInt32(xml.InnerText);
            }

            xml = (XmlElement)root.SelectSingleNode("CustomOption");
            if (xml != null)
            {
                CustomOption = Convert.ToInt32(xml.InnerText);
            }

            xml = (XmlElement)root.SelectSingleNode("Model");
            if (xml != null)
            {
                Model = xml.InnerText;
            }

            xml = (XmlElement)root.SelectSingleNode("TxPowerRange_dBm");
            if (xml != null)
            {
                TxPowerRange_dBm = XmlUtilities.Deserialise<Range>(xml);
            }

            XmlNodeList nodeList;

            nodeList = root.SelectNodes("RxBand");

            foreach (XmlElement band in nodeList)
            {
                RxBand cfg = new RxBand();
                string name = band.GetAttribute("Name");

                xml = (XmlElement)band.SelectSingleNode("Rx_kHz");
                if (xml != null)
                {
                    cfg.FrequencyRange_kHz = XmlUtilities.Deserialise<Range>(xml);
                }

                xml = (XmlElement)band.SelectSingleNode("Ports");
                if (xml != null)
                {
                    cfg.Ports.Clear();
                    // A null separator array splits on whitespace, and empty entries are dropped.
                    // Names separated by spaces or line breaks thus become one port each, and each
                    // token must parse as a FrontPort or Enum.Parse throws.
                    foreach (string p in xml.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        cfg.Ports.Add((FrontPort)Enum.Parse(typeof(FrontPort), p));
                    }
                }

                xml = (XmlElement)band.SelectSingleNode("Switch");
                if (xml != null)
                {
                    // A missing Switch element leaves the enum's default value, which Write then
                    // omits again.
                    cfg.Switch = (RxSwitch)Enum.Parse(typeof(RxSwitch), xml.InnerText);
                }

                RxBands.Add(name, cfg);
            }

            nodeList = root.SelectNodes("TxBand");
            foreach (XmlElement band in nodeList)
            {
                TxBand cfg = new TxBand();
                string name = band.GetAttribute("Name");

                xml = (XmlElement)band.SelectSingleNode("Tx1_kHz");
                if (xml != null)
                {
                    // Each transmitter range is stored only if its element exists.
                    cfg.FrequencyRange_kHz[TransmitterID.Tx1] = XmlUtilities.Deserialise<Range>(xml);
                }

                xml = (XmlElement)band.SelectSingleNode("Tx2_kHz");
                if (xml != null)
                {
                    cfg.FrequencyRange_kHz[TransmitterID.Tx2] = XmlUtilities.Deserialise<Range>(xml);
                }

                xml = (XmlElement)band.SelectSingleNode("Ports");
                if (xml != null)
                {
                    cfg.Ports.Clear();
                    foreach (string p in xml.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        cfg.Ports.Add((FrontPort)Enum.Parse(typeof(FrontPort), p));
                    }
                }

                // A band with only Tx1 or only Tx2 is read without error, and Write writes back
                // only the entries it holds.
                TxBands.Add(name, cfg);
            }

            xml = (XmlElement)root.SelectSingleNode("Products");
            if (xml != null)
            {
                // Clearing here means a Products list in this file replaces one from an Include
                // instead of extending it. Each name is resolved through Product.ByName.
                Products.Clear();
                foreach (string name in xml.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    Products.Add(Product.ByName(name));
                }
            }
        }

        /// <summary>
        /// Writes the FrontEnd layout Read consumes. The fixed scalar elements come first, then one
        /// RxBand or TxBand element per entry carrying its Name attribute. Ports and products are
        /// written as space-separated lists.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Configuration file name cannot be empty or null");
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("FrontEnd");
            doc.AppendChild(root);
            XmlElement xml;

            xml = doc.CreateElement("Version");
            xml.InnerText = this.Version.ToString();
            root.AppendChild(xml);

            xml = doc.CreateElement("ModelID");
            xml.InnerText = this.ModelID.ToString();
            root.AppendChild(xml);

            xml = doc.CreateElement("CustomOption");
            xml.InnerText = this.CustomOption.ToString();
            root.AppendChild(xml);

            xml = doc.CreateElement("Model");
            xml.InnerText = this.Model;
            root.AppendChild(xml);

            xml = doc.CreateElement("TxPowerRange_dBm");
            XmlUtilities.Serialise<Range>(this.TxPowerRange_dBm, xml);
            root.AppendChild(xml);

            foreach (var band in RxBands)
            {
                XmlElement element = doc.CreateElement("RxBand");
                root.AppendChild(element);

                element.SetAttribute("Name", band.Key);

                xml = doc.CreateElement("Rx_kHz");
                XmlUtilities.Serialise<Range>(band.Value.FrequencyRange_kHz, xml);
                element.AppendChild(xml);

                xml = doc.CreateElement("Ports");
                // Joined with single spaces, which Read's whitespace split turns back into the
                // same list.
                xml.InnerText = string.Join(" ", band.Value.Ports);
                element.AppendChild(xml);

                // A switch equal to the enum's default is left out. This matches Read, which
                // leaves Switch at its default when the element is absent.
                if (band.Value.Switch != default(RxSwitch))
                {
                    xml = doc.CreateElement("Switch");
                    xml.InnerText = band.Value.Switch.ToString();
                    element.AppendChild(xml);
                }
                
            }

            foreach (var band in TxBands)
            {
                XmlElement element = doc.CreateElement("TxBand");
                root.AppendChild(element);

                element.SetAttribute("Name", band.Key);

                // Only the transmitter ranges the band holds are written, as Read accepts a band
                // with Tx1, Tx2 or both.
                if (band.Value.FrequencyRange_kHz.ContainsKey(TransmitterID.Tx1))
                {
                    xml = doc.CreateElement("Tx1_kHz");
                    XmlUtilities.Serialise<Range>(band.Value.FrequencyRange_kHz[TransmitterID.Tx1], xml);
                    element.AppendChild(xml);
                }

                if (band.Value.FrequencyRange_kHz.ContainsKey(TransmitterID.Tx2))
                {
                    xml = doc.CreateElement("Tx2_kHz");
                    XmlUtilities.Serialise<Range>(band.Value.FrequencyRange_kHz[TransmitterID.Tx2], xml);
                    element.AppendChild(xml);
                }

                xml = doc.CreateElement("Ports");
                xml.InnerText = string.Join(" ", band.Value.Ports);
                element.AppendChild(xml);
            }

            xml = doc.CreateElement("Products");
            // Each product is written through its string form, separated by spaces.
            xml.InnerText = string.Join(" ", Products);
            root.AppendChild(xml);

            doc.Save(fileName);
        }

    }
}
