/*
 * Describes a transceiver's transmit and receive bands, keyed by string, each with kHz frequency
 * ranges and a list of front ports.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.PimPalClient;

public class Transceiver
{
    /// <summary>
    /// There is no constructor or initialiser, so both dictionaries stay null until a caller
    /// assigns them.
    /// </summary>
    public Dictionary<string, TxBand> TxBands { get; set; }
    public Dictionary<string, RxBand> RxBands { get; set; }

    public class TxBand
    {
        public Range FrequencyRange1_kHz { get; set; }
        public Range FrequencyRange2_kHz { get; set; }
        public List<FrontPort> Ports { get; set; }
    }

    public class RxBand
    {
        public Range FrequencyRange_kHz { get; set; }
        public List<FrontPort> Ports { get; set; }
    }
}
