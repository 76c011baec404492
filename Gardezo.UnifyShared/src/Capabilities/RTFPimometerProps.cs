/*
 * Holds the sweep settings a user can change for a pimometer trace, so a caller can build one from
 * a TraceModel and compare it with an earlier set to see whether any setting changed.
 */
using System;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.UnifyShared.Models;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Capabilities
{
    public class RTFPimometerProps
    {
        // the following are props that a user could potentially change to trigger a sweep

        public Product Product { get; set; }

        public string BandPortPairName {get;set;}

        public double Range_m {get;set;}

        public double VelocityFactor {get;set;}

        public Range TxRange1_kHz {get;set;}

        public Range TxRange2_kHz {get;set;}

        public double PowerSetpoint1_dBm {get;set;}

        public double PowerSetpoint2_dBm {get;set;}

        public bool UseFastRtfZeroing {get;set;}

        
        public RTFPimometerProps() { }

        /// <summary>
        /// RxBand becomes BandPortPairName, and the DTF range and velocity factor fill Range_m and
        /// VelocityFactor. The two Tx ranges are new Range objects rather than the trace's own
        /// instances, and UseFastRtfZeroing keeps its default of false.
        /// </summary>
        public RTFPimometerProps(TraceModel trace) { 
            Product = trace.Product;
            BandPortPairName = trace.RxBand;
            Range_m = trace.DTFRange_m;
            VelocityFactor = trace.DTFVelocityFactor;
            TxRange1_kHz = new Range(trace.TxRange1_kHz);
            TxRange2_kHz = new Range(trace.TxRange2_kHz);
            PowerSetpoint1_dBm = trace.PowerSetpoint1_dBm;
            PowerSetpoint2_dBm = trace.PowerSetpoint2_dBm;
        }

        public override bool Equals(object obj) {
            var cfg = obj as RTFPimometerProps;
            if (cfg == null) return false;

            // Doubles are compared exactly with ==, and UseFastRtfZeroing is not compared. If
            // TxRange1_kHz or TxRange2_kHz is null on this instance, calling its Equals throws.
            return
                Product == cfg.Product &&
                BandPortPairName == cfg.BandPortPairName &&
                Range_m == cfg.Range_m &&
                VelocityFactor == cfg.VelocityFactor &&
                TxRange1_kHz.Equals(cfg.TxRange1_kHz) &&
                TxRange2_kHz.Equals(cfg.TxRange2_kHz) &&
                PowerSetpoint1_dBm == cfg.PowerSetpoint1_dBm &&
                PowerSetpoint2_dBm == cfg.PowerSetpoint2_dBm;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
