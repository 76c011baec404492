/*
 * Read-only estimator results: fault distance and magnitude, point and peak maps, and peaks for a
 * log-magnitude limit line.
 */
using System.Collections.Generic;

namespace Gardezo.Platform.Pim;

public interface IEstimatorResults
{
	double DistanceToFault_m { get; }
	double MagnitudeOfFault_logMag { get; }
	Dictionary<double, double> Points { get; }
	Dictionary<double, double> Peaks { get; }
	Dictionary<double, double> GetPeaks(double limitLine_logMag);
}
