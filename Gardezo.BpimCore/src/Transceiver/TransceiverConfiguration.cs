/*
 * Adds transceiver step sizes and a band switch flag to the base configuration; the step sizes are
 * fixed here, and the flag is read from the same XML file.
 */
using System;
using System.Xml;
using Gardezo.IqaCore;
using Gardezo.Platform;

namespace Gardezo.BpimCore.Transceiver
{
    public class TransceiverConfiguration : Configuration
    {
        #region Properties
        public double TxPowerStep_dB { get; private set; }
        public double TxFreqStep_kHz { get; private set; }
        public bool BandSwitchEnabled { get; private set; }
        #endregion

        public TransceiverConfiguration(string configFile)
            : base(configFile)
        {
            TxPowerStep_dB = 0.25;
            TxFreqStep_kHz = 100;

            XmlDocument doc = new XmlDocument();
            doc.Load(configFile);
            XmlElement e = (XmlElement)doc.DocumentElement.SelectSingleNode("Rx/BandSwitchEnabled");
            // A missing Rx/BandSwitchEnabled element under the root means enabled; text that is
            // present must parse as a boolean, or Convert.ToBoolean throws.
            BandSwitchEnabled = (e == null) || (Convert.ToBoolean(e.InnerText));
        }
    }
}
