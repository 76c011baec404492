/*
 * Simulates an iQA front end from an IqaCore configuration file, with no hardware behind it. The
 * constructor copies the model, build standard and forward PIM flag, and creates a calibration
 * carrying the serial number. Every configured port is added to each Rx band, and to each
 * per-transmitter Tx band, whose frequency range is not empty. Port selection and RF state live
 * only in memory, and the RTF power supply is reported as absent.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore.FrontEnd
{
    public class SimulatedFrontEnd : AbstractFrontEnd
    {
        FrontPort m_txPort;
        FrontPort m_rxPort;

        /// <summary>
        /// A simulated iQA based on a configuration file.
        /// </summary>
        public SimulatedFrontEnd(string serialNumber, string ibaConfigurationFileName)
        {
            SerialNumber = serialNumber;

            var config = new IqaCore.Configuration(ibaConfigurationFileName);
            this.Configuration = new FrontEndConfiguration();
            this.Configuration.Model = config.Model;
            this.Configuration.BuildStandard = config.BuildStandard;
            this.Configuration.ForwardPimSupported = config.ForwardPimSupported;

            this.Calibration = new FrontEndCalibration();
            this.Calibration.SerialNumber = this.SerialNumber;

            // Bands with a null or empty range are skipped. Ports are added only if absent, so a
            // band fetched more than once keeps a unique port list.
            if (!Platform.Range.IsNullOrEmpty(config.Rx.LowBand_kHz))
            {
                var band = GetRxBand(config.Rx.LowBandName);
                foreach (var port in config.Ports)
                {
                    if (!band.Ports.Contains(port))
                    {
                        band.Ports.Add(port);
                    }
                }
                band.FrequencyRange_kHz = config.Rx.LowBand_kHz;
            }

            if (!Platform.Range.IsNullOrEmpty(config.Rx.HighBand_kHz))
            {
                var band = GetRxBand(config.Rx.HighBandName);
                foreach (var port in config.Ports)
                {
                    if (!band.Ports.Contains(port))
                    {
                        band.Ports.Add(port);
                    }
                }
                band.FrequencyRange_kHz = config.Rx.HighBand_kHz;
            }

            // The same named Tx band may be fetched once per transmitter. Its port list stays
            // unique, and its frequency range is stored separately for each transmitter ID.
            foreach (TransmitterID transmitterID in Enum.GetValues(typeof(TransmitterID)))
            {
                if (!Platform.Range.IsNullOrEmpty(config.Tx.LowBand_kHz[transmitterID]))
                {
                    var band = GetTxBand(config.Tx.LowBandName);
                    foreach (var port in config.Ports)
                    {
                        if (!band.Ports.Contains(port))
                        {
                            band.Ports.Add(port);
                        }
                    }
                    band.FrequencyRange_kHz[transmitterID] = config.Tx.LowBand_kHz[transmitterID];
                }

                if (!Platform.Range.IsNullOrEmpty(config.Tx.HighBand_kHz[transmitterID]))
                {
                    var band = GetTxBand(config.Tx.HighBandName);
                    foreach (var port in config.Ports)
                    {
                        if (!band.Ports.Contains(port))
                        {
                            band.Ports.Add(port);
                        }
                    }
                    band.FrequencyRange_kHz[transmitterID] = config.Tx.HighBand_kHz[transmitterID];
                }
            }
            // This runs after every band has been filled in.
            this.Configuration.UpdateSupportedProducts();

            // With more than one port the simulation uses Switch1, and with a single port it uses
            // None. In both cases the recorded port starts at Port1.
            if (config.Ports.Count > 1)
            {
                RxSwitch = RxSwitch.Switch1;
                RxSwitchState = new Dictionary<RxSwitch, FrontPort>() { { RxSwitch.Switch1, FrontPort.Port1 } };
            }
            else
            {
                RxSwitch = RxSwitch.None;
                RxSwitchState = new Dictionary<RxSwitch, FrontPort>() { { RxSwitch.None, FrontPort.Port1 } };
            }
            m_txPort = FrontPort.Port1;
            m_rxPort = FrontPort.Port1;
        }

        public override FrontPort TxPort
        {
            get 
            {
                return m_txPort;
            }
            set
            {
                m_txPort = value;
            }
        }

        public override FrontPort RxPort
        {
            get 
            {
                return m_rxPort;
            }
            set
            {
                m_rxPort = value;
                // The chosen port is recorded only while Switch1 is active. Under RxSwitch.None
                // the state entry keeps Port1.
                if (RxSwitch == RxSwitch.Switch1)
                {
                    RxSwitchState[RxSwitch] = value;
                }
            }
        }

        public override bool RtfPowerOn
        {
            get => false;   // only iQAs have a RTF power supply.
            set
            {
                // Reading always gives false. Setting true throws InvalidOperationException, while
                // setting false is accepted and has no effect.
                if (value)
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// A plain in-memory flag with no switching behind it.
        /// </summary>
        public override bool RfOn
        {
            get;
            set;
        }
    }
}
