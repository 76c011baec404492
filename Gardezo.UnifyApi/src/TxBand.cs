using System;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Contains the configuration of a TX band (CA-band).
    /// </summary>
    public class TxBand
    {
        /// <summary>
        /// Gets or sets the name of the tx band.
        /// </summary>
        /// <remarks>
        /// It is the tx side of a 2-RX 1-TX Absolute PIM CA-band.
        /// </remarks>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the list of band numbers associated with the tx band.
        /// </summary>
        public IList<int> BandNumbers { get; set; }

        /// <summary>
        /// Gets or sets the sweep range of carrier 1.
        /// </summary>
        public Range FrequencyRange1_kHz { get; set; }

        /// <summary>
        /// Gets or sets the sweep range of carrier 2.
        /// </summary>
        public Range FrequencyRange2_kHz { get; set; }

        /// <summary>
        /// Gets or sets the frequency step resolution in kHz for the carrier 1 range. Experimental
        /// </summary>
        public double FrequencyStep1_kHz { get; set; }

        /// <summary>
        /// Gets or sets the frequency step resolution in kHz for the carrier 2 range. Experimental
        /// </summary>
        public double FrequencyStep2_kHz { get; set; }

        /// <summary>
        /// Gets or sets the tx-1 power range in dBm.
        /// </summary>
        public Range PowerRange1_dBm { get; set; }

        /// <summary>
        /// Gets or sets the tx-2 power range in dBm.
        /// </summary>
        public Range PowerRange2_dBm { get; set; }

        /// <summary>
        /// Gets or sets the power step resolution in dB for TX-1.
        /// </summary>
        public double PowerStep1_dBm { get; set; }

        /// <summary>
        /// Gets or sets the power step resolution in dB for TX-2.
        /// </summary>
        public double PowerStep2_dBm { get; set; }
    }
}
