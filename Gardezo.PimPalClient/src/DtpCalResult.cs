/*
 * Holds one DtpCal sweep result as XML, adding Product, range, velocity factor and RtfSweepPoints
 * to the common Result fields, with no point lists of its own. Load(string) opens the file
 * read-only and delegates to Load(Stream). Save(Stream) serializes as DtpCalResult, so
 * Result.Save(string) writes the matching root element.
 */
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    [Serializable]
    public class DtpCalResult : Result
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
        /// This value is fixed per class rather than stored, because Result marks SweepType
        /// XmlIgnore and it is never written to the file.
        /// </summary>
        public override SweepType SweepType
        {
            get { return SweepType.DtpCal; }
        }

        public DtpCalResult()
        {
        }

        public static DtpCalResult Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return Load(stream);
            }
        }

        public static DtpCalResult Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtpCalResult));
            return (DtpCalResult)serializer.Deserialize(stream);
        }

        public override void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DtpCalResult));
            serializer.Serialize(stream, this);
        }
    }
}
