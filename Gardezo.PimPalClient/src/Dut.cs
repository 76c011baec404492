/*
 * Model and serial number, written as two attributes of the Dut element in each result.
 */
using System.Xml.Serialization;

namespace Gardezo.PimPalClient
{
    public class Dut
    {
        [XmlAttribute]
        public string Model { get; set; }
        [XmlAttribute]
        public string SerialNumber { get; set; }
    }
}
