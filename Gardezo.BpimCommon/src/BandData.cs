using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;

namespace Gardezo.BpimCommon
{
    public class BandData
    {
        /// <summary>
        /// Groups the transmit side of a band with the receive side.
        /// </summary>
        public StimulusData Stimulus { get; set; }
        public ResponseData Response { get; set; }
    }

    public class StimulusData
    {
        /// <summary>
        /// Gets or sets the product excitation port configurations.
        /// </summary>
        public FrontPort[] Ports { get; set; }
        /// <summary>
        /// Gets a fixed size array containing all valid sweep step sizes, in kHz, based on the product configuration. The
        /// array index is the integer query parameter required when calling GetSweepStep or SetSweepStep. The value at 
        /// a given index is the step size set or returned.
        /// </summary>
        public double[] SweepSteps_kHz { get; set; }
        /// <summary>
        /// Gets or sets a read-only collection of transmitter settings by transmitter name. The key string (e.g. "Tx1")
        /// is the value specified by the TransmitterName_Tx1 and TransmitterName_Tx2 resource constants, and is used as 
        /// the first argument to the SetTransmitter function. SetTransmitter itself does not enumerate valid transmitter
        /// names using this field so that the constant names can be updated in the future to allow for new transmitter names.
        /// </summary>
        public Dictionary<string, TxData> Tx { get; set; }
    }

    public class TxData
    {
        /// <summary>
        /// Gets or sets the transmit frequency band, in kHz.
        /// </summary>
        public Range FrequencyBand_kHz { get; set; }
        /// <summary>
        /// Gets or sets the currently configured frequency step size, in kHz.
        /// </summary>
        public double FrequencyStep_kHz { get; set; }
        /// <summary>
        /// Gets or sets the output power range, in dBm.
        /// </summary>
        public Range PowerRange_dBm { get; set; }
        /// <summary>
        /// Gets or sets the current power step size, in dB.
        /// </summary>
        public double PowerStep_dB { get; set; }
    }

    public class ResponseData
    {
        /// <summary>
        /// Gets or sets the product response port configurations.
        /// </summary>
        public FrontPort[] Ports { get; set; }
        /// <summary>
        /// Gets or sets the receiver frequency range, in kHz.
        /// </summary>
        public Range FrequencyRange_kHz { get; set; }
        /// <summary>
        /// Gets or sets a fixed size array containing all valid sweep step sizes, in kHz. The array index is the 
        /// integer query parameter required when calling GetSweepStep or SetSweepStep. The value at a given index 
        /// is the step size set or returned.
        /// </summary>
        public double[] SweepSteps_kHz { get; set; } 
        /// <summary>
        /// Gets or sets the receiver data.
        /// </summary>
        public RxData Rx { get; set; } 
    }

    public class RxData
    {
        /// <summary>
        /// Gets a collection of product objects describing the measurement sweeps to be performed.
        /// </summary>
        public List<Product> Products { get; set; } = new List<Product>(); 
    }
}
