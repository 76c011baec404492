/*
 * Builds a fixed single-port front end from a device Configuration file, turning its low and high
 * Rx bands and its per-transmitter Tx bands into a FrontEndConfiguration before computing the
 * supported products. Forward PIM is reported unsupported. The port setters accept only Port1 and
 * RtfPowerOn accepts only false; any other value throws InvalidOperationException.
 */
namespace Gardezo.BpimCore.FrontEnd
{
    using System;

    using Gardezo.IqaCore;
    using Gardezo.Platform;
    using Gardezo.Platform.Pim;
    using Range = Gardezo.Platform.Range;

    public class IqaFrontEnd : AbstractFrontEnd
    {
        public IqaFrontEnd(string iqaConfigurationFileName, string iqaSerialNumber, ILogger logger = null)
        {
            SerialNumber = iqaSerialNumber;
            m_logger = logger;

            Configuration iqa = new Configuration(iqaConfigurationFileName);
            Configuration = new FrontEndConfiguration();

            Configuration.Model = iqa.Model;
            // Forward PIM is reported unsupported whatever the file holds.
            Configuration.ForwardPimSupported = false;

            Calibration = new FrontEndCalibration();
            Calibration.SerialNumber = SerialNumber;

            if (!Range.IsNullOrEmpty(iqa.Rx.LowBand_kHz))
            {
                GetRxBand(iqa.Rx.LowBandName).FrequencyRange_kHz = iqa.Rx.LowBand_kHz;
            }
            if (!Range.IsNullOrEmpty(iqa.Rx.HighBand_kHz))
            {
                GetRxBand(iqa.Rx.HighBandName).FrequencyRange_kHz = iqa.Rx.HighBand_kHz;
            }

            // Ranges are filed per TransmitterID, as in IbaFrontEnd; no ports are added to the
            // bands here.
            foreach (TransmitterID txrx in Enum.GetValues(typeof(TransmitterID)))
            {
                if (!Range.IsNullOrEmpty(iqa.Tx.LowBand_kHz[txrx]))
                {
                    GetTxBand(iqa.Tx.LowBandName).FrequencyRange_kHz[txrx] = iqa.Tx.LowBand_kHz[txrx];
                }
                if (!Range.IsNullOrEmpty(iqa.Tx.HighBand_kHz[txrx]))
                {
                    GetTxBand(iqa.Tx.HighBandName).FrequencyRange_kHz[txrx] = iqa.Tx.HighBand_kHz[txrx];
                }
            }
            // Must follow the band setup, since it derives Products from the bands.
            Configuration.UpdateSupportedProducts();

            RxSwitchState = new System.Collections.Generic.Dictionary<RxSwitch, FrontPort> { { RxSwitch.None, FrontPort.Port1 } };

            // These setters only validate, so assigning Port1 is accepted and stores nothing.
            TxPort = FrontPort.Port1;
            RxPort = FrontPort.Port1;
            RxSwitch = RxSwitch.None;
        }

        public override FrontPort TxPort
        {
            get
            {
                return FrontPort.Port1;
            }
            set
            {
                if (value != FrontPort.Port1)
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public override FrontPort RxPort
        {
            get
            {
                return FrontPort.Port1;
            }
            set
            {
                if (value != FrontPort.Port1)
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// There is no RTF power control: reads always return false, and setting true throws.
        /// </summary>
        public override bool RtfPowerOn
        {
            get
            {
                return false;
            }
            set
            {
                if (value == true)
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public override bool RfOn { get; set; }
    }
}
