/*
 * Turns a list of RTF sweep points into two distance profiles keyed by distance and cut at the
 * requested range: one from a modified covariance estimator and one from a periodogram estimator.
 * The PIM path passes frequency, primary power and phase as separate lists. The return loss path
 * first turns each point's RefCo magnitude and phase into one complex value. In both paths a
 * modified covariance failure is logged and leaves that profile null, while a periodogram failure
 * is logged and rethrown, so a returned tuple always carries a periodogram but may lack the
 * covariance profile.
 */
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform.Pim;
using NLog;

namespace Gardezo.Maths.SpectralAnalysis
{
    public static class DistanceCalculator
    {
        private static readonly Logger _logger = LogManager.GetLogger("DistanceCalculator");
        /// <summary>
        /// Passed with the frequency list to SetOptimalZeroPadFactor in all four estimator setups,
        /// so changing it changes the zero padding of both profiles in both paths.
        /// </summary>
        private const double RTF_MAX_DIST_STEP = 0.2;

        public static (SortedList<double, double> periodogram, SortedList<double, double> modifiedCovariance) CalculatePimDistanceResults(List<RtfSweepPoint> rtfSweepPoints, double range_m, double velocityFactor = 0.82)
        {
            // Only the PIM path rejects a null or empty sweep up front.
            if (rtfSweepPoints == null || rtfSweepPoints.Count == 0) {
                throw new ArgumentException("RtfSweepPoints cannot be null or empty.", nameof(rtfSweepPoints));
			}
            SortedList<double, double>? periodogram = null;
            SortedList<double, double>? modifiedCovariance = null;

			List<double> freq = rtfSweepPoints.Select(p => p.Frequency_kHz).ToList();
			List<double> magnitude = rtfSweepPoints.Select(p => p.PrimaryPower_dBm).ToList();
			List<double> phase = rtfSweepPoints.Select(p => p.Phase_deg).ToList();

			// Modified Covariance Estimator
			try
			{
				var rtfMethod = new ModifiedCovarianceEstimator(DataType.PIM, velocityFactor);
				// Zero padding is chosen from the swept frequencies before GetRangeProfile runs,
				// so this call has to come first.
				rtfMethod.Settings.SetOptimalZeroPadFactor(freq, RTF_MAX_DIST_STEP);
				var mcer = rtfMethod.GetRangeProfile(freq, magnitude, phase);

				modifiedCovariance = new SortedList<double, double>(mcer.Points.Count);
				// NOTE: Trim profile to range user has selected
				foreach (var point in mcer.Points)
				{
					// Keeps distances up to and including range_m: with range_m = 30, a point at
					// 30.0 is kept and one at 30.1 is dropped. SortedList orders the kept points
					// by distance.
					if (point.Key <= range_m)
					{
						modifiedCovariance.Add(point.Key, point.Value);
					}
				}
			}
			catch (Exception mcex)
			{
				_logger.Error(mcex, "ModifiedCovariance Exception: " + mcex.Message);
			}

			// Periodogram
			try
			{
				var rtfMethod = new PeriodogramEstimator(DataType.PIM, velocityFactor)
                {
					         Settings = { MeasDataType = DataType.PIM }
				};

				rtfMethod.Settings.SetOptimalZeroPadFactor(freq, RTF_MAX_DIST_STEP);
				var per = rtfMethod.GetRangeProfile(freq, magnitude, phase);
				periodogram = new SortedList<double, double>(per.Points.Count);

				// NOTE: Trim profile to range user has selected
				foreach (var point in per.Points)
				{
					if (point.Key <= range_m)
					{
						periodogram.Add(point.Key, point.Value);
					}
				}
			}
			catch (Exception pex)
			{
				_logger.Error(pex, "Periodogram Exception: " + pex.Message);
				throw;
			}

			return (periodogram, modifiedCovariance);
		}

		public static (SortedList<double, double> periodogram, SortedList<double, double> modifiedCovariance) CalculateRlDistanceResults(List<RtfSweepPoint> rtfSweepPoints, double range_m, double velocityFactor = 0.82)
		{
            SortedList<double, double>? periodogram = null;
            SortedList<double, double>? modifiedCovariance = null;

			List<double> freqpts = rtfSweepPoints.Select(p => p.Frequency_kHz).ToList();
            // Each point's RefCo magnitude in dB and its phase become one complex reflection
            // value, so these estimators take a single complex list instead of separate magnitude
            // and phase lists.
            var rl = rtfSweepPoints.Select(p => EstimatorUtils.ToComplexRL(p.RefCoMagnitude_dB, p.RefCoPhase_deg)).ToList();

			#region Modified Covariance Estimator
			try
			{
				var rtfMethod = new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, velocityFactor);
				rtfMethod.Settings.SetOptimalZeroPadFactor(freqpts, RTF_MAX_DIST_STEP);
				var mcer = rtfMethod.GetRangeProfile(freqpts, rl);

				modifiedCovariance = new SortedList<double, double>(mcer.Points.Count);
				// NOTE:  Trim profile to range user has selected
				foreach (var point in mcer.Points)
				{
					if (point.Key <= range_m)
					{
						modifiedCovariance.Add(point.Key, point.Value);
					}
				}
			}
			catch (Exception mcex)
			{
				_logger.Error(mcex, "ModifiedCovariance Exception: " + mcex.Message);
			}
			#endregion
			#region Periodogram
			try
			{
				var rtfMethod = new PeriodogramEstimator(DataType.RETURN_LOSS, velocityFactor);
				rtfMethod.Settings.SetOptimalZeroPadFactor(freqpts, RTF_MAX_DIST_STEP);
				var per = rtfMethod.GetRangeProfile(freqpts, rl);
				periodogram = new SortedList<double, double>(per.Points.Count);

				// NOTE: Trim profile to range user has selected
				foreach (var point in per.Points)
				{
					if (point.Key <= range_m)
					{
						periodogram.Add(point.Key, point.Value);
					}
				}
			}
			catch (Exception pex)
			{
				_logger.Error(pex, "Periodogram Exception: " + pex.Message);
				throw;
			}
			#endregion

			return (periodogram, modifiedCovariance);
		}
    }
}
