/*
 * Checks which measurement products an instrument can sweep for a receive band and a pair of
 * transmit bands. For each product, IsProductValid tries four sweeps. Each sweep moves one
 * transmitter across its band while the other is held at one end of its band. IsSweepValid builds
 * a PimSweep for that setup and clips the receive range it produces to the allowed receive range.
 * A product is valid if any sweep yields enough receive points, and the widest span of those valid
 * ranges is returned with it.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.ProtoMan;
using System;
using System.Linq;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared
{
    public static class TraceValidator
    {
        public enum SweepValidity { Valid, RxRangeError, NotEnoughPoints }

        public static IEnumerable<Product> GetValidProducts(Instrument instrument, double rxSweepStep_kHz, string rxBand, string txBand1, string txBand2, MeasurementType type)
        {
            Range rxRange_kHz = instrument.RxBands[rxBand].FrequencyRange_kHz;
            Range tx1Range_kHz = instrument.TxBands[txBand1].FrequencyRange1_kHz;
            Range tx2Range_kHz = instrument.TxBands[txBand2].FrequencyRange2_kHz;

            // DTP and POW use the band's RTF product list, and every other measurement type uses
            // its PIM product list.
            var products =
              (type == MeasurementType.DTP || type == MeasurementType.POW)
                  ? instrument.RxBands[rxBand].RTFProducts
                  : instrument.RxBands[rxBand].PIMProducts;

            // Only the validity is kept, and the merged range is dropped. With a minimum of 1
            // point, any overlap, even a single frequency, is enough.
            return products.Where(product => IsProductValid(product, instrument.FrequencyResolution_kHz, rxSweepStep_kHz, rxRange_kHz, tx1Range_kHz, tx2Range_kHz, 1).Item1 == SweepValidity.Valid);
        }

        public static IEnumerable<Product> GetValidProducts(Range rxRange_kHz, double tx1Freq_kHz, double tx2Freq_kHz)
        {
            // This overload tests one fixed pair of transmit frequencies against all of
            // Product.All. It keeps each product whose receive frequency lies in the range, ends
            // included.
            return Product.All.Where(p => p.GetRxFrequency_kHz(tx1Freq_kHz, tx2Freq_kHz) >= rxRange_kHz.Start && p.GetRxFrequency_kHz(tx1Freq_kHz, tx2Freq_kHz) <= rxRange_kHz.End);
        }

        public static (SweepValidity, Range) IsProductValid(Product product, double frequencyResolution_kHz, double rxSweepStep_kHz, Range rxRange_kHz, Range tx1Range_kHz, Range tx2Range_kHz, int minPointCount)
        {
            // Each transmitter is swept over its own band while the other is pinned first at its
            // band's End, then at its Start.
            var sweeps = new List<(SweepValidity, Range)>
            {
                IsSweepValid(TransmitterID.Tx1, product, frequencyResolution_kHz, tx2Range_kHz.End,   tx1Range_kHz, rxSweepStep_kHz, rxRange_kHz, minPointCount),
                IsSweepValid(TransmitterID.Tx1, product, frequencyResolution_kHz, tx2Range_kHz.Start, tx1Range_kHz, rxSweepStep_kHz, rxRange_kHz, minPointCount),
                IsSweepValid(TransmitterID.Tx2, product, frequencyResolution_kHz, tx1Range_kHz.End,   tx2Range_kHz, rxSweepStep_kHz, rxRange_kHz, minPointCount),
                IsSweepValid(TransmitterID.Tx2, product, frequencyResolution_kHz, tx1Range_kHz.Start, tx2Range_kHz, rxSweepStep_kHz, rxRange_kHz, minPointCount),
            };
            // Determine product validity
            bool gotValid = false;
            // Starts true and is cleared by any NotEnoughPoints result, so RxRangeError is
            // reported only when all four sweeps had no receive overlap.
            bool gotRxRangeError = true;
            Range crossRange = null;
            foreach (var s in sweeps)
            {
                if (s.Item1 == SweepValidity.Valid)
                {
                    gotValid = true;
                    if (crossRange == null)
                        crossRange = s.Item2;
                    else
                    {
                        // The first valid range is widened in place to the lowest start and
                        // highest end, so 100–200 and 150–300 give 100–300. Any gap between ranges
                        // is not represented.
                        crossRange.Start = Math.Min(crossRange.Start, s.Item2.Start);
                        crossRange.End = Math.Max(crossRange.End, s.Item2.End);
                    }
                }
                else if (s.Item1 != SweepValidity.RxRangeError)
                {
                    gotRxRangeError = false;
                }
            }

            // Return the validity
            if (gotValid)
                return (SweepValidity.Valid, crossRange);
            // With no valid sweep, RxRangeError needs every sweep to lack overlap. Otherwise at
            // least one sweep overlapped but had too few points.
            if (gotRxRangeError)
                return (SweepValidity.RxRangeError, null);
            else
                return (SweepValidity.NotEnoughPoints, null);
        }

        /// <summary>
        /// The Measurement always uses Port1 for both front ports and Switch1, and only the sweep's
        /// RxRange_kHz is read back.
        /// </summary>
        public static (SweepValidity, Range) IsSweepValid(TransmitterID txSweepID, Product product, double frequencyResolution_kHz, double txFixed_kHz, Range txRange_kHz, double rxStep_kHz, Range rxRange_kHz, int minPointCount)
        {
            var sweep = new PimSweep(
                txSweepID,
                new Measurement(product, FrontPort.Port1, FrontPort.Port1, RxSwitch.Switch1),
                frequencyResolution_kHz,
                txFixed_kHz,
                txRange_kHz,
                rxStep_kHz,
                null);

            // NOTE: the sweep's RxRange_kHz and the passed in rxRange_kHz differ by up to rxStep_kHz
            //       We want to use the intersection range
            double newStart_kHz = Math.Max(sweep.RxRange_kHz.Start, rxRange_kHz.Start);
            double newEnd_kHz = Math.Min(sweep.RxRange_kHz.End, rxRange_kHz.End);

            // No overlap means the sweep's receive frequencies fall entirely outside the allowed
            // receive range.
            if (newStart_kHz > newEnd_kHz) // Invalid range
            {
                return (SweepValidity.RxRangeError, null);
            }

            // Determine the actual number of points given the new start and end
            // Add 1 because we want to count the start and end points
            int newPointCount = (1 + (int)Math.Abs(((newEnd_kHz - newStart_kHz) / rxStep_kHz)));

            // The point count is the whole steps that fit in the overlap, truncated, plus one for
            // the start. An overlap of 1000 to 1250 kHz with a 100 kHz step gives 1 + 2 = 3, and a
            // zero-width overlap still counts 1.
            if (newPointCount < minPointCount)
            {
                return (SweepValidity.NotEnoughPoints, null);
            }

            // The clipped overlap is what IsProductValid merges across the four sweeps.
            return (SweepValidity.Valid, new Range(newStart_kHz, newEnd_kHz));
        }
    }
}
