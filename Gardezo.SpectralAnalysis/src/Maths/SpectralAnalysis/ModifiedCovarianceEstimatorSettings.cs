using System.Numerics;
using Gardezo.Lapack;
using Gardezo.Platform;

using static Gardezo.Lapack.ComplexMatrixMath;
using static Gardezo.Platform.ComplexMath;

namespace Gardezo.Maths.SpectralAnalysis;

/// <summary>
/// Modified covariance estimator settings.
/// </summary>
public class ModifiedCovarianceEstimatorSettings
{ 
    #region MEMBER DATA

    /// <summary>
    /// Not validated here, so any DataType value is accepted as set.
    /// </summary>
    private DataType m_measDataType; // Uncalibrated measurand data type.
    /// <summary>
    /// Zero until VelocityFactor is set, and SetOptimalZeroPadFactor reads it directly, so calling
    /// that first yields a pad factor driven only by the sidelobe rule.
    /// </summary>
    private double m_vf; // Velocity factor.
    private int m_filterOrder; // Low pass filter order (number of ord. poly. coeffs.).
    private bool m_saveDebugInfo; // Debug information saving state.
    private bool m_interpolatePeaks; // Faul peak magnitude interpolation state.
    /// <summary>
    /// No check here; the value is stored as given, including values that are not a power of two.
    /// </summary>
    private int m_maxInputLength = 200; // Maximum input length.
    private double m_zo = 50.0; // Line impedance [ohms].
    private double m_sVDThreshold = 0.5; // SVD noise filter threshold.
    /// <summary>
    /// Must stay above zero; the setter rejects zero and negative counts.
    /// </summary>
    private int m_maxFaults = 15; // Maximum number of modeled faults.
    private bool m_sVDNoiseReduction = true; // SVD noise filtering state.
    /// <summary>
    /// Divides the distance-driven pad factor in SetOptimalZeroPadFactor, so the setter keeps it at
    /// 1.0 or more to avoid inflating the result.
    /// </summary>
    private double m_extrapolationFactor = 5.0; // Sweep frequency extrapolation factor.
    private WindowFunction m_window = WindowFunction.CHEBYSHEV; // Window function.
    /// <summary>
    /// Default 5 here differs from the periodogram settings default of 10; SetOptimalZeroPadFactor
    /// overwrites it.
    /// </summary>
    private int m_zeroPadFactor = 5; // Zero padding factor.
    private double m_sidelobeSuppression = 40.0; // Sidelobe suppression [dB].
    /// <summary>
    /// Sets the lower bound of SetOptimalZeroPadFactor as this value minus one, so the default 7
    /// gives a pad factor of at least 6.
    /// </summary>
    private int m_pointsPerSidelobe = 7; // Minimum points per sidelobe.

    #endregion

    #region PROPERTIES

    /// <summary>
    /// Uncalibrated measurement data type getter/setter.
    /// </summary>
    public DataType MeasDataType
    {
        get { return m_measDataType; }
        set { m_measDataType = value; }
    }

    /// <summary>
    /// Maximum input length (power of 2).
    /// </summary>
    public int MaxInputLength
    {
        get { return m_maxInputLength; }
        set { m_maxInputLength = value; }
    }

    /// <summary>
    /// Line velocity factor getter/setter.
    /// Valid values:  >0.0 AND <= 1.0.
    /// </summary>
    public double VelocityFactor
    {
        get { return m_vf; }
        set
        {
            // Zero is excluded because the distance formulas multiply by the velocity factor; a
            // zero would collapse every distance to zero.
            if (value <= 0.0 || value > 1.0)
                throw new ArgumentException(
                    $"Invalid velocity factor ({value}).", nameof(VelocityFactor));
            m_vf = value;
        }
    }

    /// <summary>
    /// Line impedance getter/setter.
    /// Valid values:  >0.0
    /// </summary>
    public double Zo
    {
        get { return m_zo; }
        set
        {
            if (value <= 0.0)
                throw new ArgumentException(
                    $"Invalid system impedance ({value}).", nameof(Zo));
            m_zo = value;
        }
    }

