/*
 * Holds a device's serial number and model plus a list of detail records, and converts it to and
 * from XML. A device can be built from raw values, from a Version 1 device, or from a "Device"
 * element. In the XML case, every element found under its "Details" child is parsed as a
 * DeviceDetails. Serialize writes the same shape back.
 */
using Gardezo.Platform.Xml;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Gardezo.Report.Version2
{
    public class Device
    {
        public string SerialNumber;
        public string Model;
        public List<DeviceDetails> Details = new List<DeviceDetails>();

        public Device(string serialNumber, string model)
        {
            this.SerialNumber = serialNumber;
            this.Model = model;
        }

        /// <summary>
        /// Details are not carried over from the Version 1 device, so the list stays empty.
        /// </summary>
        public Device(Version1.Device device)
        {
            this.SerialNumber = device.SerialNumber;
            this.Model = device.Model;
        }

        public Device(XElement element)
        {
            // Any other element name is rejected before attributes are read.
            if (element.Name.LocalName != "Device") throw new ArgumentException();
            this.SerialNumber = element.Attribute("SerialNumber").Convert<string>();
            this.Model = element.Attribute("Model").Convert<string>();
            this.Details.AddRange(element.Element("Details").Descendants().Select(e => new DeviceDetails(e)));
        }

        public XElement Serialize()
        {
            return new XElement("Device",
                new XAttribute("SerialNumber", this.SerialNumber),
                new XAttribute("Model", this.Model),
                new XElement("Details", this.Details.Select(detail => detail.Serialize()))
            );
        }

        /// <summary>
        /// Only serial number and model are compared, so Details are ignored, and a null argument
        /// gives false.
        /// </summary>
        public bool Matches(Device device)
        {
            return (
                device != null &&
                (this.SerialNumber == device.SerialNumber) &&
                (this.Model == device.Model )
            );
        }
    }
}
