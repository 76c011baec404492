/*
 * Base for every sweep result. It writes common metadata as XML attributes of the root element,
 * writes Analyser and Dut as child elements, and keeps SweepType out of the XML. Save(string)
 * creates or truncates the file and calls the abstract Save(Stream), which each subclass
 * implements with a serializer for its own type.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    public abstract class Result
    {
        // Result common elements

        [XmlAttribute]
        public DateTime Created { get; set; }
        [XmlAttribute]
        public string ClientSoftwareName { get; set; }
        [XmlAttribute]
        public string ClientSoftwareVersion { get; set; }
        [XmlAttribute]
        public string ServerSoftwareVersion { get; set; }

        [XmlAttribute]
        public string Model { get; set; }
        [XmlAttribute]
        public string SerialNumber { get; set; }
        [XmlAttribute]
        public string Band { get; set; }

        public Analyser Analyser { get; set; }

        public Dut Dut { get; set; }

        [XmlIgnore]
        public abstract SweepType SweepType { get; }

        public void Save(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(stream);
            }
        }

        public abstract void Save(Stream stream);

        protected Result()
        {
        }
    }
}
