/*
 * Result contract for PIM fault-distance estimators: fault distance and magnitude, point and peak
 * maps, a limit-filtered peak query, and the estimator kinds.
 */
using System.Collections.Generic;

namespace Mirotix.Platform.PIM
{
  public interface IEstimatorResults
  {
    double DistanceToFault_m { get; }
    double MagnitudeOfFault_logMag { get; }

    Dictionary<double, double> Points { get; }
    Dictionary<double, double> Peaks { get; }

    Dictionary<double, double> GetPeaks(double limitLine_logMag);
  }

  public enum EstimatorResultsType
  {
    Periodogram,
    Prony,
    ModifiedCovariance
  }
}
