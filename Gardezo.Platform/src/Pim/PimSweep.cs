/*
 * Turns a two-tone transmit setup into a stepped receive sweep. The tx-range constructor checks
 * the tx range, maps its ends through the Product to rx frequencies, clips them to any given rx
 * range, and hands the result to Init; the rx-range constructor sends its rx range straight to
 * Init. Init snaps the tx step and swept tx start to the frequency resolution, derives the rx step
 * and rx start back from them, trims the rx end to a whole number of steps, and stores the final
 * ranges. CheckSweepIsValid repeats the constructor checks without throwing, and AvoidTxCollisions
 * can later shrink the tx range away from the fixed tone.
 */
using System;

namespace Gardezo.Platform.Pim
{
    public class PimSweep : RxSweep
    {
        /// <summary>
        /// Sweeps the given rx range directly with no tx range. On a fixed-tone sweep TxRange_kHz
        /// stays null.
        /// </summary>
        public PimSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz,
            Range rxRange_kHz, double rxStep_kHz) :
            base(rxRange_kHz, rxStep_kHz)
        {
            // Rejects a null or empty rx range before Init reads its Start and End.
            if (Range.IsNullOrEmpty(rxRange_kHz))
            {
                throw new ArgumentException($"{nameof(rxRange_kHz)} must not be null or empty.", nameof(rxRange_kHz));
            }

            TxSweepID = txSweepID;
            Measurement = measurement;
            FrequencyResolution_kHz = frequencyResolution_kHz;
            TxFixed_kHz = txFixed_kHz;
            // Init reads Measurement, TxSweepID, TxFixed_kHz and FrequencyResolution_kHz, so these
            // are assigned first.
            Init(rxRange_kHz.Start, rxRange_kHz.End, rxStep_kHz);
        }

