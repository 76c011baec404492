using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Gardezo.Platform.Pim;

namespace Gardezo.PimPalClient
{
    /// <summary>
    /// A test configuration. Files may nest these elements so that children inherit settings from
    /// their parents; see Load.
    /// </summary>
    [Serializable]
    public class CharacterisationConfiguration
    {
        /// <summary>
        /// Gets or sets the name of this test configuration.
        /// </summary>
        [XmlAttribute]
        public string? Name { get; set; }

        /// <summary>
        /// Gets the list of product orders to use in this testing configuration.
        /// </summary>
        [XmlArrayItem("Order")]
        public List<int>? ProductOrders { get; set; }

        /// <summary>
        /// Gets or sets the operating starting temperature.
        /// </summary>
        public double OperatingTemperatureStart_degC { get; set; }

        /// <summary>
        /// Gets or sets the operating ending temperature.
        /// </summary>
        public double OperatingTemperatureEnd_degC { get; set; }

        /// <summary>
        /// Gets or sets the transmit power setpoints for the PIM sweeps.
        /// </summary>
        public double TxPowerSetpointStart_dBm { get; set; }

        /// <summary>
        /// Gets or sets the transmit power setpoints for the PIM sweeps.
        /// </summary>
        public double TxPowerSetpointEnd_dBm { get; set; }

        /// <summary>
        /// Gets or sets the step size of the setpoints for the PIM sweeps.
        /// </summary>
        public double TxPowerSetpointStep_dBm { get; set; }

        /// <summary>
        /// Gets or sets the number of samples per point.
        /// </summary>
        public int SamplesPerPoint { get; set; }

        /// <summary>
        /// Gets or sets the PowerOk timeout.
        /// </summary>
        public int PowerOkTimeout_ms { get; set; }

        /// <summary>
        /// Gets or sets the time between turning the PA on and enabling RF.
        /// </summary>
        public int PowerOnDelay_ms { get; set; }

        /// <summary>
        /// Gets or sets the power off delay.
        /// </summary>
        public int PowerOffDelay_ms { get; set; }

        /// <summary>
        /// Gets or sets the sample delay.
        /// </summary>
        public int SampleDelay_ms { get; set; }

        /// <summary>
        /// Gets or sets the transmit power setpoint for the residual PIM sweeps.
        /// </summary>
        public double ResidualPimTxPowerSetpoint_dBm { get; set; }

        /// <summary>
        /// Gets or sets the residual PIM Rx step size.
        /// </summary>
        public double ResidualPimRxStepSize_kHz { get; set; }

        /// <summary>
        /// Gets or sets the residual pim limit.
        /// </summary>
        public double ResidualPimLimit_dBm { get; set; }

        /// <summary>
        /// Gets or sets the transmit power setpoint for the RTF IM3 bandpass sweeps.
        /// </summary>
        public double RtfBandpassIm3TxPowerSetpoint_dBm { get; set; } = 38.0;

        /// <summary>
        /// Gets or sets the transmit power setpoint for the RTF IM5 bandpass sweeps.
        /// </summary>
        public double RtfBandpassIm5TxPowerSetpoint_dBm { get; set; } = 43.0;

        /// <summary>
        /// Gets or sets the primary power for the RTF PIM bandpass sweeps used to trigger a re-sweep.
        /// </summary>
        public double RtfPimBandpassMinimumPrimaryPower_dBm { get; set; } = -80.0;

        /// <summary>
        /// Gets or sets the span for the RTF PIM bandpass sweeps, in kHz.
        /// </summary>
        public double RtfPimBandpassSpan_kHz { get; set; } = 40.0;

        /// <summary>
        /// Gets or sets the step for the RTF PIM bandpass sweeps, in kHz.
        /// </summary>
        public double RtfPimBandpassStep_kHz { get; set; } = 1.0;
        
        /// <summary>
        /// Gets or sets the primary power for the RTF RL bandpass sweeps used to trigger a re-sweep.
        /// </summary>
        public double RtfRlBandpassMinimumPrimaryPower_dBm { get; set; } = -50.0;

        /// <summary>
        /// Gets or sets the span for the RTF RL bandpass sweeps, in kHz.
        /// </summary>
        public double RtfRlBandpassSpan_kHz { get; set; } = 40.0;

        /// <summary>
        /// Gets or sets the step for the RTF RL bandpass sweeps, in kHz.
        /// </summary>
        public double RtfRlBandpassStep_kHz { get; set; } = 1.0;
        
        /// <summary>
        /// Gets or sets the transmit power setpoint for the analyser bandpass IM3 sweeps.
        /// </summary>
        public double AnalyserBandpassIm3TxPowerSetpoint_dBm { get; set; } = 38.0;

        /// <summary>
        /// Span and step of the analyser bandpass sweep in kHz; with the defaults, 30 kHz at 1 kHz
        /// steps.
        /// </summary>
        public double AnalyserBandpassSpan_kHz { get; set; } = 30.0;
        public double AnalyserBandpassStep_kHz { get; set; } = 1.0;

        /// <summary>
        /// True to enable the analyser bandpass sweep during characterisation.
        /// </summary>
        public bool AnalyserBandpassSweepEnabled { get; set; }
        public double VelocityFactor { get; set; }

