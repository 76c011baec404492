using System.Numerics;
using Gardezo.Bpim.Results;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimCommon
{
    /// <summary>
    /// Mode configuration request. Every nullable member defaults to null, so a value left out of
    /// the JSON reads as null rather than zero or false.
    /// </summary>
    public class ModeConfiguration
    {
        public Use? Use { get; set; } = null;                                           // Whether the mode configuration details general measurements or transmitter failure.

        // Measurement setup
        // Setup common to all measurements
        public List<Product> Products { get; set; } = [];                               // List of products to be tested. Maximum 8
        /// <summary>
        /// Keyed by port name; a duplicate key in incoming JSON cannot be held twice in one
        /// dictionary.
        /// </summary>
        public Dictionary<string, FrontPort> TxPorts { get; set; } = [];                // List of transmitter ports, each mapped to a front port (static, same for all products)
        public Dictionary<string, FrontPort> RxPorts { get; set; } = [];                // List of receiver ports, each mapped to a front port (static, same for all products)
        /// <summary>
        /// Keyed by front port, not by port name, unlike the Tx and Rx maps above.
        /// </summary>
        public Dictionary<FrontPort, double> TestPortCableLosses_dB { get; set; } = []; // Frequency-independent loss for each test port. If not defined applies to all test ports.

        // General measurement
        // Tx1, Tx2, Tx3 for Rx1
        public double? Tx1Freq_kHz { get; set; } = null;                                // Tx1 frequency in kHz.
        public double? Tx2Freq_kHz { get; set; } = null;                                // Tx2 frequency in kHz.
        public double? Tx3Freq_kHz { get; set; } = null;                                // Tx3 frequency in kHz.
        public double? Tx1Power_dBm { get; set; } = null;                               // Tx1 Power in dBm.
        public double? Tx2Power_dBm { get; set; } = null;                               // Tx2 Power in dBm.
        public double? Tx3Power_dBm { get; set; } = null;                               // Tx3 Power in dBm.
        public int? Samples { get; set; } = null;                                       // No of samples for a frequency step.

        // Tx1 and Tx2 for Rx1
        public double? TxSweepStep_kHz { get; set; } = null;                            // Delta between test points for a Tx frequency sweep in kHz.
        /// <summary>
        /// Uses the platform Range type through the alias, not System.Range.
        /// </summary>
        public Range? Tx1SweepRange_kHz { get; set; } = null;                           // The Tx1 frequency sweep range in kHz.
        public Range? Tx2SweepRange_kHz { get; set; } = null;                           // The Tx2 frequency sweep range in kHz.
        public Range? Tx3SweepRange_kHz { get; set; } = null;                           // The Tx3 frequency sweep range in kHz.

        // Rx1
        public Range? RxSweepRange_kHz { get; set; } = null;                            // The Rx frequency sweep range in kHz.
        public double? RxSweepStep_kHz { get; set; } = null;                            // Delta between RX sweep points in kHz.

        // PIM Locator
        public bool? PimLocator { get; set; } = null;                                   // Whether PIM Locator is enabled.
        /// <summary>
        /// Nullable; null means no port was given, which differs from the All value.
        /// </summary>
        public FrontPort? RtfPort { get; set; } = null;                                 // The port that is being measured: Low, Mid, High or All.
        public double? RtfMaxDistance_m { get; set; } = null;                           // The maximum distance expected for a PIM to the test point in meters.
        /// <summary>
        /// Scales the speed of light, so 0.8 gives about 240,000 km/s through the cable.
        /// </summary>
        public double? RtfVelocityFactor { get; set; } = null;                          // Multiplier for speed of light to obtain velocity of propagation in measured unit.
        /// <summary>
        /// Starts as an empty list rather than null, unlike the nullable settings around it.
        /// </summary>
        public List<Product> RtfImProducts { get; set; } = new ();                      // Ordered list of PIMs to measure at the measurement frequency to maximum 8. Only used if PIM Locator is enabled.
        public bool? RtfPerformReturnLossSweep { get; set; } = null;                    // Whether a Return Loss sweep is performed. If set, the RTF Return Loss frequency range and reference power must be set.
        public Range? RtfTx1FrequencyRange_kHz { get; set; } = null;                    // The Tx1 frequency sweep range in kHz. Defines the start and stop frequency of Tx1 for the PIM sweep. If omitted, no PIM is measured.
        public Range? RtfTx2FrequencyRange_kHz { get; set; } = null;                    // The Tx2 frequency sweep range in kHz. Defines the start and stop frequency of Tx2 for the PIM sweep. If omitted, no PIM is measured.
        public Range? RtfRlFrequencyRange_kHz { get; set; } = null;                     // The Rx frequency sweep range in kHz for the Return Loss sweep. Must be set if a Return Loss sweep is part of the mode configuration.
        public double? RtfPimReference_dBm { get; set; } = null;                        // The reference power in dBm for the PIM magnitude display.
        public double? RtfRlReference_dB { get; set; } = null;                          // The reference power in dB for the Return Loss magnitude display.
        public bool? PeakHold { get; set; } = null;                                     // Whether peak hold processing should be enabled in PIM Locator.
        /// <summary>
        /// When true, Tx1 and Tx2 powers are forced to one level, so Tx1Power_dBm and Tx2Power_dBm
        /// are not set separately.
        /// </summary>
        public bool? TxPowersLinked { get; set; } = null;                               // Whether Tx1 and Tx2 powers shall be set individually (false) or forced to the same level (true).

        // Single Trigger
        public TriggerMode? TriggerMode { get; set; } = null;                           // Derived parameter: The trigger mode used when performing the measurement
        /// <summary>
        /// Whole seconds only; a fractional time cannot be held.
        /// </summary>
        public int? SingleTriggerTestTime_s { get; set; } = null;                       // Maximum time for which to continue performing the equipment test at a single trigger, in seconds

        // Production
        public int? ProductionStepId { get; set; } = null;                              // Identifies the production mode used, if any
    }
}
