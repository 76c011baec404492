/*
 * Holds one Dtf sweep result and moves it to and from XML with XmlSerializer. It adds range,
 * velocity factor, RtfSweepPoints and two lists of distance versus return-loss points to the
 * common Result fields, and reports SweepType.Dtf. Load(string) opens the file read-only and hands
 * the stream to Load(Stream). The Save(Stream) override lets Result.Save(string) write a DtfResult
 * root element.
 */
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class DtfResult : Result
    {
        // PimPal specific parts

        [XmlElement]
        public double Range_m { get; set; }
        [XmlElement]
        public double VelocityFactor { get; set; }
        [XmlArray]
        public List<RtfSweepPoint> RtfSweepPoints { get; set; }

        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/dtf-result")]
        public List<Point> StandardPoints { get; set; }
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/dtf-result")]
        public List<Point> EnhancedPoints { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.Dtf; }
        }

        public DtfResult()
        {
        }

        public static DtfResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        /// <summary>
        /// Builds a new serializer on each call and leaves the stream open, so the caller owns and
        /// closes it. Malformed XML or a different root element makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static DtfResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtfResult));
            return (DtfResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtfResult));
            serializer.Serialize(stream, this);
        }

        public class Point
        {
            [XmlAttribute]
            public double Distance_m { get; set; }
            [XmlAttribute]
            public double ReturnLoss_dB { get; set; }
        }
    }
}