        /// <summary>
        /// Gets or sets the number of standard deviations to use when computing the characterisation mask.
        /// </summary>
        public double CharacterisationMaskSigma { get; set; } = 3.0;

        /// <summary>
        /// Gets the list of bands to sweep.
        /// </summary>
        public List<Band>? Bands { get; set; }

        /// <summary>
        /// Represents a band to sweep.
        /// </summary>
        public class Band
        {
            [XmlAttribute]
            public string? Name { get; set; }
            public List<Point>? Points { get; set; }
        }

        public class Point
        {
            [XmlAttribute]
            public double Tx1Frequency_kHz { get; set; }

            [XmlAttribute]
            public double Tx2Frequency_kHz { get; set; }

            [XmlAttribute]
            public string? Product { get; set; }

            /// <summary>
            /// Derived on every read from the product and the two Tx frequencies and never written
            /// to XML. Product must name a known product.
            /// </summary>
            [XmlIgnore]
            public double RxFrequency_kHz => Gardezo.Platform.Pim.Product.ByName(Product).GetRxFrequency_kHz(Tx1Frequency_kHz, Tx2Frequency_kHz);
        }

        public static IEnumerable<CharacterisationConfiguration> Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        /// <summary>
        /// Loads the specified stream.
        /// </summary>
        public static IEnumerable<CharacterisationConfiguration> Load(Stream stream)
        {
            // Only leaf configuration elements, those with no nested
            // CharacterisationConfiguration, produce entries here; the list follows document
            // order.
            List<CharacterisationConfiguration> configurations = new List<CharacterisationConfiguration>();

            XmlDocument xml = new XmlDocument();
            xml.Load(stream);

            XmlSerializer serializer = new XmlSerializer(typeof(CharacterisationConfiguration));

            // The root has no parent, so it is used as written. Its own settings reach the leaves
            // only through merging.
            Load(configurations, null, xml.DocumentElement!, serializer);

            return configurations;
        }

        private static void Load(List<CharacterisationConfiguration> configurations, XmlNode? parent, XmlNode node, XmlSerializer serializer)
        {
            // The merged node carries everything inherited from the whole chain of ancestors, so
            // grandchildren also pick up root settings. Merge edits the node inside this document
            // in place.
            XmlNode xmlNode = (parent == null) ? node : Merge(parent, node);

            XmlNodeList nodes = node.SelectNodes("CharacterisationConfiguration")!;
            // An element that has children acts only as a template and is never deserialized
            // itself.
            if (nodes.Count > 0)
            {
                foreach (XmlNode node2 in nodes)
                {
                    Load(configurations, xmlNode, node2, serializer);
                }
            }
            else
            {
                XmlNodeReader reader = new XmlNodeReader(xmlNode);
                var configuration = (CharacterisationConfiguration)serializer.Deserialize(reader)!;
                // Filtering is done after deserialization, so products outside ProductOrders can
                // still be listed in shared parent bands. A leaf without Bands or ProductOrders
                // makes this throw.
                FilterPoints(configuration);
                configurations.Add(configuration);
            }
        }

        /// <summary>
        /// Inheritance is by element name. Any element the child already has wholly replaces the
        /// parent's copy; for example, a child's own ProductOrders list is not combined with its
        /// parent's.
        /// </summary>
        private static XmlNode Merge(XmlNode parent, XmlNode node)
        {
            // Copy missing elements from the parent to the node.
            foreach (XmlNode nodeParent in parent.SelectNodes("*[not(self::CharacterisationConfiguration | self::Bands)]")!)
            {
                // Missing elements are appended after the child's own elements, so element order
                // in the merged node can differ from the source file.
                if (node.SelectSingleNode(nodeParent.Name) == null)
                {
                    node.AppendChild(nodeParent.Clone());
                }
            }

            // Handle the Bands element.
            XmlNode? bandsParent = parent.SelectSingleNode("Bands");
            if (bandsParent != null)
            {
                XmlNode? bands = node.SelectSingleNode("Bands");
                if (bands != null)
                {
                    // Bands are merged one band at a time by Name. For example, if the parent has
                    // bands A and B and the child has only B, the child keeps its own B, including
                    // all of its points, and gains a copy of A.
                    foreach (XmlNode bandParent in bandsParent)
                    {
                        // Every band in a parent Bands element must have a Name attribute, or this
                        // line throws.
                        string name = bandParent.Attributes!["Name"]!.Value!;
                        if (bands.SelectSingleNode("Band[@Name='" + name + "']") == null)
                        {
                            bands.AppendChild(bandParent.Clone());
                        }
                    }
                }
                else
                {
                    node.AppendChild(bandsParent.Clone());
                }
            }

            return node;
        }

        private static void FilterPoints(CharacterisationConfiguration configuration)
        {
            foreach (Band b in configuration.Bands!)
            {
                b.Points = b.Points!.Where(p => configuration.ProductOrders!.Contains(Gardezo.Platform.Pim.Product.ByName(p.Product).Order)).ToList();
            }
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        public void Save(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(stream);
            }
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        public void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CharacterisationConfiguration));
            serializer.Serialize(stream, this);
        }
    }
}
