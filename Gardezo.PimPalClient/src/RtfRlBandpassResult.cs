/*
 * Holds one RtfRlBandpass sweep result as XML: RxFrequency_kHz is a root attribute beside the
 * common Result ones, and Points holds a primary and a reference power per LoFrequency_kHz.
 * Load(string) opens the file read-only and delegates to Load(Stream). Save(Stream) overrides the
 * base so Result.Save(string) writes an RtfRlBandpassResult root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class RtfRlBandpassResult : Result
    {
        // PimPal specific parts

        [XmlAttribute]
        public double RxFrequency_kHz { get; set; }

        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/rtf-rl-bandpass-result")]
        public List<Point> Points { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.RtfRlBandpass; }
        }

        public static RtfRlBandpassResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        /// <summary>
        /// A fresh serializer is built on each call, and the caller keeps ownership of the stream.
        /// XML without an RtfRlBandpassResult root makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static RtfRlBandpassResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RtfRlBandpassResult));
            return (RtfRlBandpassResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RtfRlBandpassResult));
            serializer.Serialize(stream, this);
        }

        public RtfRlBandpassResult()
        {
        }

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
