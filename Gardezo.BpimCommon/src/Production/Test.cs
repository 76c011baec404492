/*
 * Loads and saves a production test definition as XML: metadata, PIM units, and a list of test
 * steps that each hold one or more configured mode steps. Read accepts two layouts. A version 1
 * file has a flat Steps list, and each of its Steps is wrapped in its own TestStep and the test is
 * then marked version 2. Any other version is read from the nested TestSteps/Steps layout. Write
 * always produces the nested layout, so a version 1 file read and then written comes out in the
 * new form. Read adds to the existing TestSteps and Metadata without resetting them first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon.Production;

public class Test
{
    /// <summary>
    /// New tests start at this version. Read sets Version to 2 after converting a version 1 file.
    /// </summary>
    public const int LATEST_VERSION = 2;

    public int Version { get; set; }
    public Metadata Metadata { get; private set; }

    public string PimUnits { get; set; }
    public List<TestStep> TestSteps { get; private set; }

    public Test()
    {
        Metadata = new Metadata();
        TestSteps = new List<TestStep>();
        PimUnits = "dBm";
        Version = LATEST_VERSION;
    }

    /// <summary>
    /// Every element is optional. A missing element leaves the current value, while malformed text
    /// throws from the Convert or Enum.Parse call that reads it.
    /// </summary>
    public void Read(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentNullException("Test file name cannot be empty or null");

        var document = new XmlDocument();
        // Load throws if the file cannot be opened or is not well-formed XML.
        document.Load(fileName);

        var documentElement = document.DocumentElement;

        // A file with no Version element is treated as version 1 and gets the flat-layout
        // conversion below. A non-numeric value throws FormatException.
        Version = 1;
        var element = (XmlElement)documentElement.SelectSingleNode("Version");
        if (element != null)
            Version = Convert.ToInt32(element.InnerText);

        // Each metadata child is read on its own, so a partial Metadata block only overwrites the
        // fields it contains.
        element = (XmlElement)documentElement.SelectSingleNode("Metadata");
        if (element != null)
        {
            var node = element.SelectSingleNode("ModelNumber");
            if (node != null)
                Metadata.ModelNumber = node.InnerText;

            node = element.SelectSingleNode("SerialNumber");
            if (node != null)
                Metadata.SerialNumber = node.InnerText;

            node = element.SelectSingleNode("Operator");
            if (node != null)
                Metadata.Operator = node.InnerText;

            node = element.SelectSingleNode("Description");
            if (node != null)
                Metadata.Description = node.InnerText;

            node = element.SelectSingleNode("ContractorLogo");
            if (node != null)
                Metadata.ContractorLogoPath = node.InnerText;
        }

        // Without a PimUnits element the value set in the constructor, "dBm", is kept (or whatever
        // an earlier read left).
        element = (XmlElement)documentElement.SelectSingleNode("PimUnits");
        if (element != null)
            PimUnits = element.InnerText;


        // If the file version is 1, this will convert to the newer file format.
        if (Version == 1)
        {
            // In version 1, Step elements sit directly under a root-level Steps element, with the
            // prompt settings stored on each Step.
            element = (XmlElement)documentElement.SelectSingleNode("Steps");
            if (element != null)
            {
                var nodes = element.SelectNodes("Step");
                // Each old-format Step becomes a TestStep that contains exactly that one Step.
                foreach (XmlElement node2 in nodes)
                {
                    var testStep = new TestStep();
                    var step = new Step();
                    // Every step read from a file gets a fresh configuration marked for production
                    // use, so Write can later rely on Configuration being set.
                    var config = new ModeConfiguration { Use = Use.Production };
                    step.Configuration = config;
                    // read all attributes
                    element = (XmlElement)node2.SelectSingleNode("ManualMode");
                    if (element != null)
                        testStep.ManualMode = Convert.ToBoolean(element.InnerText);

                    element = (XmlElement)node2.SelectSingleNode("ShowPrompt");
                    if (element != null)
                        testStep.ShowPrompt = Convert.ToBoolean(element.InnerText);

                    element = (XmlElement)node2.SelectSingleNode("PromptMessage");
                    if (element != null)
                        testStep.PromptMessage = element.InnerText;

                    element = (XmlElement)node2.SelectSingleNode("Mode");
                    // The mode name is matched case-insensitively. An unknown name throws
                    // ArgumentException.
                    if (element != null)
                        step.Mode = (ModeId)Enum.Parse(typeof(ModeId), element.InnerText, true);

                    element = (XmlElement)node2.SelectSingleNode("Description");
                    if (element != null)
                        step.Description = element.InnerText;

                    // Invariant culture makes "12.5" parse the same on every machine; Write
                    // formats doubles the same way.
                    element = (XmlElement)node2.SelectSingleNode("PIMThreshold_dBm");
                    if (element != null)
                        step.PimThreshold_dBm =
                            Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("TxPowersLinked");
                    if (element != null)
                        step.TxPowersLinked = Convert.ToBoolean(element.InnerText);

                    // Only one product name is stored per step, so the list always has a single
                    // entry after reading.
                    element = (XmlElement)node2.SelectSingleNode("Product");
                    if (element != null)
                        config.Products = new List<Gardezo.Platform.Pim.Product>
                        {
                            Gardezo.Platform.Pim.Product.ByName(element.InnerText)
                        };
                    element = (XmlElement)node2.SelectSingleNode("TxPorts");
                    if (element != null)
                    {
                        config.TxPorts = new Dictionary<string, FrontPort>();
                        // Reassigning nodes here does not disturb the enclosing foreach, which
                        // already holds its own enumerator over the Step list.
                        nodes = element.SelectNodes("Band");
                        foreach (XmlElement node3 in nodes)
                            config.TxPorts.Add(node3.GetAttribute("Name"),
                                (FrontPort)Enum.Parse(typeof(FrontPort), node3.InnerText));
                    }

                    element = (XmlElement)node2.SelectSingleNode("RxPorts");
                    if (element != null)
                    {
                        config.RxPorts = new Dictionary<string, FrontPort>();
                        nodes = element.SelectNodes("Band");
                        foreach (XmlElement node3 in nodes)
                            config.RxPorts.Add(node3.GetAttribute("Name"),
                                (FrontPort)Enum.Parse(typeof(FrontPort), node3.InnerText));
                    }

                    element = (XmlElement)node2.SelectSingleNode("TestPortCableLosses_dB");
                    if (element != null)
                    {
                        // Keys come from the Name attribute parsed as a FrontPort and values from
                        // the element text in invariant culture. A port listed twice throws on
                        // Add.
                        config.TestPortCableLosses_dB = new Dictionary<FrontPort, double>();
                        nodes = element.SelectNodes("Port");
                        foreach (XmlElement node3 in nodes)
                            config.TestPortCableLosses_dB.Add(
                                (FrontPort)Enum.Parse(typeof(FrontPort), node3.GetAttribute("Name")),
                                Convert.ToDouble(node3.InnerText, CultureInfo.InvariantCulture));
                    }

                    element = (XmlElement)node2.SelectSingleNode("Tx1Freq_kHz");
                    if (element != null)
                        config.Tx1Freq_kHz = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("Tx2Freq_kHz");
                    if (element != null)
                        config.Tx2Freq_kHz = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("Tx1Power_dBm");
                    if (element != null)
                        config.Tx1Power_dBm = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("Tx2Power_dBm");
                    if (element != null)
                        config.Tx2Power_dBm = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("SweepStep_kHz");
                    if (element != null)
                        config.TxSweepStep_kHz = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                    element = (XmlElement)node2.SelectSingleNode("Tx1SweepRange_kHz");
                    // Write stores sweep ranges on an element of this name as Start and End
                    // attributes.
                    if (element != null)
                        config.Tx1SweepRange_kHz = Gardezo.Platform.Range.Deserialize(element);

                    element = (XmlElement)node2.SelectSingleNode("Tx2SweepRange_kHz");
                    if (element != null)
                        config.Tx2SweepRange_kHz = Gardezo.Platform.Range.Deserialize(element);

                    element = (XmlElement)node2.SelectSingleNode("TestDuration_ms");
                    if (element != null)
                        step.TestDuration_ms = Convert.ToInt32(element.InnerText);

                    element = (XmlElement)node2.SelectSingleNode("SweepCount");
                    if (element != null)
                        step.SweepCount = Convert.ToInt32(element.InnerText);

                    element = (XmlElement)node2.SelectSingleNode("CreatePlot");
                    if (element != null)
                        step.CreatePlot = Convert.ToBoolean(element.InnerText);

                    // The prompt settings read above are carried on the wrapping TestStep, not on
                    // the Step.
                    testStep.Steps.Add(step);
                    TestSteps.Add(testStep);
                }
            }

            // Marking the test as version 2 means a later Write saves the converted layout under
            // the new number. The return skips the TestSteps parsing below entirely.
            Version = 2;
            return;
        }

        // Any version other than 1, including numbers above LATEST_VERSION, is read with this
        // nested layout.
        element = (XmlElement)documentElement.SelectSingleNode("TestSteps");
        if (element != null)
        {
            var nodes = element.SelectNodes("TestStep");
            foreach (XmlElement node2 in nodes)
            {
                var testStep = new TestStep();

                element = (XmlElement)node2.SelectSingleNode("ManualMode");
                if (element != null)
                    testStep.ManualMode = Convert.ToBoolean(element.InnerText);

                element = (XmlElement)node2.SelectSingleNode("ShowPrompt");
                if (element != null)
                    testStep.ShowPrompt = Convert.ToBoolean(element.InnerText);

                element = (XmlElement)node2.SelectSingleNode("PromptMessage");
                if (element != null)
                    testStep.PromptMessage = element.InnerText;

                // A TestStep without a Steps element keeps the empty list created by its
                // constructor.
                var stepsNode = (XmlElement)node2.SelectSingleNode("Steps");
                if (stepsNode != null)
                {
                    var stepNodes = stepsNode.SelectNodes("Step");
                    foreach (XmlElement stepNode in stepNodes)
                    {
                        var step = new Step();
                        var config = new ModeConfiguration { Use = Use.Production };
                        step.Configuration = config;

                        // Only the nested layout carries an instrument serial number; steps
                        // converted from version 1 leave it unset.
                        element = (XmlElement)stepNode.SelectSingleNode("InstrumentSerialNumber");
                        if (element != null)
                            step.InstrumentSerialNumber = element.InnerText;

                        element = (XmlElement)stepNode.SelectSingleNode("Mode");
                        if (element != null)
                            step.Mode =
                                (ModeId)Enum.Parse(
                                    typeof(ModeId), element.InnerText, true);

                        element = (XmlElement)stepNode.SelectSingleNode("Description");
                        if (element != null)
                            step.Description = element.InnerText;

                        element = (XmlElement)stepNode.SelectSingleNode("PIMThreshold_dBm");
                        if (element != null)
                            step.PimThreshold_dBm =
                                Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("TxPowersLinked");
                        if (element != null)
                            step.TxPowersLinked = Convert.ToBoolean(element.InnerText);

                        element = (XmlElement)stepNode.SelectSingleNode("Product");
                        if (element != null)
                            config.Products = new List<Gardezo.Platform.Pim.Product>
                            {
                                Gardezo.Platform.Pim.Product.ByName(element.InnerText)
                            };
                        element = (XmlElement)stepNode.SelectSingleNode("TxPorts");
                        if (element != null)
                        {
                            // Same keying rules as the version 1 path: band name to port, with
                            // duplicate names throwing.
                            config.TxPorts = new Dictionary<string, FrontPort>();
                            var portNodes = element.SelectNodes("Band");
                            foreach (XmlElement portNode in portNodes)
                                config.TxPorts.Add(portNode.GetAttribute("Name"),
                                    (FrontPort)Enum.Parse(typeof(FrontPort), portNode.InnerText));
                        }

                        element = (XmlElement)stepNode.SelectSingleNode("RxPorts");
                        if (element != null)
                        {
                            config.RxPorts = new Dictionary<string, FrontPort>();
                            var portNodes = element.SelectNodes("Band");
                            foreach (XmlElement portNode in portNodes)
                                config.RxPorts.Add(portNode.GetAttribute("Name"),
                                    (FrontPort)Enum.Parse(typeof(FrontPort), portNode.InnerText));
                        }

                        element = (XmlElement)stepNode.SelectSingleNode("TestPortCableLosses_dB");
                        if (element != null)
                        {
                            // Port names are parsed case-sensitively, which matches the enum names
                            // Write emits through ToString.
                            config.TestPortCableLosses_dB = new Dictionary<FrontPort, double>();
                            var portNodes = element.SelectNodes("Port");
                            foreach (XmlElement portNode in portNodes)
                                config.TestPortCableLosses_dB.Add(
                                    (FrontPort)Enum.Parse(typeof(FrontPort), portNode.GetAttribute("Name")),
                                    Convert.ToDouble(portNode.InnerText, CultureInfo.InvariantCulture));
                        }

                        element = (XmlElement)stepNode.SelectSingleNode("Tx1Freq_kHz");
                        if (element != null)
                            config.Tx1Freq_kHz = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("Tx2Freq_kHz");
                        if (element != null)
                            config.Tx2Freq_kHz = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("Tx1Power_dBm");
                        if (element != null)
                            config.Tx1Power_dBm = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("Tx2Power_dBm");
                        if (element != null)
                            config.Tx2Power_dBm = Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("SweepStep_kHz");
                        if (element != null)
                            config.TxSweepStep_kHz =
                                Convert.ToDouble(element.InnerText, CultureInfo.InvariantCulture);

                        element = (XmlElement)stepNode.SelectSingleNode("Tx1SweepRange_kHz");
                        if (element != null)
                            config.Tx1SweepRange_kHz = Gardezo.Platform.Range.Deserialize(element);

                        element = (XmlElement)stepNode.SelectSingleNode("Tx2SweepRange_kHz");
                        if (element != null)
                            config.Tx2SweepRange_kHz = Gardezo.Platform.Range.Deserialize(element);

                        element = (XmlElement)stepNode.SelectSingleNode("TestDuration_ms");
                        // Integers are converted with the current culture, unlike the doubles
                        // above. Values written by Write are plain digits.
                        if (element != null)
                            step.TestDuration_ms = Convert.ToInt32(element.InnerText);

                        element = (XmlElement)stepNode.SelectSingleNode("SweepCount");
                        if (element != null)
                            step.SweepCount = Convert.ToInt32(element.InnerText);

                        element = (XmlElement)stepNode.SelectSingleNode("CreatePlot");
                        if (element != null)
                            step.CreatePlot = Convert.ToBoolean(element.InnerText);

                        testStep.Steps.Add(step);
                    }
                }

                // The TestStep is added even when it ends up with no steps.
                TestSteps.Add(testStep);
            }
        }
    }

    /// <summary>
    /// Always builds a fresh document from the current state and saves it over fileName. Element
    /// order follows the layout Read expects, and IDs are not written.
    /// </summary>
    public void Write(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentNullException("Test file name cannot be empty or null");

        var document = new XmlDocument();

        var testElement = document.CreateElement("Test");
        document.AppendChild(testElement);


        var element = document.CreateElement("Version");
        // The current Version is written as-is; after reading a version 1 file it is already 2.
        element.InnerText = Version.ToString();
        testElement.AppendChild(element);

        // Metadata children are always written, even when a field has no value, unlike the
        // optional step fields below.
        var metaDataElement = document.CreateElement("Metadata");
        element = document.CreateElement("ModelNumber");
        element.InnerText = Metadata.ModelNumber;
        metaDataElement.AppendChild(element);

        element = document.CreateElement("SerialNumber");
        element.InnerText = Metadata.SerialNumber;
        metaDataElement.AppendChild(element);

        element = document.CreateElement("Operator");
        element.InnerText = Metadata.Operator;
        metaDataElement.AppendChild(element);

        element = document.CreateElement("Description");
        element.InnerText = Metadata.Description;
        metaDataElement.AppendChild(element);

        element = document.CreateElement("ContractorLogo");
        element.InnerText = Metadata.ContractorLogoPath;
        metaDataElement.AppendChild(element);

        testElement.AppendChild(metaDataElement);

        element = document.CreateElement("PimUnits");
        element.InnerText = PimUnits;
        testElement.AppendChild(element);

        var testStepsElement = document.CreateElement("TestSteps");
        foreach (var testStep in TestSteps)
        {
            var testStepElement = document.CreateElement("TestStep");

            element = document.CreateElement("ShowPrompt");
            // bool.ToString gives "True" or "False", which Convert.ToBoolean reads back.
            element.InnerText = testStep.ShowPrompt.ToString();
            testStepElement.AppendChild(element);

            // A blank or whitespace-only message is not written, so after a round trip
            // PromptMessage is left at its default.
            if (!string.IsNullOrWhiteSpace(testStep.PromptMessage))
            {
                element = document.CreateElement("PromptMessage");
                element.InnerText = testStep.PromptMessage;
                testStepElement.AppendChild(element);
            }

            element = document.CreateElement("ManualMode");
            element.InnerText = testStep.ManualMode.ToString();
            testStepElement.AppendChild(element);

            var stepsElement = document.CreateElement("Steps");
            foreach (var step in testStep.Steps)
            {
                var stepElement = document.CreateElement("Step");

                element = document.CreateElement("InstrumentSerialNumber");
                element.InnerText = step.InstrumentSerialNumber;
                stepElement.AppendChild(element);

                element = document.CreateElement("Mode");
                // The enum name is written and is parsed back case-insensitively by Read.
                element.InnerText = step.Mode.ToString();
                stepElement.AppendChild(element);

                // Like PromptMessage, a blank description is dropped and stays at its default when
                // read back.
                if (!string.IsNullOrWhiteSpace(step.Description))
                {
                    element = document.CreateElement("Description");
                    element.InnerText = step.Description;
                    stepElement.AppendChild(element);
                }

                element = document.CreateElement("PIMThreshold_dBm");
                element.InnerText = step.PimThreshold_dBm.ToString(CultureInfo.InvariantCulture);
                stepElement.AppendChild(element);

                element = document.CreateElement("TxPowersLinked");
                element.InnerText = step.TxPowersLinked.ToString();
                stepElement.AppendChild(element);

                // Configuration must be non-null here or the property accesses below throw; steps
                // built by Read always have one.
                ModeConfiguration config = step.Configuration;
                // Only the first product is saved. A step with several products reads back with
                // just that one.
                if (config.Products != null && config.Products.Count > 0)
                {
                    element = document.CreateElement("Product");
                    element.InnerText = config.Products[0].Name;
                    stepElement.AppendChild(element);
                }

                // An empty or null band map is not written, so reading it back leaves TxPorts at
                // its default rather than an empty dictionary.
                if (config.TxPorts != null && config.TxPorts.Count > 0)
                {
                    element = document.CreateElement("TxPorts");
                    foreach (var kvp in config.TxPorts)
                    {
                        var portElement = document.CreateElement("Band");
                        portElement.SetAttribute("Name", kvp.Key);
                        // The FrontPort enum name becomes the element text that Read parses with
                        // Enum.Parse.
                        portElement.InnerText = kvp.Value.ToString();
                        element.AppendChild(portElement);
                    }

                    stepElement.AppendChild(element);
                }

                if (config.RxPorts != null && config.RxPorts.Count > 0)
                {
                    element = document.CreateElement("RxPorts");
                    foreach (var kvp in config.RxPorts)
                    {
                        var portElement = document.CreateElement("Band");
                        portElement.SetAttribute("Name", kvp.Key);
                        portElement.InnerText = kvp.Value.ToString();
                        element.AppendChild(portElement);
                    }

                    stepElement.AppendChild(element);
                }

                // The same rule applies to cable losses: an empty map is omitted and the loss
                // values are formatted in invariant culture for Read.
                if (config.TestPortCableLosses_dB != null && config.TestPortCableLosses_dB.Count > 0)
                {
                    element = document.CreateElement("TestPortCableLosses_dB");
                    foreach (var kvp in config.TestPortCableLosses_dB)
                    {
                        var portElement = document.CreateElement("Port");
                        portElement.SetAttribute("Name", kvp.Key.ToString());
                        portElement.InnerText = kvp.Value.ToString(CultureInfo.InvariantCulture);
                        element.AppendChild(portElement);
                    }

                    stepElement.AppendChild(element);
                }

                // The nullable frequencies, powers and step size are written only when set, so
                // unset values stay unset after a round trip.
                if (config.Tx1Freq_kHz.HasValue)
                {
                    element = document.CreateElement("Tx1Freq_kHz");
                    element.InnerText = config.Tx1Freq_kHz.Value.ToString(CultureInfo.InvariantCulture);
                    stepElement.AppendChild(element);
                }

                if (config.Tx2Freq_kHz.HasValue)
                {
                    element = document.CreateElement("Tx2Freq_kHz");
                    element.InnerText = config.Tx2Freq_kHz.Value.ToString(CultureInfo.InvariantCulture);
                    stepElement.AppendChild(element);
                }

                if (config.Tx1Power_dBm.HasValue)
                {
                    element = document.CreateElement("Tx1Power_dBm");
                    element.InnerText = config.Tx1Power_dBm.Value.ToString(CultureInfo.InvariantCulture);
                    stepElement.AppendChild(element);
                }

                if (config.Tx2Power_dBm.HasValue)
                {
                    element = document.CreateElement("Tx2Power_dBm");
                    element.InnerText = config.Tx2Power_dBm.Value.ToString(CultureInfo.InvariantCulture);
                    stepElement.AppendChild(element);
                }

                if (config.TxSweepStep_kHz.HasValue)
                {
                    element = document.CreateElement("SweepStep_kHz");
                    element.InnerText = config.TxSweepStep_kHz.Value.ToString(CultureInfo.InvariantCulture);
                    stepElement.AppendChild(element);
                }

                // The range is written as Start and End attributes on one element, in invariant
                // culture.
                if (config.Tx1SweepRange_kHz != null)
                {
                    element = document.CreateElement("Tx1SweepRange_kHz");
                    element.SetAttribute("Start", config.Tx1SweepRange_kHz.Start.ToString(CultureInfo.InvariantCulture));
                    element.SetAttribute("End", config.Tx1SweepRange_kHz.End.ToString(CultureInfo.InvariantCulture));
                    stepElement.AppendChild(element);
                }

                if (config.Tx2SweepRange_kHz != null)
                {
                    element = document.CreateElement("Tx2SweepRange_kHz");
                    element.SetAttribute("Start", config.Tx2SweepRange_kHz.Start.ToString(CultureInfo.InvariantCulture));
                    element.SetAttribute("End", config.Tx2SweepRange_kHz.End.ToString(CultureInfo.InvariantCulture));
                    stepElement.AppendChild(element);
                }

                // Duration, sweep count and plot flag are always written, even at their default
                // values.
                element = document.CreateElement("TestDuration_ms");
                element.InnerText = step.TestDuration_ms.ToString(CultureInfo.InvariantCulture);
                stepElement.AppendChild(element);

                element = document.CreateElement("SweepCount");
                element.InnerText = step.SweepCount.ToString(CultureInfo.InvariantCulture);
                stepElement.AppendChild(element);

                element = document.CreateElement("CreatePlot");
                element.InnerText = step.CreatePlot.ToString();
                stepElement.AppendChild(element);

                stepsElement.AppendChild(stepElement);
            }


            testStepElement.AppendChild(stepsElement);

            testStepsElement.AppendChild(testStepElement);
        }

        testElement.AppendChild(testStepsElement);

        // Save replaces any existing file of that name.
        document.Save(fileName);
    }
}
