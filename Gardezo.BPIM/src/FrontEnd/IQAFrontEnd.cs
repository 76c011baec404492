/*
 * Presents an IQA unit through the front-end abstraction with no selectable ports. The constructor
 * loads the IQA configuration file and copies its model and its low and high receive and transmit
 * ranges into a fresh FrontEndConfiguration, creating each named band on first use. The port and
 * RTF power members are then held at None or false.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;

namespace Gardezo.BPIM.FrontEnd
{
    public class IQAFrontEnd : AbstractFrontEnd
    {
        public IQAFrontEnd(string iqaConfigurationFileName, string iqaSerialNumber, ILogger logger = null)
        {
            SerialNumber = iqaSerialNumber;

            m_logger = logger;

            Configuration iqaConfig = new Configuration(iqaConfigurationFileName);

            Configuration = new FrontEndConfiguration();
            Configuration.Model = iqaConfig.Model;

            Calibration = new FrontEndCalibration();

            Calibration.SerialNumber = SerialNumber;

            // Empty or missing ranges are skipped, so a band is created only for a range the IQA
            // configuration defines. If the low and high names match, both ranges land in one band
            // and the high range wins.
            if (!Range.IsNullOrEmpty(iqaConfig.Rx.LowBand_kHz))
            {
                GetRxBand(iqaConfig.Rx.LowBandName).FrequencyRange_kHz = iqaConfig.Rx.LowBand_kHz;
            }

            if (!Range.IsNullOrEmpty(iqaConfig.Rx.HighBand_kHz))
            {
                GetRxBand(iqaConfig.Rx.HighBandName).FrequencyRange_kHz = iqaConfig.Rx.HighBand_kHz;
            }

            // Every TransmitterID is tried against both bands, so a Tx band holds entries only for
            // transmitters with a non-empty range.
            foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
            {
                if (!Range.IsNullOrEmpty(iqaConfig.Tx.LowBand_kHz[txID]))
                {
                    GetTxBand(iqaConfig.Tx.LowBandName).FrequencyRange_kHz[txID] = iqaConfig.Tx.LowBand_kHz[txID];
                }
                if (!Range.IsNullOrEmpty(iqaConfig.Tx.HighBand_kHz[txID]))
                {
                    GetTxBand(iqaConfig.Tx.HighBandName).FrequencyRange_kHz[txID] = iqaConfig.Tx.HighBand_kHz[txID];
                }
            }

            GetSupportedProducts();

            RxSwitchState = new Dictionary<RxSwitch, FrontPort>()
            {
                {RxSwitch.None, FrontPort.None }
            };

            // These assignments go through the overrides below, which accept None and ignore it.
            TxPort = FrontPort.None;
            RxPort = FrontPort.None;
            RxSwitch = RxSwitch.None;
        }

        /// <summary>
        /// Returns the named band, adding one with a single None port and no switch when it is
        /// absent. Repeated calls for one name therefore share one band.
        /// </summary>
        private FrontEndConfiguration.RxBand GetRxBand(string name)
        {
            FrontEndConfiguration.RxBand result;
            if (!Configuration.RxBands.TryGetValue(name, out result))
            {
                result = new FrontEndConfiguration.RxBand();
                result.Ports.Add(FrontPort.None);
                result.Switch = RxSwitch.None;
                Configuration.RxBands.Add(name, result);
            }
            return result;
        }

        /// <summary>
        /// Works like GetRxBand for transmit bands, which start with no frequency ranges.
        /// </summary>
        private FrontEndConfiguration.TxBand GetTxBand(string name)
        {
            FrontEndConfiguration.TxBand result;
            if (!Configuration.TxBands.TryGetValue(name, out result))
            {
                result = new FrontEndConfiguration.TxBand();
                result.Ports.Add(FrontPort.None);
                Configuration.TxBands.Add(name, result);
            }
            return result;
        }

        /// <summary>
        /// Always reads None; setting anything other than None throws InvalidOperationException.
        /// </summary>
        public override FrontPort TxPort
        {
            get { return FrontPort.None; }
            set
            {
                if (value != FrontPort.None) throw new InvalidOperationException();
            }
        }

        public override FrontPort RxPort
        {
            get { return FrontPort.None; }
            set
            {
                if (value != FrontPort.None) throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Fixed off: setting false is accepted and ignored, while setting true throws.
        /// </summary>
        public override bool RTFPowerOn
        {
            get
            {
                return false;
            }
            set
            {
                if (value) throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Simply holds whatever was set, with no other effect.
        /// </summary>
        public override bool RFOn
        {
            get; set;
        }
    }
}
