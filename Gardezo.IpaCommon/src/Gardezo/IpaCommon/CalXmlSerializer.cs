/*
 * Reads a version-1 XML calibration file into CalData for the single transceiver and port given by
 * the caller. It uses the same CalStrings keys as the JSON version 1 import. Unlike that path,
 * most elements are optional: a missing node or unparsable date leaves the default in place.
 * Entries for every transmitter and for the receiver are created even when their elements are
 * absent. The result keeps Version 1.
 */
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Xml;
using System.IO;
using System;
using System.Xml;
using System.Globalization;

namespace Gardezo.IpaCommon
{
    public class CalXmlSerializer
    {
        /// <summary>
        /// Element names indexed by (int)TransmitterID; every TransmitterID value cast to int must
        /// be 0 or 1, or the lookups below throw IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] TRANSMITTER = new [] { "Transmitter1", "Transmitter2" };
        private static readonly string[] REVERSE_DETECTOR = new[] { "ReverseDetector1", "ReverseDetector2" };

        public static CalData Deserialize(FileInfo file, TransceiverId trId, FrontPort port)
        {
            var xmlIn = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while loading.
            xmlIn.XmlResolver = null;
            xmlIn.Load(file.FullName);

            var rootNode = xmlIn.DocumentElement;

            List<DateTime> dates = new List<DateTime>();

            var cal = new CalData();

            var versionNode = (XmlElement)rootNode.SelectSingleNode("Version");
            // A missing Version element counts as 0 and is rejected below; non-numeric text makes
            // int.Parse throw.
            cal.Version = versionNode == null ? 0 : int.Parse(versionNode.InnerText);

            if (cal.Version != 1)
            {
                throw new Exception(string.Format("Calibration file is using an incompatible format. Version found is {0}. Version supported is {1}. File is '{2}'.", cal.Version, 1, file.FullName));
            }

            var dueDateNode = (XmlElement)rootNode.SelectSingleNode("DueDate");
            if (dueDateNode != null)
            {
                // DueDate and the CalDate values are parsed with the current culture, and text
                // that fails to parse is silently ignored.
                if (DateTime.TryParse(dueDateNode.InnerText, out DateTime due))
                    cal.DueDate = due;
            }

            var signatureNode = (XmlElement)rootNode.SelectSingleNode("Signature");
            if (signatureNode != null)
            {
                cal.Signature = signatureNode.InnerText;
            }

            foreach (TransmitterID txid in Enum.GetValues(typeof(TransmitterID)))
            {
                var tx1Name = CalStrings.TxName(trId, txid);
                // Both transmitters are recorded on the caller's single port, giving a path such
                // as "Port1,Port1".
                var txp = CalStrings.TxCal(port, port);

                // Created before checking for the element, so the result always has an entry for
                // each transmitter name.
                cal.Tx[tx1Name] = new CalData.Transmitter();

                var txJ = (XmlElement)rootNode.SelectSingleNode(TRANSMITTER[(int)txid]);
                if (txJ != null)
                {
                    var calDateNode = (XmlElement)txJ.SelectSingleNode("CalDate");
                    if (calDateNode != null && DateTime.TryParse(calDateNode.InnerText, out DateTime calDate))
                        dates.Add(calDate);

                    var freqOffsetNode = (XmlElement)txJ.SelectSingleNode("FrequencyOffset_ppm");
                    // Numbers are parsed with the invariant culture, so a decimal point is
                    // expected regardless of machine settings.
                    if (freqOffsetNode != null)
                        cal.Tx[tx1Name].FrequencyOffset_ppm = double.Parse(freqOffsetNode.InnerText, CultureInfo.InvariantCulture);

                    var txCalData = new CalData.TxCalData();

                    var dataNode = (XmlElement)txJ.SelectSingleNode("Data");
                    if (dataNode != null)
                    {
                        // Entries are copied into the existing Data dictionary rather than
                        // replacing it, so whatever the new TxCalData already holds is kept unless
                        // a key repeats.
                        var rawData = XmlUtilities.Deserialise<XmlSerializableDictionary<TxPowerLevel, XmlSerializableSortedList<double, List<CalData.CalPoint>>>>(dataNode);

                        foreach (var kvp in rawData)
                        {
                            txCalData.Data[kvp.Key] = kvp.Value;
                        }
                    }
                    cal.Tx[tx1Name].TxCal[txp] = txCalData;
                }

                var rlJ = (XmlElement)rootNode.SelectSingleNode(REVERSE_DETECTOR[(int)txid]);
                if (rlJ != null)
                {
                    var calDateNode = (XmlElement)rlJ.SelectSingleNode("CalDate");
                    if (calDateNode != null && DateTime.TryParse(calDateNode.InnerText, out DateTime calDate))
                        dates.Add(calDate);

                    var rlCal = new CalData.RlCalData();

                    var dataNode = (XmlElement)rlJ.SelectSingleNode("Data");
                    if (dataNode != null)
                        rlCal.Data = XmlUtilities.Deserialise<XmlSerializableSortedList<double, List<CalData.CalPoint>>>(dataNode);
                    cal.Tx[tx1Name].RlCal[txp] = rlCal;
                }

            }

            var rx1Name = CalStrings.RxName(trId);
            var rxp = CalStrings.RxCal(port);

            // The receiver entry exists even when no Receiver element is present.
            cal.Rx[rx1Name] = new CalData.Receiver();

            var rxJ = (XmlElement)rootNode.SelectSingleNode("Receiver");
            if (rxJ != null)
            {
                var calDateNode = (XmlElement)rxJ.SelectSingleNode("CalDate");
                if (calDateNode != null && DateTime.TryParse(calDateNode.InnerText, out DateTime calDate))
                    dates.Add(calDate);

                var freqOffsetNode = (XmlElement)rxJ.SelectSingleNode("FreqAdjustment_Hz");
                if (freqOffsetNode != null)
                    cal.Rx[rx1Name].FreqAdjustment_Hz[rxp] = double.Parse(freqOffsetNode.InnerText, CultureInfo.InvariantCulture);

                var rxCal = new CalData.RxCalData();

                var dataNode = (XmlElement)rxJ.SelectSingleNode("Data");
                if (dataNode != null)
                    rxCal.Data = XmlUtilities.Deserialise<XmlSerializableSortedList<double, List<CalData.CalPoint>>>(dataNode);


                var freqAdjustNode = (XmlElement)rxJ.SelectSingleNode("CalibrationFreqOffset_Hz");
                if (freqAdjustNode != null)
                    rxCal.CalibrationFreqOffset_Hz = XmlUtilities.Deserialise<XmlSerializableDictionary<Gardezo.Platform.Range, double>>(freqAdjustNode);

                cal.Rx[rx1Name].RxCal[rxp] = rxCal;
            }

            var mpRxJ = (XmlElement)rootNode.SelectSingleNode("MonitorPortReceiver");
            if (mpRxJ != null)
            {
                var calDateNode = (XmlElement)mpRxJ.SelectSingleNode("CalDate");
                if (calDateNode != null && DateTime.TryParse(calDateNode.InnerText, out DateTime calDate))
                    dates.Add(calDate);

                var rxCal = new CalData.RxCalData();

                var dataNode = (XmlElement)mpRxJ.SelectSingleNode("Data");
                if (dataNode != null)
                    rxCal.Data = XmlUtilities.Deserialise<XmlSerializableSortedList<double, List<CalData.CalPoint>>>(dataNode);

                var freqAdjustNode = (XmlElement)mpRxJ.SelectSingleNode("CalibrationFreqOffset_Hz");
                if (freqAdjustNode != null)
                    rxCal.CalibrationFreqOffset_Hz = XmlUtilities.Deserialise<XmlSerializableDictionary<Gardezo.Platform.Range, double>>(freqAdjustNode);

                // Monitor-port calibration is stored once per receiver, not under the port path.
                cal.Rx[rx1Name].MonitorPortRxCal = rxCal;
            }

            var mpGainNode = (XmlElement)rootNode.SelectSingleNode("MonitorPortGain_dB");
            if (mpGainNode != null)
            {
                cal.Rx[rx1Name].MonitorPortGain_dB[rxp] = double.Parse(mpGainNode.InnerText, CultureInfo.InvariantCulture);
            }

            // If no section supplied a parsable CalDate, the list is empty and Max throws
            // InvalidOperationException; otherwise the latest date wins.
            cal.CalDate = dates.Max();

            return cal;
        }
    }
}
