using Gardezo.Platform.Pim;
using Gardezo.Lapack;


namespace Gardezo.Maths.SpectralAnalysis;

/// <summary>
/// Type containing periodogram estimator results.
/// </summary>
public class PeriodogramEstimatorResults : EstimatorResults, IEstimatorResults
{
    #region MEMBER DATA

    /// <summary>
    /// Zero padding factor used to increase the range resolution.
    /// </summary>
    private int m_zeroPadFactor;
    #endregion

    #region PROPERTIES

    /// <summary>
    /// Constructs an instance of this type.
    /// </summary>
    /// <param name="numPts">Number of points in periodogram.</param>
    public PeriodogramEstimatorResults(int numPts) : base(numPts) { }

    /// <summary>
    /// Zero padding factor used to increase the range resolution get/internal set.
    /// </summary>
    public int ZeroPadFactor
    {
        get
        {
            // Reading this before any results exist throws instead of returning the default 0.
            if (NumPts == 0) throw new SpectralAnalysisException(
                $"{nameof(PeriodogramEstimatorResults)} class:  No results available.");
            return m_zeroPadFactor;
        }

        internal set
        {
            // Rejects zero or negative values, matching the settings-side rule.
            if (value <= 0) 
                throw new ArgumentException(
                    "FourierEstimatorResults class: Zero pad factor must be greater than zero.",
                    nameof(m_zeroPadFactor));
            m_zeroPadFactor = value;
        }
    }
    #endregion
}
