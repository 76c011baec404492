/*
 * Stands in for front-end hardware using fixed values: one DCS1800 band, two products and all
 * options off. Ports, switch and RTF power are locked at None or false, and only RFOn stores what
 * is set.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;

namespace Gardezo.BPIM.FrontEnd
{
    public class SimulatedFrontEnd : IFrontEnd
    {
        public string SerialNumber { get; private set; }
        public bool OptionD => false;
        public bool OptionB => false;
        public bool OptionF => false;
        public int CustomOption => 0;
        public FrontEndConfiguration Configuration { get; private set; }
        public FrontEndCalibration Calibration { get; private set; }

        public FrontPort TxPort
        {
            get { return FrontPort.None; }
            set
            {
                if (value != FrontPort.None) throw new InvalidOperationException();
            }
        }

        public FrontPort RxPort
        {
            get { return FrontPort.None; }
            set
            {
                if (value != FrontPort.None) throw new InvalidOperationException();
            }
        }

        public bool RTFPowerOn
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

        public bool RFOn { get; set; }
        public RxSwitch RxSwitch 
        { 
            get => RxSwitch.None;
            // Writes are discarded.
            set { } 
        }
        /// <summary>
        /// A new dictionary is built on every read, so changes a caller makes to it are not kept.
        /// </summary>
        public Dictionary<RxSwitch, FrontPort> RxSwitchState
        {
            get => new Dictionary<RxSwitch, FrontPort>() { [RxSwitch.None] = FrontPort.None };
        }

        public SimulatedFrontEnd(string serialNumber)
        {
            SerialNumber = serialNumber;

            Configuration = new FrontEndConfiguration();
            
            Configuration.Model = "SIM-1800A";
            
            // Replaces the empty product list the configuration starts with.
            Configuration.Products = new List<Product>() { Product.ByOrderAndSide(3, ProductSide.Low), Product.ByOrderAndSide(5, ProductSide.Low) };

            Configuration.RxBands = new Dictionary<string, FrontEndConfiguration.RxBand>();
            // Receive range is 1710000 to 1785000 kHz, that is 1710 to 1785 MHz.
            Configuration.RxBands.Add("DCS1800", new FrontEndConfiguration.RxBand()
            {
                FrequencyRange_kHz = new Range(1710000, 1785000),
                Ports = new List<FrontPort>() { FrontPort.None },
                Switch = RxSwitch.None,
            });
            Configuration.TxBands = new Dictionary<string, FrontEndConfiguration.TxBand>();
            // The FrequencyRange_kHz initializer adds both transmitters to the dictionary that
            // TxBand's constructor created, rather than replacing it. Each transmitter gets
            // 1805000 to 1880000 kHz, 95 MHz above the receive range.
            Configuration.TxBands.Add("DCS1800", new FrontEndConfiguration.TxBand()
            {
                FrequencyRange_kHz = {[TransmitterID.Tx1] = new Range(1805000, 1880000), [TransmitterID.Tx2] = new Range(1805000, 1880000) },
                Ports = new List<FrontPort>() { FrontPort.None },
            });

            // An empty calibration tagged with the serial number.
            Calibration = new FrontEndCalibration();
            Calibration.SerialNumber = SerialNumber;
        }
   }
}
