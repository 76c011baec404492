/*
 * Keeps a serial-number-to-model map of known RTF units and saves it to an XML file. The map is
 * read from the file when the object is built and written back whole by Write. Read failures in
 * the constructor are only printed to the console, so a missing or unreadable file gives an empty
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Gardezo.BpimCore.Dtp
{
    public class RtfDevices
    {
        public Dictionary<string, string> RtfDeviceList = new Dictionary<string, string>();
        public RtfDevices() : this(null)
        {

        }

        public RtfDevices(string fileName)
        {
            try
            {
                Read(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load RTF Devices file. {ex.ToString()}");
            }
        }

        /// <summary>
        /// A null, blank or missing file name returns without reading anything. Only RTF elements
        /// directly under the root are read. Entries with a blank serial or model are skipped, and
        /// for a repeated serial the first model read is kept.
        /// </summary>
        public void Read(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName)) return;
            XmlDocument XDoc = new XmlDocument();
            XDoc.Load(fileName);
            XmlElement XRoot = XDoc.DocumentElement;
            if (XRoot != null)
            {
                foreach (XmlElement XElement in XRoot.SelectNodes("RTF"))
                {
                    string serialNumber = XElement.GetAttribute("SerialNumber");
                    string model = XElement.GetAttribute("Model");
                    if (!string.IsNullOrWhiteSpace(serialNumber) && !string.IsNullOrWhiteSpace(model) && !RtfDeviceList.ContainsKey(serialNumber))
                    {
                        RtfDeviceList.Add(serialNumber, model);
                    }
                }
            }
        }

        /// <summary>
        /// The file is overwritten with an RTFDeviceList root holding one RTF element per entry, in
        /// dictionary order.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException("File name cannot be empty or null");
            XmlDocument XDoc = new XmlDocument();
            XmlElement XE;
            XmlElement XRoot = XDoc.CreateElement("RTFDeviceList");
            XDoc.AppendChild(XRoot);

            foreach (var rtfDevice in RtfDeviceList)
            {
                XE = XDoc.CreateElement("RTF");
                XE.SetAttribute("SerialNumber", rtfDevice.Key);
                XE.SetAttribute("Model", rtfDevice.Value);
                XRoot.AppendChild(XE);
            }
            XDoc.Save(fileName);
        }
    }
}
