/*
 * Holds one NoiseFloor sweep result as XML: the common Result fields plus a list of timed
 * readings, each with temperature, RxFrequency_kHz and RxPower_dBm. Load(string) opens the file
 * read-only and defers to Load(Stream). Save(Stream) overrides the base so Result.Save(string)
 * writes a NoiseFloorResult root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class NoiseFloorResult : Result
    {
        // PimPal specific parts

        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/noise-floor-result")]
        public List<Point> Points { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.NoiseFloor; }
        }

        public NoiseFloorResult()
        {
        }

        public static NoiseFloorResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static NoiseFloorResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(NoiseFloorResult));
            return (NoiseFloorResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(NoiseFloorResult));
            serializer.Serialize(stream, this);
        }

        /// <summary>
        /// Each reading is one element with all its values as attributes, and Time is written in
        /// xs:dateTime text form. A missing attribute is left at its default on load, which is
        /// DateTime.MinValue or 0.
        /// </summary>
        public class Point
        {
            [XmlAttribute]
            public DateTime Time { get; set; }
            [XmlAttribute]
            public double Temperature_c { get; set; }
            [XmlAttribute]
            public double RxFrequency_kHz { get; set; }
            [XmlAttribute]
            public double RxPower_dBm { get; set; }
        }
    }
}
