/*
 * Holds one set of measurement-mode settings as public properties: plain values use nullable types
 * and collections are references, so any of them can stay unassigned. The class itself does no
 * checking of units, ranges or of how settings fit together. ToString serializes the whole object
 * with default System.Text.Json options, which write unassigned properties as JSON null rather
 * than leaving them out.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon
{
    /// <summary>
    /// Every setting is nullable; null means the setting is left as it is instead of being set to a
    /// default.
    /// </summary>
    public class ModeConfiguration
    {
        /// <summary>
        /// Leaves every nullable setting and every list or dictionary null.
        /// </summary>
        public ModeConfiguration()
        {
        }

        public Use? Use { get; set; }
        /// <summary>
        /// An empty list is an assigned value, not null, so under the class rule it sets the
        /// products to none instead of leaving them as they are.
        /// </summary>
        public List<Product> Products { get; set; }
        public Dictionary<string, FrontPort> TxPorts { get; set; }
        public Dictionary<string, FrontPort> RxPorts { get; set; }
        /// <summary>
        /// A port missing from this dictionary has no stored loss; nothing here fills in a zero for
        /// it.
        /// </summary>
        public Dictionary<FrontPort, double> TestPortCableLosses_dB { get; set; }
        public double? Tx1Freq_kHz { get; set; }
        public double? Tx2Freq_kHz { get; set; }
        public double? Tx3Freq_kHz { get; set; }
        public double? Tx1Power_dBm { get; set; }
        public double? Tx2Power_dBm { get; set; }
        public double? Tx3Power_dBm { get; set; }
        public int? Samples { get; set; }
        public double? TxSweepStep_kHz { get; set; }
        public Range Tx1SweepRange_kHz { get; set; }
        public Range Tx2SweepRange_kHz { get; set; }
        public Range Tx3SweepRange_kHz { get; set; }
        public Range RxSweepRange_kHz { get; set; }
        public double? RxSweepStep_kHz { get; set; }
        public bool? PimLocator { get; set; }
        public FrontPort? RtfPort { get; set; }
        public double? RtfMaxDistance_m { get; set; }
        public double? RtfVelocityFactor { get; set; }
        public List<Product> RtfImProducts { get; set; }
        public bool? RtfPerformReturnLossSweep { get; set; }
        public Range RtfTx1FrequencyRange_kHz { get; set; }
        public Range RtfTx2FrequencyRange_kHz { get; set; }
        public Range RtfRlFrequencyRange_kHz { get; set; }
        public double? RtfPimReference_dBm { get; set; }
        public double? RtfRlReference_dB { get; set; }
        public bool? PeakHold { get; set; }
        public bool? TxPowersLinked { get; set; }
        public TriggerMode? TriggerMode { get; set; }
        /// <summary>
        /// Whole seconds; only meaningful when TriggerMode selects a single trigger.
        /// </summary>
        public int? SingleTriggerTestTime_s { get; set; }
        public int? ProductionStepId { get; set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Serializes the object to JSON and return the string.
        /// </summary>
        /// <returns>The JSON string</returns>
        public override string ToString() => System.Text.Json.JsonSerializer.Serialize(this);
    }
}
