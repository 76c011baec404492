/*
 * Transceiver settings: the base class reads the file, then fixed step sizes are set and the file
 * is loaded again to read Rx/BandSwitchEnabled.
 */
using System;
using System.Xml;

using Mirotix.IQACore;

namespace Gardezo.BPIM.Transceiver
{
	public class TransceiverConfiguration : Configuration
	{
		public double TxPowerStep_dB { get; private set; }
		public double TxFreqStep_kHz { get; private set; }
        public bool BandSwitchEnabled { get; private set; }

		public TransceiverConfiguration(string configFile)
			: base(configFile)
		{
			TxPowerStep_dB = 0.25;
			TxFreqStep_kHz = 100.0;

            XmlDocument doc = new XmlDocument();
			doc.Load(configFile);

            XmlElement bandSwitchElement = (XmlElement)doc.DocumentElement.SelectSingleNode("Rx/BandSwitchEnabled");
            // If the element is missing, switching counts as enabled, and text such as "false"
            // turns it off. Text that is not a boolean makes Convert throw a FormatException.
            BandSwitchEnabled = bandSwitchElement == null || Convert.ToBoolean(bandSwitchElement.InnerText); // default to enabled
		}
	}
}
