/*
 * Keeps a map from device serial number to model name and moves it to and from an XML file. Read
 * merges RTF elements carrying SerialNumber and Model attributes into the map. Write saves the
 * whole map in that same shape, so a later Read gets it back.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Gardezo.BPIM.DTP
{
    public class RTFDevices
    {
        /// <summary>
        /// Keyed by serial number and valued by model. The manager adds to it directly and then
        /// calls Write to persist the change.
        /// </summary>
        public Dictionary<string, string> RTFDeviceList;
        public RTFDevices() : this(null)
        {
        }

        public RTFDevices(string fileName)
        {
            RTFDeviceList = new Dictionary<string, string>();
            Read(fileName);
        }

        /// <summary>
        /// Adds to the map without clearing it, so reading twice merges both files. A blank file
        /// name, or one that does not exist, leaves the map as it is.
        /// </summary>
        public void Read(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            if (!System.IO.File.Exists(fileName))
                return;

            XmlDocument doc = new XmlDocument();
            // External resources the file refers to are not resolved while loading.
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;

            string model;
            string serialNumber;
            if (root != null)
            {
                // Only direct children of the root named RTF are taken, whatever the root element
                // is called.
                XmlNodeList xmlRxBands = root.SelectNodes("RTF");

                foreach (XmlElement band in xmlRxBands)
                {
                    serialNumber = band.GetAttribute("SerialNumber");
                    model = band.GetAttribute("Model");

                    // Entries lacking either attribute are skipped. For a repeated serial number
                    // the first one read wins.
                    if (string.IsNullOrWhiteSpace(serialNumber) || string.IsNullOrWhiteSpace(model))
                        continue;

                    if (!RTFDeviceList.ContainsKey(serialNumber))
                    {
                        RTFDeviceList.Add(serialNumber, model);
                    }
                }
            }
        }
        /// <summary>
        /// Overwrites the file with an RTFDeviceList root holding one RTF element per map entry.
        /// </summary>
        public void Write(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException("File name cannot be empty or null");
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("RTFDeviceList");
            doc.AppendChild(root);

            XmlElement xml;
            foreach (var RTF in RTFDeviceList)
            {
                xml = doc.CreateElement("RTF");
                xml.SetAttribute("SerialNumber", RTF.Key);
                xml.SetAttribute("Model", RTF.Value);
                root.AppendChild(xml);
            }          
            doc.Save(fileName);
        }

    }
}
