/*
 * Request object for Mode.Configure. Every field is optional, and a null value means that setting
 * is left unchanged; only non-null values are copied onto the instrument state. Frequencies, steps
 * and ranges are rounded down to 100 kHz when applied, and either order of range ends is accepted.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Gardezo.BPIM;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM
{
    public class ModeConfiguration
    {
        public ModeConfiguration()
        {
        }

        /// <summary>
        /// When set, it is applied first and decides whether the test-equipment or the production
        /// state receives the remaining fields.
        /// </summary>
        public Use? Use
        {
            get;
            set;
        }

        public List<Product> Products
        {
            get;
            set;
        }

        /// <summary>
        /// A non-null map replaces the stored one completely, so it must contain every entry that
        /// should remain.
        /// </summary>
        public Dictionary<string, FrontPort> TxPorts
        {
            get;
            set;
        }

        public Dictionary<string, FrontPort> RxPorts
        {
            get;
            set;
        }

        /// <summary>
        /// Merged per port into the existing losses. Ports left out keep their current value.
        /// </summary>
        public Dictionary<FrontPort, double> TestPortCableLosses_dB
        {
            get;
            set;
        }

        /// <summary>
        /// Rounded down to a multiple of 100 kHz when applied.
        /// </summary>
        public double? Tx1Freq_kHz
        {
            get;
            set;
        }

        public double? Tx2Freq_kHz
        {
            get;
            set;
        }

        public double? Tx1Power_dBm
        {
            get;
            set;
        }

        public double? Tx2Power_dBm
        {
            get;
            set;
        }

        public int? Samples
        {
            get;
            set;
        }

        public double? SweepStep_kHz
        {
            get;
            set;
        }

        /// <summary>
        /// Start and End may be given in either order. Both are rounded down and then sorted.
        /// </summary>
        public Range Tx1SweepRange_kHz
        {
            get;
            set;
        }

        public Range Tx2SweepRange_kHz
        {
            get;
            set;
        }

        public Range RxSweepRange_kHz
        {
            get;
            set;
        }

        public double? RxSweepStep_kHz
        {
            get;
            set;
        }

        public double? RTFMaxDistance_m
        {
            get;
            set;
        }

        public double? RTFVelocityFactor
        {
            get;
            set;
        }

        public List<Product> RTFIMProducts
        {
            get;
            set;
        }

        public bool? RTFPerformRLSweep
        {
            get;
            set;
        }

        public double? RTFFixedToneFrequency_kHz
        {
            get;
            set;
        }

        public Range RTFSweptFrequencyRange_kHz
        {
            get;
            set;
        }

        public Range RTFRLFrequencyRange_kHz
        {
            get;
            set;
        }

        public double? RTFPIMReference_dBm
        {
            get;
            set;
        }

        public double? RTFRLReference_dB
        {
            get;
            set;
        }

        public bool? PeakHold
        {
            get;
            set;
        }


        /// <summary>
        /// Newtonsoft.Json writes null properties by default, so the output also lists the settings
        /// this request leaves unchanged.
        /// </summary>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