    /// <summary>
    /// SVD noise filter threshold. The threshold level determines 
    /// the starting point (i.e., number of singular values) 
    /// from which the discarding of singular values will be initiated
    /// during the filtering of noise.
    /// Valid values:  >=0.0 AND <= 1.0.
    /// </summary>
    public double SVDThreshold
    {
        get { return m_sVDThreshold; }
        set
        {
            // Both ends are allowed: 0.0 and 1.0 pass, anything outside throws.
            if (value < 0.0 || value > 1.0)
                throw new ArgumentException(
                    $"Invalid SVD threshold ({value}).",
                    nameof(SVDThreshold));
            m_sVDThreshold = value;
        }
    }

    /// <summary>
    /// SVD noise filtering state.
    /// </summary>
    public bool SVDNoiseReduction
    {
        get { return m_sVDNoiseReduction; }
        set { m_sVDNoiseReduction = value; }
    }

    /// <summary>
    /// Maximum allowed number of faults in an SML which can be modeled.
    /// This sets the number of singular values sought in the SVD.
    /// Valid values:  >0 (integer).
    /// </summary>
    public int MaxFaults
    {
        get { return m_maxFaults; }
        set
        {
            if (value <= 0)
                throw new ArgumentException(
                    $"Invalid MaxFaults value ({value}).", nameof(MaxFaults));
            m_maxFaults = value;
        }
    }

    /// <summary>
    /// Low pass predictive filter order (number of polynomial coefficients).
    /// Valid values: >=0 (integer).
    /// </summary>
    public int FilterOrder
    {
        get { return m_filterOrder; }
        set
        {
            // Zero is allowed, unlike MaxFaults and ZeroPadFactor, which require at least one.
            if (value < 0)
                throw new ArgumentException(
                    $"Invalid LP filter order ({value}).", nameof(FilterOrder));
            m_filterOrder = value;
        }
    }

    /// <summary>
    /// Sweep frequency extrapolation factor used when extrapolating
    /// the frequency response to DC prior to FFT computation.
    /// Valid values: >= 1.0.
    /// </summary>
    public double ExtrapolationFactor
    {
        get { return m_extrapolationFactor; }
        set
        {
            if (value < 1.0)
                throw new ArgumentException(
                    $"Invalid extrapolation factor ({value}).",
                    nameof(ExtrapolationFactor));
            m_extrapolationFactor = value;
        }
    }

    /// <summary>
    /// Debug information saving state.
    /// </summary>
    public bool SaveDebugInfo
    {
        get { return m_saveDebugInfo; }
        set { m_saveDebugInfo = value; }
    }

    /// <summary>
    /// Window function used to reduce sidelobes in the periodogram.
    /// </summary>
    public WindowFunction Window
    {
        get { return m_window; }
        set { m_window = value; }
    }

    /// <summary>
    /// Zero padding factor (i.e., fraction of input/output data)
    /// which is appended to sweep before periodogram
    /// to improve range resolution. Units = none.
    /// </summary>
    public int ZeroPadFactor
    {
        get { return m_zeroPadFactor; }
        set
        {
            if (value <= 0)
                throw new ArgumentException(
                    $"Invalid zero-padding factor ({value}).", nameof(ZeroPadFactor));
            m_zeroPadFactor = value;
        }
    }

    /// <summary>
    /// Suppression level in dB below peak of sidelobes (offset) 
    /// in spectrum resulting from the use of a Window.
    /// </summary>
    public double SidelobeSuppression
    {
        get { return m_sidelobeSuppression; }
        set
        {
            if (value <= 0)
                throw new ArgumentException(
                    $"Sidelobe suppression factor must be greater than zero ({value}).",
                    nameof(SidelobeSuppression));
            m_sidelobeSuppression = value;
        }
    }

