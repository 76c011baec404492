/*
 * Names an instrument group and its mode, and holds its instruments' configurations keyed by int.
 */
using System.Collections.Generic;

namespace Gardezo.BpimCommon
{
    public class InstrumentGroupConfiguration
    {
        public string Name { get; set; }
        public InstrumentGroupMode GroupMode { get; set; }
        public Dictionary<int, InstrumentConfiguration> Instruments { get; set; }
    }
}
