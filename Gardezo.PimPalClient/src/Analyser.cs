using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    /// <summary>
    /// Different kinds of analyser supported by PIM Pal.
    /// </summary>
    public class Analyser
    {
        /// <summary>
        /// Gets or sets the analyser model number.
        /// For example, "MM-AP-6G"
        /// </summary>
        [XmlAttribute]
        public string? Model { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the analyser.
        /// </summary>
        [XmlAttribute]
        public string? SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the transceiver configuration.
        /// For example, "2Tx1Rx".
        /// </summary>
        [XmlAttribute]
        public string? TransceiverConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the port on the analyser used for the sweeps.
        /// For example, "Low Band" or "High Band".
        /// </summary>
        [XmlAttribute]
        public string? Port { get; set; }

        /// <summary>
        /// Gets or sets the frequency band for the first Tx port.
        /// For example, "-1900" or "+1900".
        /// </summary>
        [XmlAttribute]
        public string? Tx1Band { get; set; }

        /// <summary>
        /// Gets or sets the frequency band for the second Tx port.
        /// For example, "-1900" or "+1900"
        /// </summary>
        [XmlAttribute]
        public string? Tx2Band { get; set; }

        /// <summary>
        /// Gets or sets the frequency band for the Rx port.
        /// For example, "-1900" or "+1900"
        /// </summary>
        [XmlAttribute]
        public string? RxBand { get; set; }
    }
}