    /// <summary>
    /// Minimum allowed number of points per sidelobe (offset) in spectrum
    /// resulting from the use of a Window.
    /// </summary>
    public int PointsPerSidelobe
    {
        get { return m_pointsPerSidelobe; }
        set
        {
            // Must be at least 2 so the derived minimum pad factor (this value minus one) is at
            // least 1.
            if (value <= 1)
                throw new ArgumentException(
                    $"Number of points per sidelobe must be greater than one ({value}).",
                    nameof(PointsPerSidelobe));
            m_pointsPerSidelobe = value;
        }
    }

    /// <summary>
    /// Spikelet interpolation flag.
    /// </summary>
    public bool InterpolatePeaks
    {
        get { return m_interpolatePeaks; }
        set { m_interpolatePeaks = value; }
    }
    #endregion

    #region METHODS

    /// <summary>
    /// Sets the optimum zero pad factor from the sweep extrapolation factor
    /// and the minimum allowable points per sidelobe after windowing.
    /// This method assumes that System.Double values passed in the freq_kHz
    /// collection are sorted in ascending order of frequency.
    /// </summary>
    /// <param name="freq_kHz">Input frequencies [kHz].</param>
    /// <param name="maxDistStep_m">Maximum distance step [m] where singularities are expected
    /// to exist. If the specified distance step of interest is larger than normally 
    /// possible, the computed pad factor will ensure sufficient distance sample density.
    /// If the value of maxDist_m is sufficiently small, the computed pad factor
    /// will be preserved to ensure a normal sample density.</param>
    public void SetOptimalZeroPadFactor(IList<double> freq_kHz, 
        double maxDistStep_m)
    {
        // Reads only the first two entries to get the step, so a uniform sweep is assumed; fewer
        // than two entries throws from the indexer before the count check in the overload runs.
        SetOptimalZeroPadFactor(freq_kHz.Count, freq_kHz[1] - freq_kHz[0], maxDistStep_m);
    }

    /// <summary>
    /// Sets the optimum zero pad factor from the sweep extrapolation factor
    /// and the minimum allowable points per sidelobe after windowing.
    /// This method assumes that the input frequencies
    /// are sorted in ascending order of frequency.
    /// </summary>
    /// <param name="numFreqs">Number of input frequency samples [n].</param>
    /// <param name="step_kHz">Frequency step size [kHz].</param>
    /// <param name="maxDistStep_m">Maximum distance step [m] where singularities are expected
    /// to exist. If the specified distance step of interest is larger than normally 
    /// possible, the computed pad factor will ensure sufficient distance sample density.
    /// If the value of maxDist_m is sufficiently small, the computed pad factor
    /// will be preserved to ensure a normal sample density.</param>
    public void SetOptimalZeroPadFactor(int numFreqs, double step_kHz,
        double maxDistStep_m)
    {
        // The parameter name reported is freq_kHz, matching the list overload that forwards here.
        if (numFreqs < 2)
            throw new ArgumentException(
                $"Number of frequencies must be greater than or equal to two ({numFreqs}).",
                "freq_kHz");

        var step_MHz = step_kHz / 1000.0;
        // A zero or negative step is rejected because it would make the distance term below divide
        // by zero or go negative.
        if (step_MHz <= 0.0)
            throw new ArgumentException(
                $"Frequency vector must be arranged in ascending order ({step_kHz}).",
                nameof(step_kHz));

        if (maxDistStep_m <= 0.0)
            throw new ArgumentException(
                $"Maximum distance step must be greater than zero ({maxDistStep_m}).",
                nameof(maxDistStep_m));

        // Compute the zero-pad factor required to achieve the target distance step.
        var defaultPF = ((1 + ((150.0 * m_vf) / (step_MHz * maxDistStep_m))) / numFreqs) 
            / m_extrapolationFactor;

        // Compute the minimum zero-pad factor required to maintain the minimum
        // specified number of points per window sidelobe.
        var minPointsPadFactor = m_pointsPerSidelobe - 1;

        // Ensure that the return value of this method is the larger
        // of the minimum allowed zero-pad factor computed from both
        // the distance sampling constraints and the SML window lobe constraints.
        m_zeroPadFactor = Math.Max((int)Math.Ceiling(defaultPF), minPointsPadFactor);
    }
    #endregion
}
