/*
 * Holds one Dtp sweep result for XML storage. It carries Product, range, velocity factor,
 * RtfSweepPoints and two lists of distance versus RxPower_dBm points alongside the common Result
 * fields. Load(string) opens the file read-only and passes the stream to Load(Stream), which
 * deserializes with a new XmlSerializer. Save(Stream) overrides the base so Result.Save(string)
 * writes a DtpResult root.
 */
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class DtpResult : Result
    {
        // PimPal specific parts

        [XmlElement]
        public string Product { get; set; }
        [XmlElement]
        public double Range_m { get; set; }
        [XmlElement]
        public double VelocityFactor { get; set; }
        [XmlArray]
        public List<RtfSweepPoint> RtfSweepPoints { get; set; }

        /// <summary>
        /// The list's wrapper element is written in this namespace. On load, a list element in any
        /// other namespace is not recognised, which leaves the list null.
        /// </summary>
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/dtp-result")]
        public List<Point> StandardPoints { get; set; }
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/dtp-result")]
        public List<Point> EnhancedPoints { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.Dtp; }
        }

        public DtpResult()
        {
        }

        public static DtpResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static DtpResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtpResult));
            return (DtpResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtpResult));
            serializer.Serialize(stream, this);
        }

        public class Point
        {
            [XmlAttribute]
            public double Distance_m { get; set; }
            [XmlAttribute]
            public double RxPower_dBm { get; set; }
        }
    }
}
