using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    /// <summary>
    /// Bandpass sweep result: one analyser response measured at a fixed pair of Tx frequencies and
    /// power set-point, stored as XML with attributes for the scalar values.
    /// </summary>
    [Serializable]
    public class AnalyserBandpassResult : Result
    {
        /// <summary>
        /// Fixed discriminator, so a loaded result always reports its sweep type even though the
        /// type is not stored in the file.
        /// </summary>
        public override SweepType SweepType => SweepType.AnalyserBandpass;

        /// <summary>
        /// Gets or sets the PA power set-point, in dBm.
        /// </summary>
        [XmlAttribute]
        public double TxPowerSetpoint_dBm { get; set; }

        /// <summary>
        /// Gets or sets the frequency of the first DU PA.
        /// </summary>
        [XmlAttribute]
        public double Tx1Frequency_kHz { get; set; }

        /// <summary>
        /// Gets or sets the frequency of the second DU PA.
        /// </summary>
        [XmlAttribute]
        public double Tx2Frequency_kHz { get; set; }

        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        [XmlAttribute]
        public string? Product { get; set; }

        /// <summary>
        /// Gets or sets the sweep points.
        /// </summary>
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/analyser-bandpass-result")]
        public List<Point>? Points { get; set; }

        /// <summary>
        /// Loads the specified file.
        /// </summary>
        public static AnalyserBandpassResult Load(Stream stream)
        {
            // The serializer is bound to this concrete type, so the stream must hold an
            // AnalyserBandpassResult root element or deserialization throws.
            XmlSerializer serializer = new XmlSerializer(typeof(AnalyserBandpassResult));
            return (AnalyserBandpassResult)serializer.Deserialize(stream)!;
        }

        /// <summary>
        /// Saves the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AnalyserBandpassResult));
            serializer.Serialize(stream, this);
        }

        /// <summary>
        /// One sample of the sweep, pairing a receive frequency in kHz with the power measured
        /// there.
        /// </summary>
        public class Point
        {
            /// <summary>
            /// Gets or sets the receive frequency of the analyser.
            /// </summary>
            [XmlAttribute]
            public double RxFrequency_kHz { get; set; }

            /// <summary>
            /// Gets or sets the receive power at the analyser.
            /// </summary>
            [XmlAttribute]
            public double RxPower_dBm { get; set; }
        }
    }
}
