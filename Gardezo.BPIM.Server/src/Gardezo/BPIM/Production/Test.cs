/*
 * Converts a production test, made of metadata and an ordered list of steps, to and from an XML
 * file. Read loads the file into an XmlDocument and fills the existing Metadata, then builds one
 * Step with a production-use ModeConfiguration for each Step element. Write builds the same
 * element tree from the current values and saves it. The two methods must agree on element names,
 * on where values sit (text or Name attribute), and on formats: invariant-culture numbers, enum
 * names as text, and Boolean.ToString output. Read accepts any element that is missing, and Write
 * leaves out collections that are empty and nullable values that are unset.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Gardezo.Platform.Xml;

namespace Gardezo.BPIM.Production
{
    /// <summary>
    /// A Test can be read, edited through Metadata and Steps, and written back. Any element name
    /// changed in one of Read or Write must be changed in the other to keep that round trip.
    /// </summary>
    public class Test
    {
        #region Constructors

        /// <summary>
        /// Both members start empty rather than null, so Read can fill them and Write can run on a
        /// new Test.
        /// </summary>
        public Test()
        {
            Metadata = new Metadata();

            Steps = new List<Step>();
        }

        #endregion

        #region Fields / Properties

        /// <summary>
        /// Only the constructor assigns this. Read changes the existing object in place, so a
        /// caller holding the reference sees the values loaded from the file.
        /// </summary>
        public Metadata Metadata { get; private set; }

        /// <summary>
        /// The list is exposed for editing. Write saves it in list order, and Read appends to it in
        /// file order, so the order of steps survives a round trip.
        /// </summary>
        public List<Step> Steps { get; private set; }

        #endregion

        #region Methods



        /// <summary>
        /// Fills Metadata and appends the file's steps to Steps without clearing the list first, so
        /// reading twice into one Test doubles the steps. A missing element leaves its value as it
        /// was or at its default.
        /// </summary>
        public void Read(String fileName)
        {
            // The exception text is passed as the parameter name.
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("Test file name cannot be empty or null");

            XmlDocument doc = new XmlDocument();
            // With no resolver, the load does not fetch external DTDs or entities named in the
            // file.
            doc.XmlResolver = null;
            // A missing file or malformed XML throws here, before Metadata or Steps are touched,
            // so such a failure leaves the Test unchanged.
            doc.Load(fileName);
            // Lookups are relative to the root element, whatever its name, so only direct children
            // called Metadata and Steps are read.
            XmlElement root = doc.DocumentElement;

            // Metadata
            XmlElement metaNode = (XmlElement)root.SelectSingleNode("Metadata");
            if (metaNode != null)
            {
                // An empty element gives an InnerText of "", which replaces the old value with an
                // empty string rather than leaving it as it was.
                XmlNode node = metaNode.SelectSingleNode("ModelNumber");
                // When an element appears twice, SelectSingleNode returns only the first in
                // document order, and later copies are ignored.
                if (node != null)
                    Metadata.ModelNumber = node.InnerText;

                node = metaNode.SelectSingleNode("SerialNumber");
                if (node != null)
                    Metadata.SerialNumber = node.InnerText;

                node = metaNode.SelectSingleNode("Operator");
                if (node != null)
                    Metadata.Operator = node.InnerText;

                node = metaNode.SelectSingleNode("Description");
                if (node != null)
                    Metadata.Description = node.InnerText;

                node = metaNode.SelectSingleNode("ContractorLogo");
                if (node != null)
                    Metadata.ContractorLogoPath = node.InnerText;
            }

            // Steps
            XmlElement stepsNode = (XmlElement)root.SelectSingleNode("Steps");
            // Without a Steps element nothing is appended, and Steps keeps whatever it already
            // held.
            if (stepsNode != null)
            {
                // Only direct children named Step are matched. Other children of Steps are
                // ignored.
                var nodes = stepsNode.SelectNodes("Step");
                // Each Step element becomes one Step in file order; the Id of a read step is never
                // set and stays 0.
                foreach (XmlElement node in nodes)
                {
                    // Each value is parsed as it is found. A bad value makes Enum.Parse or Convert
                    // throw out of Read, and at that point Metadata is already updated and earlier
                    // steps are already appended.
                    Step step = new Step();
                    var configuration = new ModeConfiguration();
                    // Use is not stored in the file, and Write never saves it, so every step that
                    // is read back comes out as Production whatever it was before.
                    configuration.Use = Use.Production;
                    step.Configuration = configuration;

                    metaNode = (XmlElement)node.SelectSingleNode("Mode");
                    // Enum.Parse matches member names case-sensitively. It also accepts a numeric
                    // string, so a file holding digits still parses.
                    if ((metaNode != null))
                        step.Mode = (ModeID)Enum.Parse(typeof(ModeID), metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("Description");
                    if ((metaNode != null))
                        step.Description = metaNode.InnerText;

                    metaNode = (XmlElement)node.SelectSingleNode("ShowPrompt");
                    // Convert.ToBoolean takes "True" or "False" in any case, matching what Write
                    // produces from Boolean.ToString.
                    if ((metaNode != null))
                        step.ShowPrompt = Convert.ToBoolean(metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("PromptMessage");
                    if ((metaNode != null))
                        step.PromptMessage = metaNode.InnerText;

                    metaNode = (XmlElement)node.SelectSingleNode("PIMThreshold_dBm");
                    // Parsing with the invariant culture reads "43.5" as 43.5 whatever the
                    // machine's culture is. This matches the invariant formatting in Write.
                    if ((metaNode != null))
                        step.PIMThreshold_dBm = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("TxPowersLinked");
                    if ((metaNode != null))
                        step.TxPowersLinked = Convert.ToBoolean(metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("Product");
                    if ((metaNode != null))
                    {
                        configuration.Products = new List<Product>();
                        // Only one product is kept per step; Write likewise saves only the first
                        // product in the list.
                        configuration.Products.Add(Product.ByName(metaNode.InnerText));
                    }

                    metaNode = (XmlElement)node.SelectSingleNode("TxPorts");
                    if ((metaNode != null))
                    {
                        // A TxPorts element with no Band children yields an empty dictionary
                        // rather than leaving the value unset. Write never produces that, because
                        // it leaves empty dictionaries out.
                        configuration.TxPorts = new Dictionary<String, FrontPort>();
                        var bandNodes = metaNode.SelectNodes("Band");
                        foreach (XmlElement bandNode in bandNodes)
                        {
                            // Dictionary.Add throws when two Band elements share a Name, and a
                            // Band with no Name attribute is stored under an empty key.
                            configuration.TxPorts.Add(bandNode.GetAttribute("Name"), (FrontPort)Enum.Parse(typeof(FrontPort), bandNode.InnerText));
                        }
                    }

                    metaNode = (XmlElement)node.SelectSingleNode("RxPorts");
                    if ((metaNode != null))
                    {
                        configuration.RxPorts = new Dictionary<String, FrontPort>();
                        var bandNodes = metaNode.SelectNodes("Band");
                        // These are the same Band rules as for TxPorts: the Name attribute becomes
                        // the key, the text is parsed as a FrontPort name, and duplicate names
                        // throw.
                        foreach (XmlElement bandNode in bandNodes)
                        {
                            configuration.RxPorts.Add(bandNode.GetAttribute("Name"), (FrontPort)Enum.Parse(typeof(FrontPort), bandNode.InnerText));
                        }
                    }

                    metaNode = (XmlElement)node.SelectSingleNode("TestPortCableLosses_dB");
                    if (metaNode != null)
                    {
                        configuration.TestPortCableLosses_dB = new Dictionary<FrontPort, Double>();
                        var portNodes = metaNode.SelectNodes("Port");
                        // Enum.Parse reads the Name attribute as a FrontPort, and Dictionary.Add
                        // throws if two Port elements name the same port.
                        foreach (XmlElement portNode in portNodes)
                        {
                            // Here the port goes in the Name attribute and the loss in the text,
                            // the other way round from the Band entries.
                            configuration.TestPortCableLosses_dB.Add(
                                (FrontPort)Enum.Parse(typeof(FrontPort), portNode.GetAttribute("Name")),
                                Convert.ToDouble(portNode.InnerText, System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }

                    // These four values use invariant-culture parsing like the threshold. When the
                    // element is absent, the configuration keeps whatever a new ModeConfiguration
                    // holds.
                    metaNode = (XmlElement)node.SelectSingleNode("Tx1Freq_kHz");
                    if ((metaNode != null))
                        configuration.Tx1Freq_kHz = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("Tx2Freq_kHz");
                    if ((metaNode != null))
                        configuration.Tx2Freq_kHz = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("Tx1Power_dBm");
                    if ((metaNode != null))
                        configuration.Tx1Power_dBm = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("Tx2Power_dBm");
                    if ((metaNode != null))
                        configuration.Tx2Power_dBm = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("SweepStep_kHz");
                    if ((metaNode != null))
                        configuration.SweepStep_kHz = Convert.ToDouble(metaNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    metaNode = (XmlElement)node.SelectSingleNode("Tx1SweepRange_kHz");
                    // Write stores a range as Start and End attributes on this element. The whole
                    // element is handed to Deserialise here.
                    if ((metaNode != null))
                        configuration.Tx1SweepRange_kHz = XmlUtilities.Deserialise<Range>(metaNode);

                    metaNode = (XmlElement)node.SelectSingleNode("Tx2SweepRange_kHz");
                    if ((metaNode != null))
                        configuration.Tx2SweepRange_kHz = XmlUtilities.Deserialise<Range>(metaNode);

                    metaNode = (XmlElement)node.SelectSingleNode("ManualMode");
                    if ((metaNode != null))
                        step.ManualMode = Convert.ToBoolean(metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("TestDuration_ms");
                    // Convert.ToInt32 uses the current culture; the values Write produces are
                    // plain integers with the invariant culture.
                    if ((metaNode != null))
                        step.TestDuration_ms = Convert.ToInt32(metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("SweepCount");
                    if ((metaNode != null))
                        step.SweepCount = Convert.ToInt32(metaNode.InnerText);

                    metaNode = (XmlElement)node.SelectSingleNode("CreatePlot");
                    if ((metaNode != null))
                        step.CreatePlot = Convert.ToBoolean(metaNode.InnerText);

                    // A step is appended only after all its elements have parsed, so a step that
                    // fails is never added part-filled.
                    Steps.Add(step);
                }
            }
        }

        /// <summary>
        /// Saves Metadata and Steps in the layout Read expects and overwrites any existing file of
        /// that name.
        /// </summary>
        public void Write(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("Test file name cannot be empty or null");

            // Create the XML document.
            XmlDocument xml = new XmlDocument();
            // Read does not check the root name, so only the child elements and their order matter
            // to it.
            XmlElement root = xml.CreateElement("Test");
            // Read finds Metadata and Steps as children of the document element, so both must be
            // appended under this root.
            xml.AppendChild(root);

            XmlElement metaNode = xml.CreateElement("Metadata");

            XmlElement node = xml.CreateElement("ModelNumber");
            // Every metadata element is always written, even when its value is empty. Reading the
            // file back then sets each field rather than leaving it as it was.
            node.InnerText = Metadata.ModelNumber;
            metaNode.AppendChild(node);

            node = xml.CreateElement("SerialNumber");
            node.InnerText = Metadata.SerialNumber;
            metaNode.AppendChild(node);

            node = xml.CreateElement("Operator");
            node.InnerText = Metadata.Operator;
            metaNode.AppendChild(node);

            node = xml.CreateElement("Description");
            node.InnerText = Metadata.Description;
            metaNode.AppendChild(node);

            // The element is named ContractorLogo, but the value is ContractorLogoPath, the same
            // mapping Read uses.
            node = xml.CreateElement("ContractorLogo");
            node.InnerText = Metadata.ContractorLogoPath;
            metaNode.AppendChild(node);

            root.AppendChild(metaNode);

            XmlElement stepArrayNode = xml.CreateElement("Steps");
            // Steps are written in list order. This is the order in which Read later appends them.
            foreach (var step in Steps)
            {
                XmlElement stepNode = xml.CreateElement("Step");

                XmlElement elem = xml.CreateElement("Mode");
                // Enum ToString writes the member name, which is the form Enum.Parse in Read
                // expects.
                elem.InnerText = step.Mode.ToString();
                stepNode.AppendChild(elem);

                // An empty or blank description is left out, so reading the file back leaves
                // Description null.
                if (!String.IsNullOrWhiteSpace(step.Description))
                {
                    elem = xml.CreateElement("Description");
                    elem.InnerText = step.Description;
                    stepNode.AppendChild(elem);
                }

                elem = xml.CreateElement("ShowPrompt");
                elem.InnerText = step.ShowPrompt.ToString();
                stepNode.AppendChild(elem);

                // A message that is only whitespace, such as "  ", is dropped rather than saved.
                // Reading the file back leaves PromptMessage at its default.
                if (!String.IsNullOrWhiteSpace(step.PromptMessage))
                {
                    elem = xml.CreateElement("PromptMessage");
                    elem.InnerText = step.PromptMessage;
                    stepNode.AppendChild(elem);
                }

                elem = xml.CreateElement("PIMThreshold_dBm");
                // With the invariant culture, 43.5 is written as "43.5", never with a comma
                // separator, so Read's invariant parse accepts it on any machine.
                elem.InnerText = step.PIMThreshold_dBm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                stepNode.AppendChild(elem);

                elem = xml.CreateElement("TxPowersLinked");
                elem.InnerText = step.TxPowersLinked.ToString();
                stepNode.AppendChild(elem);

                // Every step must carry a Configuration, because its members are read below
                // without a null check.
                var configuration = step.Configuration;

                // Empty or null collections are left out completely, and Read then leaves the
                // matching configuration value null.
                if (configuration.Products != null && configuration.Products.Count > 0)
                {
                    elem = xml.CreateElement("Product");
                    // Only the name is saved. Read turns it back into a product with
                    // Product.ByName.
                    elem.InnerText = configuration.Products[0].Name;
                    stepNode.AppendChild(elem);
                }

                if (configuration.TxPorts != null && configuration.TxPorts.Count > 0)
                {
                    elem = xml.CreateElement("TxPorts");
                    foreach (var pair in configuration.TxPorts)
                    {
                        XmlElement bandNode = xml.CreateElement("Band");
                        // The band key goes into the Name attribute and the port name into the
                        // text, in the same layout Read parses for both TxPorts and RxPorts.
                        bandNode.SetAttribute("Name", pair.Key);
                        bandNode.InnerText = pair.Value.ToString();
                        elem.AppendChild(bandNode);
                    }
                    stepNode.AppendChild(elem);
                }
                if (configuration.RxPorts != null && configuration.RxPorts.Count > 0)
                {
                    elem = xml.CreateElement("RxPorts");
                    foreach (var pair in configuration.RxPorts)
                    {
                        XmlElement bandNode = xml.CreateElement("Band");
                        bandNode.SetAttribute("Name", pair.Key);
                        bandNode.InnerText = pair.Value.ToString();
                        elem.AppendChild(bandNode);
                    }
                    stepNode.AppendChild(elem);
                }

                if (configuration.TestPortCableLosses_dB != null && configuration.TestPortCableLosses_dB.Count > 0)
                {
                    elem = xml.CreateElement("TestPortCableLosses_dB");
                    foreach (var pair in configuration.TestPortCableLosses_dB)
                    {
                        XmlElement portNode = xml.CreateElement("Port");
                        // The FrontPort is written by name into the attribute, where Read parses
                        // it with Enum.Parse, and the loss value goes into the text.
                        portNode.SetAttribute("Name", pair.Key.ToString());
                        portNode.InnerText = pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        elem.AppendChild(portNode);
                    }
                    stepNode.AppendChild(elem);
                }

                // Configuration values are written only when set, so unset values round-trip as
                // unset.
                if (configuration.Tx1Freq_kHz.HasValue)
                {
                    elem = xml.CreateElement("Tx1Freq_kHz");
                    elem.InnerText = configuration.Tx1Freq_kHz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    stepNode.AppendChild(elem);
                }

                if (configuration.Tx2Freq_kHz.HasValue)
                {
                    elem = xml.CreateElement("Tx2Freq_kHz");
                    elem.InnerText = configuration.Tx2Freq_kHz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    stepNode.AppendChild(elem);
                }

                if (configuration.Tx1Power_dBm.HasValue)
                {
                    elem = xml.CreateElement("Tx1Power_dBm");
                    elem.InnerText = configuration.Tx1Power_dBm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    stepNode.AppendChild(elem);
                }

                if (configuration.Tx2Power_dBm.HasValue)
                {
                    elem = xml.CreateElement("Tx2Power_dBm");
                    elem.InnerText = configuration.Tx2Power_dBm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    stepNode.AppendChild(elem);
                }

                if (configuration.SweepStep_kHz.HasValue)
                {
                    elem = xml.CreateElement("SweepStep_kHz");
                    elem.InnerText = configuration.SweepStep_kHz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    stepNode.AppendChild(elem);
                }

                if (configuration.Tx1SweepRange_kHz != null)
                {
                    elem = xml.CreateElement("Tx1SweepRange_kHz");
                    // Start and End are written as attributes in the invariant culture. Read hands
                    // this element to XmlUtilities.Deserialise<Range>.
                    elem.SetAttribute("Start", configuration.Tx1SweepRange_kHz.Start.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    elem.SetAttribute("End", configuration.Tx1SweepRange_kHz.End.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    stepNode.AppendChild(elem);
                }

                if (configuration.Tx2SweepRange_kHz != null)
                {
                    elem = xml.CreateElement("Tx2SweepRange_kHz");
                    elem.SetAttribute("Start", configuration.Tx2SweepRange_kHz.Start.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    elem.SetAttribute("End", configuration.Tx2SweepRange_kHz.End.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    stepNode.AppendChild(elem);
                }

                // The non-nullable step values are always written, so a default such as 0 or False
                // is saved as an explicit value.
                elem = xml.CreateElement("ManualMode");
                elem.InnerText = step.ManualMode.ToString();
                stepNode.AppendChild(elem);

                elem = xml.CreateElement("TestDuration_ms");
                // The integer is written in the invariant culture. Read's Convert.ToInt32 takes
                // these plain digits back.
                elem.InnerText = step.TestDuration_ms.ToString(System.Globalization.CultureInfo.InvariantCulture);
                stepNode.AppendChild(elem);

                elem = xml.CreateElement("SweepCount");
                elem.InnerText = step.SweepCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                stepNode.AppendChild(elem);

                elem = xml.CreateElement("CreatePlot");
                elem.InnerText = step.CreatePlot.ToString();
                stepNode.AppendChild(elem);

                stepArrayNode.AppendChild(stepNode);
            }
            // Steps is appended even when the list is empty. The resulting empty element makes
            // Read add no steps.
            root.AppendChild(stepArrayNode);

            // Nothing is written to disk until this call. An exception thrown while the tree is
            // being built, for example by a step with no Configuration, leaves any existing file
            // as it was.
            xml.Save(fileName);
        }
        #endregion
    }
}
