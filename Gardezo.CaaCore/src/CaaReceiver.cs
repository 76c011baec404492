/*
 * Defines the receiver settings a device must expose as asynchronous kHz getters and setters, plus
 * static routines that derive IF filter characteristics from a frequency sweep around a given
 * centre frequency. CalculateIFFilterOffset fits a polynomial to the normalised top of the raw
 * response and returns the position of its peak. CalculateIFBandwidth integrates the calibrated
 * linear power within 20 dB of the centre using Simpson's rule. CalculateHPBW finds the two -3 dB
 * crossings and returns their spacing.
 */
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCommon;
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gardezo.CaaCore
{
    public abstract class CaaReceiver
    {
        public abstract Task<double> GetFrequencyAsync_kHz();
        public abstract Task SetFrequencyAsync_kHz(double value);
        public abstract Task<LoInjectionSide> GetLoInjectionSideAsync(LocalOscillator localOsc);
        public abstract Task SetLoInjectionSideAsync(LocalOscillator localOsc, LoInjectionSide loInjectionSide);
        public abstract Task<float> GetIFFilterOffsetAsync_kHz();
        public abstract Task SetIFFilterOffsetAsync_kHz(float value);
        public abstract Task<float> GetIFBandwidthAsync_kHz();
        public abstract Task SetIFBandwidthAsync_kHz(float value);
        public abstract Task<float> GetHalfPowerBandwidthAsync_kHz();
        public abstract Task SetHalfPowerBandwidthAsync_kHz(float value);
        public abstract Task<DateTime> GetBandwidthCalDateAsync();
        public abstract Task SetBandwidthCalDateAsync(DateTime value);
        public abstract event EventHandler BandwidthCalDateChanged;

        #region Calculation Methods
        /// <summary>
        /// The fraction of peak raw power a point must reach to count as part of the filter
        /// passband.
        /// </summary>
        private const double NoiseCutoff = 0.5;
        private const int MinimumPoints = 10;

        public static double CalculateIFFilterOffset(SweepData sweepData, double freq_kHz)
        {
            var fitData = new LeastSquaresPolyFit();

            // Raw values are divided by this maximum, so the peak point has a rejection of exactly
            // 1 and always passes the cutoff.
            double MaxPowerValue = sweepData.RawValues.Max(element => element[0]);

            // Compute offset from center & apply threshold cutoff to identify Fitted Rolloff Data
            LeastSquaresPolyFit.FilterRejection[] initialFilterRolloffData = new LeastSquaresPolyFit.FilterRejection[sweepData.Frequencies_kHz.Count];
            for (int n = 0; n < sweepData.Frequencies_kHz.Count; n++)
            {
                initialFilterRolloffData[n].FreqOffset_kHz = sweepData.Frequencies_kHz[n] - freq_kHz;
                initialFilterRolloffData[n].Rejection = sweepData.RawValues[n][0] / MaxPowerValue;
            }

            // idxStart ends at the first point at or above the cutoff and idxStop at the last one;
            // points below the cutoff between them are still kept.
            int idxStart = -1, idxStop = initialFilterRolloffData.Length;
            for (int n = 0; n < initialFilterRolloffData.Length; n++)
            {
                if ((initialFilterRolloffData[n].Rejection >= NoiseCutoff) && (idxStart == -1))
                {
                    idxStart = n;
                }
                if (initialFilterRolloffData[n].Rejection >= NoiseCutoff)
                {
                    idxStop = n;
                }
            }

            // Widens the window by up to two points on each side so the fit includes some rolloff.
            // A first qualifying point at index 0 throws. For example, with 20 points qualifying
            // from index 5 to 12, the window becomes 3 to 14, which is 12 points.
            if (idxStart >= 2)
            {
                idxStart -= 2;
            }
            else if (idxStart >= 1)
            {
                idxStart -= 1;
            }
            else
            {
                throw new ArgumentException("Unable to characterise IF filter frequency response. Try increasing LO sweep bandwidth.", "idxStart");
            }

            // The same widening on the high side; a last qualifying point at the final index
            // throws.
            if (idxStop <= (initialFilterRolloffData.Length - 3))
            {
                idxStop += 2;
            }
            else if (idxStop <= (initialFilterRolloffData.Length - 2))
            {
                idxStop += 1;
            }
            else { throw new ArgumentException("Unable to characterise IF filter frequency response. Try increasing LO sweep bandwidth.", "idxStop"); }

            LeastSquaresPolyFit.FilterRejection[] filterRolloffData = new LeastSquaresPolyFit.FilterRejection[(idxStop - idxStart) + 1];
            // Fewer than 10 points after widening throws, even when both edges were found.
            if (filterRolloffData.Length < MinimumPoints)
            {
                throw new ArgumentException("Insufficient points for accurate calculation.");
            }

            int index = 0;
            for (int n = idxStart; n <= idxStop; n++)
            {
                filterRolloffData[index] = initialFilterRolloffData[n];
                index++;
            }

            // The fitted points are frequency offsets from freq_kHz, so the value returned below
            // is also an offset in kHz.
            double[] poly = fitData.CalculateLeastSquaresPolyFit(filterRolloffData);

            // IF Filter Center Frequency is offset by Xmax
            return -poly[1] / (2 * poly[2]);
        }

        public static bool IsOdd(int value) { return value % 2 != 0; }

        public static double CalculateIFBandwidth(SweepData sweepData, double freq_kHz)
        {
            double PeakdBm = sweepData.CalibratedValues.Max(element => element[0]);
            double Center_dBm = 0;
            // The reference level is the calibrated value at the point whose frequency equals
            // freq_kHz exactly; if no point matches, the reference stays 0 dBm.
            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++) { if (sweepData.Frequencies_kHz[i] == freq_kHz) { Center_dBm = sweepData.CalibratedValues[i][0]; } }

            Dictionary<double, double> Offset_dB = new Dictionary<double, double>();
            Dictionary<double, double> Offsetmw = new Dictionary<double, double>();
            for (int n = 0; n < sweepData.Frequencies_kHz.Count; n++)
            {
                double Power_dB = sweepData.CalibratedValues[n][0] - Center_dBm;
                // Converts the relative dB level to a linear power ratio, so -3 dB becomes about
                // 0.5 and -20 dB becomes 0.01.
                double Power_mW = Math.Pow(10, Power_dB / 10);
                double freqOffset = sweepData.Frequencies_kHz[n] - freq_kHz;
                // Only points at most 20 dB below the reference are integrated. Both maps are
                // keyed by frequency offset, so two points with the same offset make Add throw.
                if (Power_dB >= -20)
                {
                    Offset_dB.Add(freqOffset, Power_dB);
                    Offsetmw.Add(freqOffset, Power_mW);
                }
            }

            // If even, drop the smaller end point from count
            if (!IsOdd(Offsetmw.Count)) { if (Offsetmw.First().Value < Offsetmw.Last().Value) { Offsetmw.Remove(Offsetmw.First().Key); } else { Offsetmw.Remove(Offsetmw.Last().Key); } };

            // Simpson's Rule over the linear power values
            int maxPoints = (Offsetmw.Count - 1) / 2;
            double Sum = 0;
            for (int i = 1; i <= maxPoints; i++) { Sum += Offsetmw.Values.ElementAt(2 * i - 2) + 4 * Offsetmw.Values.ElementAt(2 * i - 1) + Offsetmw.Values.ElementAt(2 * i); }
            Sum = (1.0 / 3) * Sum;

            return Sum;
        }

        public static double CalculateHPBW(SweepData sweepData, double freq_kHz)
        {
            // The split index is Count / 2 with integer division; for 21 points it is 10, so
            // indices 0 to 9 form the lower half and 10 to 20 the upper half.
            int FrequencyCentreIndex = (int)(Math.Round((double)(sweepData.CalibratedValues.Count / 2), 0));
            double CentrePower = 0;
            for (int i = 0; i < sweepData.Frequencies_kHz.Count; i++) { if (sweepData.Frequencies_kHz[i] == freq_kHz) { CentrePower = sweepData.CalibratedValues[i][0]; } }

            Dictionary<double, double> lowerHalf_dB = new Dictionary<double, double>();
            Dictionary<double, double> upperHalf_dB = new Dictionary<double, double>();
            for (int n = 0; n < sweepData.Frequencies_kHz.Count; n++)
            {
                double Power_dB = sweepData.CalibratedValues[n][0] - CentrePower;
                if (n < FrequencyCentreIndex) { lowerHalf_dB.Add(sweepData.Frequencies_kHz[n], Power_dB); } else { upperHalf_dB.Add(sweepData.Frequencies_kHz[n], Power_dB); }
            }

            // -3.0103 dB is 10·log10(0.5), the half-power level. The upper half is reversed so
            // both lists run from the outer edge toward the centre.
            double NegativeTarget = ComplexMath.Interpolate(-3.0103, lowerHalf_dB.Values.ToList(), lowerHalf_dB.Keys.ToList());
            double PositiveTarget = ComplexMath.Interpolate(-3.0103, upperHalf_dB.Values.Reverse().ToList(), upperHalf_dB.Keys.Reverse().ToList());
            // The result is the span in kHz between the upper and lower half-power frequencies.
            return PositiveTarget - NegativeTarget;
        }
        #endregion
    }
}
