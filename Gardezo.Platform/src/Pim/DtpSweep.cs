/*
 * Builds PimSweep variants that also carry a velocity factor, a maximum distance tied to the rx
 * step, and per-transmitter powers. GetOptimalSweeps tries a sweep on Tx1 and then on Tx2. For
 * each channel it asks the Product for an optimal fixed tx frequency, snaps that to the frequency
 * resolution, clips the swept tx range to the fixed tone's side, and builds the sweep through the
 * base constructor, which settles the final tx and rx ranges. Errors are gathered per channel and
 * raised only when neither channel yields a sweep. GetOptimalSweep returns the first sweep of the
 * sorted result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Platform.Pim
{
    public class DtpSweep : PimSweep
    {
        /// <summary>
        /// Converts a maximum distance into an rx step of 150 × velocityFactor / maxDistance_m ×
        /// 1000 kHz, cast to int so any fraction is dropped. Example: 0.88 and 1000 m give 132 kHz,
        /// while 0.87 and 1000 m give 130.5, truncated to 130, so MaxDistance_m later reads about
        /// 1003.8 m rather than 1000.
        /// </summary>
        public DtpSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz,
            Range txRange_kHz, Range rxRange_kHz, double velocityFactor, double maxDistance_m, Dictionary<TransmitterID, double> txPower_dBm)
            : this(txSweepID, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz,
                (int)((150 * velocityFactor / maxDistance_m) * 1e3), rxRange_kHz, velocityFactor, txPower_dBm)
        {

        }
        public bool CalculateDistance
        {
            get;
            set;
        } = true;

        public DtpSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz,
            Range txRange_kHz, double rxStep_kHz, Range rxRange_kHz, double velocityFactor, Dictionary<TransmitterID, double> txPower_dBm)
            : base(txSweepID, measurement, frequencyResolution_kHz, txFixed_kHz, txRange_kHz, rxStep_kHz, rxRange_kHz)
        {
            // Checked after the base constructor has clipped and snapped the rx range, so the
            // count reflects the final sweep; a range that snapped down to one point is rejected,
            // and the exception carries that final range.
            if (PointCount < 2)
            {
                throw new PointCountException(
                    $"The rx range calculated ({RxRange_kHz}) from specified txFixed_kHz ({TxFixed_kHz}) and txRange_kHz ({TxRange_kHz}) does not contain two or more sweep points.",
                    RxRange_kHz);
            }

            this.VelocityFactor = velocityFactor;
            // Uses the rx step as adjusted by the base class, not the value passed in, and takes
            // its absolute value so a negative step still yields a positive distance. Example:
            // RxStep_kHz 132 with velocityFactor 0.88 gives 150 × 0.88 / 132 × 1000 = 1000 m.
            this.MaxDistance_m = 150 * velocityFactor / Math.Abs(this.RxStep_kHz) * 1e3;

            this.TxPower_dBm = txPower_dBm;
        }

        public double MaxDistance_m
        {
            get;
        }
        public double VelocityFactor
        {
            get;
        }
        public Dictionary<TransmitterID, double> TxPower_dBm
        {
            get;
        }
        public DtpCalibration.DtpSweepCalibration Calibration
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to false; GetOptimalSweeps sets this flag and CalculateProny from its arguments
        /// through an object initializer after construction.
        /// </summary>
        public bool InterpolatePeaks
        {
            get;
            set;
        } = false;
        public bool CalculateProny
        {
            get;
            set;
        } = false;
        public override string ToString()
        {
            return $"DtpSweep(TxSweepID:{TxSweepID}, Measurement:{Measurement}, TxFixed_kHz:{TxFixed_kHz}, TxRange_kHz:{TxRange_kHz}, TxStep_kHz:{TxStep_kHz}, " +
                $"RxRange_kHz:{RxRange_kHz}, RxStep_kHz:{RxStep_kHz}, VelocityFactor:{VelocityFactor}, MaxDistance_m:{MaxDistance_m})";
        }

        /// <summary>
        /// Returns the sweep with the widest Range_kHz span, with ties ordered by TxSweepID; throws
        /// AggregateException when neither channel can be built.
        /// </summary>
        public static DtpSweep GetOptimalSweep(Measurement measurement, Dictionary<TransmitterID, Range> txRange_kHz,
            Range rxRange_kHz, double frequencyResolution_kHz, double velocityFactor, double maxDistance_m,
            Dictionary<TransmitterID, double> txPower_dBm, bool interpolatePeaks = false, bool calculateProny = false)
        {
            return GetOptimalSweeps(measurement, txRange_kHz, rxRange_kHz, frequencyResolution_kHz,
                velocityFactor, maxDistance_m, txPower_dBm, interpolatePeaks, calculateProny).First();
        }

        public static DtpSweep GetOptimalSweep(Measurement measurement, Dictionary<TransmitterID, Range> txRange_kHz,
            double rxStep_kHz, Range rxRange_kHz, double frequencyResolution_kHz, double velocityFactor,
            Dictionary<TransmitterID, double> txPower_dBm, bool interpolatePeaks = false, bool calculateProny = false)
        {
            return GetOptimalSweeps(measurement, txRange_kHz, rxStep_kHz, rxRange_kHz, frequencyResolution_kHz,
                velocityFactor, txPower_dBm, interpolatePeaks, calculateProny).First();
        }

        public static List<DtpSweep> GetOptimalSweeps(Measurement measurement, Dictionary<TransmitterID, Range> txRange_kHz,
            Range rxRange_kHz, double frequencyResolution_kHz, double velocityFactor, double maxDistance_m,
            Dictionary<TransmitterID, double> txPower_dBm, bool interpolatePeaks = false, bool calculateProny = false)
        {
            // Turns the distance into an rx step the same way as the first constructor, including
            // the int truncation.
            return GetOptimalSweeps(measurement, txRange_kHz,
                (int)((150 * velocityFactor / maxDistance_m) * 1e3),
                rxRange_kHz, frequencyResolution_kHz,
                velocityFactor, txPower_dBm, interpolatePeaks, calculateProny);
        }

        public static List<DtpSweep> GetOptimalSweeps(Measurement measurement, Dictionary<TransmitterID, Range> txRange_kHz,
            double rxStep_kHz, Range rxRange_kHz, double frequencyResolution_kHz, double velocityFactor, Dictionary<TransmitterID, double> txPower_dBm,
            bool interpolatePeaks = false, bool calculateProny = false)
        {
            List<DtpSweep> dtpSweeps = new List<DtpSweep>();

            // Holds one slot per channel tried; these errors are surfaced only if both channels
            // fail.
            List<Exception> exceptions = new List<Exception>(2);
            foreach (TransmitterID txChanID in new TransmitterID[] { TransmitterID.Tx1, TransmitterID.Tx2 })
            {
                try
                {
                    // Both tx ranges are looked up whichever channel is swept, so a missing Tx1 or
                    // Tx2 key throws KeyNotFoundException inside the try and counts as this
                    // channel's failure. The result is then snapped to the nearest multiple of the
                    // resolution, e.g. 1932437 with 5 gives 386487.4, then 386487, then 1932435;
                    // exact halves use Math.Round's default round-to-even.
                    double txFixedOptimal_kHz = measurement.Product.GetOptimalTxFixed_kHz(
                        txChanID, txRange_kHz[TransmitterID.Tx1], txRange_kHz[TransmitterID.Tx2], rxRange_kHz);

                    // The optimal tx fixed freq should be a multiple of the sweep resolution.
                    txFixedOptimal_kHz = Math.Round(txFixedOptimal_kHz / frequencyResolution_kHz, 0) * frequencyResolution_kHz;

                    // Sweeps should not extend beyond the optimal tx fixed freq, so clip them here if they extend beyond it.
                    Range txRange_kHz_modified = new Range(txRange_kHz[txChanID]);
                    // The range was built as a new Range instance, so clipping leaves the caller's
                    // dictionary entry unchanged. Tx1 sweeps below the fixed tone, so its end is
                    // pulled down to it: 1930000..1940000 with fixed 1935000 becomes
                    // 1930000..1935000.
                    if (txChanID == TransmitterID.Tx1)
                    {
                        if (txRange_kHz_modified.End > txFixedOptimal_kHz)
                        {
                            txRange_kHz_modified.End = txFixedOptimal_kHz;
                        }
                    }
                    else if (txChanID == TransmitterID.Tx2)
                    {
                        // Tx2 sweeps above the fixed tone, so its start is raised to meet it.
                        if (txRange_kHz_modified.Start < txFixedOptimal_kHz)
                        {
                            txRange_kHz_modified.Start = txFixedOptimal_kHz;
                        }
                    }

                    // Base-class validation, rx clipping and the point-count check all run here;
                    // any exception they throw is caught below, and the other channel is still
                    // tried.
                    dtpSweeps.Add(new DtpSweep(txChanID, measurement, frequencyResolution_kHz, txFixedOptimal_kHz,
                        txRange_kHz_modified, rxStep_kHz, rxRange_kHz, velocityFactor, txPower_dBm)
                    {
                        InterpolatePeaks = interpolatePeaks,
                        CalculateProny = calculateProny,
                    });
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            if (dtpSweeps.Count > 0)
            {
                // Widest sweep comes first, with ties ordered by TxSweepID; if one channel failed
                // but the other succeeded, the failed channel's error is dropped.
                return dtpSweeps.OrderByDescending(x => x.Range_kHz.Span)
                    .ThenBy(x => x.TxSweepID).ToList();
            }
            else
            {
                // Contains the exceptions from both channels, in Tx1 then Tx2 order.
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Derives from RxRangeException, so a handler for that type also catches too-few-points
        /// errors; here RxRangeCalculated holds the final rx range, not the unclipped one.
        /// </summary>
        public class PointCountException : RxRangeException
        {
            public PointCountException(string message, Range rxRangeCalculated_kHz) : base(message, rxRangeCalculated_kHz)
            {
            }
        }
    }
}