        public PimSweep(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz,
            Range txRange_kHz, double rxStep_kHz, Range rxRange_kHz) :
            base(rxRange_kHz, rxStep_kHz)
        {
            if (Range.IsNullOrEmpty(txRange_kHz))
            {
                throw new ArgumentException($"{nameof(txRange_kHz)} must not be null or empty.", nameof(txRange_kHz));
            }

            // For F1 products the fixed tone must sit outside the swept range: at or above its end
            // for a Tx1 sweep, and at or below its start for a Tx2 sweep. Example: Tx1 over
            // 1930000..1940000 needs txFixed_kHz ≥ 1940000.
            if (measurement.Product.Type == ProductType.F1)
            {
                if (txSweepID == TransmitterID.Tx1 && txFixed_kHz < txRange_kHz.End)
                {
                    throw new ArgumentException($"{nameof(txFixed_kHz)} must be greater than or equal to {nameof(txRange_kHz)}.{nameof(txRange_kHz.End)} for an F1 sweep.", nameof(txFixed_kHz));
                }
                else if (txSweepID == TransmitterID.Tx2 && txFixed_kHz > txRange_kHz.Start)
                {
                    throw new ArgumentException($"{nameof(txFixed_kHz)} must be less than or equal to {nameof(txRange_kHz)}.{nameof(txRange_kHz.Start)} for an F2 sweep.", nameof(txFixed_kHz));
                }
            }

            TxSweepID = txSweepID;
            Measurement = measurement;
            FrequencyResolution_kHz = frequencyResolution_kHz;
            TxFixed_kHz = txFixed_kHz;
            TxRange_kHz = txRange_kHz;

            // The Product maps each tx range end to an rx frequency; the mapping may run
            // backwards, which is why the pair is swapped into ascending order.
            double rxStart_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.Start);
            double rxEnd_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.End);
            if (rxEnd_kHz < rxStart_kHz)
            {
                double temp = rxStart_kHz;
                rxStart_kHz = rxEnd_kHz;
                rxEnd_kHz = temp;
            }

            // With no rx range given, the whole calculated range is used; otherwise the two are
            // intersected, e.g. calculated 700000..720000 with given 710000..730000 becomes
            // 710000..720000. The exception carries the calculated range before clipping.
            if (!Range.IsNullOrEmpty(rxRange_kHz))
            {
                Range rangeCalculated = new Range(rxStart_kHz, rxEnd_kHz);

                rxStart_kHz = Math.Max(rxRange_kHz.Start, rxStart_kHz);
                rxEnd_kHz = Math.Min(rxRange_kHz.End, rxEnd_kHz);

                if (rxStart_kHz > rxEnd_kHz)
                {
                    throw new RxRangeException(
                        $"The rx range calculated ({rangeCalculated}) from specified txFixed_kHz ({txFixed_kHz}) and txRange_kHz ({txRange_kHz}) does not overlap specified rxRange_kHz ({rxRange_kHz}).",
                        rangeCalculated);
                }
            }

            // Init replaces the TxRange_kHz assigned above with the snapped swept range.
            Init(rxStart_kHz, rxEnd_kHz, rxStep_kHz);
        }

        private void Init(double rxStart_kHz, double rxEnd_kHz, double rxStep_kHz)
        {
            // Fixed-tone case (F1H sweeping Tx2, or F2H sweeping Tx1): both steps become 0 and
            // each range collapses to the single point at its start.
            if ((Measurement.Product.Type == ProductType.F1H && TxSweepID == TransmitterID.Tx2) ||
                (Measurement.Product.Type == ProductType.F2H && TxSweepID == TransmitterID.Tx1))
            {
                TxStep_kHz = 0;
                RxStep_kHz = 0;
                TxRange_kHz = TxRange_kHz == null ? null : new Range(TxRange_kHz.Start, TxRange_kHz.Start);
                RxRange_kHz = new Range(rxStart_kHz, rxStart_kHz);
                return;
            }

            // The Product converts the requested rx step to a tx step, which is then cut down to a
            // multiple of the resolution but never below one resolution step. This is done in
            // decimal so multiples of values like 0.1 kHz stay exact. Example: 12.7 with
            // resolution 5 gives 10, and 3 gives 5. A zero resolution throws
            // DivideByZeroException.
            TxStep_kHz = Measurement.Product.GetTxFrequencyStep_kHz(TxSweepID, rxStep_kHz);

            // Ensure TxStep_kHz is finer than FrequencyResolution_kHz AND is a multiple of FrequencyResolution_kHz
            TxStep_kHz = (double)Math.Max((decimal)FrequencyResolution_kHz, Math.Truncate((decimal)TxStep_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);

            // Recalculate RxStep_kHz based on the updated value of TxStep_kHz
            RxStep_kHz = Measurement.Product.GetRxFrequencyStep_kHz(TxSweepID, TxStep_kHz);

            // The tx frequency at the rx start is moved onto the resolution grid: rounded up for
            // Tx1 on a Low-side product or Tx2 on a High-side product, and down otherwise.
            // Example: 1930002 with resolution 5 becomes 1930005 when rounded up and 1930000 when
            // rounded down.
            double txSweptStart_kHz = Measurement.Product.GetTxSweptFrequency_kHz(TxSweepID, TxFixed_kHz, rxStart_kHz);

            // If the calculated txSweptStart_kHz is not a multiple of FrequencyResolution_kHz, then we must
            // calculate a new rxStart_kHz that corresponds to a txSweptStart_kHz that is a multiple of FrequencyResolution_kHz
            if ((TxSweepID == TransmitterID.Tx1 && Measurement.Product.Side == ProductSide.Low) ||
                (TxSweepID == TransmitterID.Tx2 && Measurement.Product.Side == ProductSide.High))
            {
                txSweptStart_kHz = (double)(Math.Ceiling((decimal)txSweptStart_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);
            }
            else
            {
                txSweptStart_kHz = (double)(Math.Floor((decimal)txSweptStart_kHz / (decimal)FrequencyResolution_kHz) * (decimal)FrequencyResolution_kHz);
            }
            // The rx start is taken back from the snapped tx start, so it can shift slightly from
            // the value passed in.
            rxStart_kHz = Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, txSweptStart_kHz);

            // To ensure that RxTxStep_kHz exactly divides into the range from rxStart_kHz...rxEnd_kHz,
            // set rxEnd_kHz based on the value of rxStep_kHz, the new rxStart_kHz and the original rxEnd_kHz
            rxEnd_kHz = (double)((decimal)rxStart_kHz + Math.Floor((decimal)(rxEnd_kHz - rxStart_kHz) / (decimal)RxStep_kHz) * (decimal)RxStep_kHz);

            // The rx end was just trimmed to the rx start plus a whole number of RxStep_kHz steps:
            // 700000 to 700995 with step 10 gives 99 steps and ends at 700990, and a zero step
            // throws DivideByZeroException. The tx end follows from that trimmed rx end, and the
            // pair is put in ascending order.
            double txSweptEnd_kHz = Measurement.Product.GetTxSweptFrequency_kHz(TxSweepID, TxFixed_kHz, rxEnd_kHz);
            if (txSweptEnd_kHz < txSweptStart_kHz)
            {
                double temp = txSweptStart_kHz;
                txSweptStart_kHz = txSweptEnd_kHz;
                txSweptEnd_kHz = temp;
            }

            TxRange_kHz = new Range(txSweptStart_kHz, txSweptEnd_kHz);
            RxRange_kHz = new Range(rxStart_kHz, rxEnd_kHz);
        }

        /// <summary>
        /// Mirrors the tx-range constructor's checks and returns false wherever the constructor
        /// would throw; Init is not run, so a true result does not promise that the snapped sweep
        /// keeps two or more points.
        /// </summary>
        public static bool CheckSweepIsValid(TransmitterID txSweepID, Measurement measurement, double frequencyResolution_kHz, double txFixed_kHz,
            Range txRange_kHz, double rxStep_kHz, Range rxRange_kHz)
        {
            if (Range.IsNullOrEmpty(txRange_kHz))
            {
                return false;
            }

            if (measurement.Product.Type == ProductType.F1)
            {
                if (txSweepID == TransmitterID.Tx1 && txFixed_kHz < txRange_kHz.End)
                {
                    return false;
                }
                else if (txSweepID == TransmitterID.Tx2 && txFixed_kHz > txRange_kHz.Start)
                {
                    return false;
                }
            }

            double rxStart_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.Start);
            double rxEnd_kHz = measurement.Product.GetRxFrequency_kHz(txSweepID, txFixed_kHz, txRange_kHz.End);
            if (rxEnd_kHz < rxStart_kHz)
            {
                double temp = rxStart_kHz;
                rxStart_kHz = rxEnd_kHz;
                rxEnd_kHz = temp;
            }

            if (!Range.IsNullOrEmpty(rxRange_kHz))
            {
                rxStart_kHz = Math.Max(rxRange_kHz.Start, rxStart_kHz);
                rxEnd_kHz = Math.Min(rxRange_kHz.End, rxEnd_kHz);

                if (rxStart_kHz > rxEnd_kHz)
                {
                    return false;

                }
            }

            return true;
        }

        public void AvoidTxCollisions(double guardBand_kHz)
        {
            // This is the tx range widened by the guard band on each side; if the fixed tone falls
            // inside it, that counts as a collision, and otherwise nothing changes.
            Range txIntersection_kHz = new Range(TxRange_kHz.Start - guardBand_kHz, TxRange_kHz.End + guardBand_kHz);
            if (txIntersection_kHz.Contains(TxFixed_kHz))
            {
                Range txRange = new Range(TxRange_kHz.Start, TxRange_kHz.End);

                // A fixed-tone sweep cannot step away from the fixed tone, so it fails at once.
                if (TxStep_kHz == 0)
                {
                    throw new TxRangeException(
                        $"The fixed tx range ({txRange}) cannot be moved clear of a guard band of {guardBand_kHz} kHz around txFixed_kHz ({TxFixed_kHz}).",
                        txRange);
                }

                // Trims the side nearer the fixed tone one TxStep_kHz at a time, until that edge
                // is at least guardBand_kHz away or the range empties. Example: range 1000..1100,
                // fixed 1010, guard 20, step 10: the start is nearer and moves to 1010, 1020, then
                // 1030, stopping once 1030 − 20 is no longer below 1010.
                if (TxFixed_kHz - TxRange_kHz.Start < TxRange_kHz.End - TxFixed_kHz)
                {
                    // A TxStep_kHz of 0, which the fixed-tone case sets, is rejected above.
                    while (TxFixed_kHz > txRange.Start - guardBand_kHz && txRange.Start <= txRange.End)
                    {
                        txRange.Start += TxStep_kHz;
                    }
                }
                else
                {
                    while (TxFixed_kHz < txRange.End + guardBand_kHz && txRange.End >= txRange.Start)
                    {
                        txRange.End -= TxStep_kHz;
                    }
                }

                // The loops stop once the range crosses over itself, so Start > End marks an empty
                // result.
                if (txRange.Start > txRange.End)
                {
                    throw new TxRangeException(
                        $"The tx range calculated ({txRange}) to avoid tx collisions with " +
                            $"a guard band of {guardBand_kHz} kHz from specified txFixed_kHz ({TxFixed_kHz}) and txRange_kHz ({TxRange_kHz}) produces an empty sweep.",
                        txRange);
                }

                // The rx range follows the new tx ends through the Product mapping, in ascending
                // order; both steps stay unchanged.
                TxRange_kHz = txRange;
                double rxA_kHz = Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, TxRange_kHz.Start);
                double rxB_kHz = Measurement.Product.GetRxFrequency_kHz(TxSweepID, TxFixed_kHz, TxRange_kHz.End);
                RxRange_kHz = new Range(Math.Min(rxA_kHz, rxB_kHz), Math.Max(rxA_kHz, rxB_kHz));
            }
        }

        public TransmitterID TxSweepID
        {
            get;
        }
        /// <summary>
        /// Measurement and TxFixed_kHz can be reassigned, but the ranges and steps were derived
        /// from their values at construction and are not recomputed.
        /// </summary>
        public Measurement Measurement
        {
            get;
            set;
        }
        public double TxFixed_kHz
        {
            get;
            set;
        }
        /// <summary>
        /// With the rx-range constructor this is filled in by Init, except in the fixed-tone case.
        /// </summary>
        public Range TxRange_kHz
        {
            get;
            private set;
        }
        /// <summary>
        /// Zero marks the fixed-tone case; otherwise it is a multiple of FrequencyResolution_kHz
        /// and at least that large.
        /// </summary>
        public double TxStep_kHz
        {
            get;
            private set;
        }
        public double FrequencyResolution_kHz
        {
            get;
        }

        public override string ToString()
        {
            return $"PimSweep(TxSweepID:{TxSweepID}, Measurement:{Measurement}, TxFixed_kHz:{TxFixed_kHz}, TxRange_kHz:{TxRange_kHz}, TxStep_kHz:{TxStep_kHz}, RxRange_kHz:{RxRange_kHz}, RxStep_kHz:{RxStep_kHz})";
        }

        /// <summary>
        /// Carries the rx range calculated from the tx setup before clipping, or the final range
        /// for DtpSweep.PointCountException; it derives from ArgumentException, so handlers for
        /// that type catch it too.
        /// </summary>
        public class RxRangeException : ArgumentException
        {
            public RxRangeException(string message, Range rxRangeCalculated_kHz) : base(message)
            {
                RxRangeCalculated = rxRangeCalculated_kHz;
            }

            public Range RxRangeCalculated
            {
                get;
            }
        }
        /// <summary>
        /// Carries the tx range as it stood when trimming failed, or the unchanged range when a
        /// fixed-tone sweep collides.
        /// </summary>
        public class TxRangeException : ArgumentException
        {
            public TxRangeException(string message, Range txRangeCalculated_kHz) : base(message)
            {
                TxRangeCalculated = txRangeCalculated_kHz;
            }

            public Range TxRangeCalculated
            {
                get;
            }
        }
    }
}
