using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;

namespace Gardezo.BpimCommon
{
    /// <summary>
    /// Defines device properties applicable to all generations of BPIM modules.
    /// </summary>
    public class RtfData
    {
        /// <summary>
        /// Gets the device model number.
        /// </summary>
        public string ModelNumber { get; set; }
        /// <summary>
        /// Gets the device serial number.
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Gets the device firmware version.
        /// </summary>
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// Gets the ACE hardware/baseband calibration date.
        /// </summary>
        public string CalibrationDate { get; set; }
        /// <summary>
        /// Gets the hardware return loss frequency range, in kHz.
        /// </summary>
        public Range ReturnLossFrequencyRange_kHz { get; set; }
        /// <summary>
        /// Gets the transmit1 frequency range, in kHz.
        /// </summary>
        public Range Tx1FrequencyRange_kHz { get; set; }
        /// <summary>
        /// Gets the transmit2 frequency range, in kHz.
        /// </summary>
        public Range Tx2FrequencyRange_kHz { get; set; }
        /// <summary>
        /// Gets a collection of product objects describing the measurement sweeps to be performed.
        /// </summary>
        public List<Product> Products { get; set; } = new List<Product>();
    }
}
