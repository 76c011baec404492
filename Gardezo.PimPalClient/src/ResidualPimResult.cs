/*
 * Holds one ResidualPim sweep result for XML storage. TxPowerSetpoint_dBm is written as an
 * attribute on the root element next to the common Result attributes. Points holds timed readings
 * of both Tx frequencies and powers, the Product and RxPower_dBm. Load(string) opens the file
 * read-only and hands the stream to Load(Stream). Save(Stream) overrides the base so
 * Result.Save(string) writes a ResidualPimResult root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class ResidualPimResult : Result
    {
        // PimPal specific parts

        [XmlAttribute]
        public double TxPowerSetpoint_dBm { get; set; }
        [XmlArray(Namespace = "http://www.gardezo.com/ns/pim-pal/residual-pim-result")]
        public List<Point> Points { get; set; }

        public override SweepType SweepType
        {
            get { return SweepType.ResidualPim; }
        }

        public ResidualPimResult()
        {
        }

        public static ResidualPimResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static ResidualPimResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ResidualPimResult));
            return (ResidualPimResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ResidualPimResult));
            serializer.Serialize(stream, this);
        }

        /// <summary>
        /// Each reading is one element whose eight values are all attributes, so every value must
        /// be a simple type. A null Product is left out of the element.
        /// </summary>
        public class Point
        {
            [XmlAttribute]
            public DateTime Time { get; set; }
            [XmlAttribute]
            public double Temperature_c { get; set; }
            [XmlAttribute]
            public double Tx1Frequency_kHz { get; set; }
            [XmlAttribute]
            public double Tx2Frequency_kHz { get; set; }
            [XmlAttribute]
            public string Product { get; set; }
            [XmlAttribute]
            public double Tx1Power_dBm { get; set; }
            [XmlAttribute]
            public double Tx2Power_dBm { get; set; }
            [XmlAttribute]
            public double RxPower_dBm { get; set; }
        }
    }
}
