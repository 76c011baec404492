/*
 * Holds one RtfPimBandpass sweep result as XML. The root element carries TxPowerSetpoint_dBm, both
 * Tx frequencies, Product and RxFrequency_kHz as attributes beside the common Result ones. Points
 * lists one primary and one reference power per LoFrequency_kHz. Load(string) opens the file
 * read-only and passes the stream to Load(Stream). Save(Stream) overrides the base so
 * Result.Save(string) writes an RtfPimBandpassResult root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class RtfPimBandpassResult : Result
    {
        // PimPal specific parts

        [XmlAttribute]
        public double TxPowerSetpoint_dBm { get; set; }
        [XmlAttribute]
        public double Tx1Frequency_kHz { get; set; }
        [XmlAttribute]
        public double Tx2Frequency_kHz { get; set; }
        [XmlAttribute]
        public string Product { get; set; }
        [XmlAttribute]
        public double RxFrequency_kHz { get; set; }
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/rtf-pim-bandpass-result")]
        public List<Point> Points { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.RtfPimBandpass; }
        }

        public static RtfPimBandpassResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static RtfPimBandpassResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RtfPimBandpassResult));
            return (RtfPimBandpassResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RtfPimBandpassResult));
            serializer.Serialize(stream, this);
        }

        public RtfPimBandpassResult()
        {
        }

        /// <summary>
        /// All three values are attributes, so a missing one loads as 0 rather than failing.
        /// </summary>
        public class Point
        {
            [XmlAttribute]
            public double LoFrequency_kHz { get; set; }
            [XmlAttribute]
            public double PrimaryPower_dBm { get; set; }
            [XmlAttribute]
            public double ReferencePower_dBm { get; set; }
        }
    }
}
