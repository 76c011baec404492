using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis;

/// <summary>
/// Periodogram estimator settings.
/// </summary>
public class PeriodogramEstimatorSettings
{
    #region MEMBER DATA

    private DataType m_measDataType; // Uncalibrated measurand data type.
    private double m_vf; // Velocity factor.
    private bool m_interpolatePeaks; // Faul peak magnitude interpolation state.
    private double m_zo = 50.0; // Line impedance [ohms].
    private WindowFunction m_window = WindowFunction.CHEBYSHEV; // Window function.
    /// <summary>
    /// The default of 10 is used only when no optimal pad factor has been computed.
    /// </summary>
    private int m_zeroPadFactor = 10; // Zero padding factor.
    private double m_sidelobeSuppression = 40.0; // Sidelobe suppression [dB].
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
    /// Line velocity factor getter/setter.
    /// Valid values:  >0.0 AND <= 1.0.
    /// </summary>
    public double VelocityFactor
    {
        get { return m_vf; }
        set
        {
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
            // Padding of one or more is required, since the FFT length is the input length times
            // this factor.
            if (value <= 0)
                throw new ArgumentException(
                    $"Invalid zero-padding factor ({value}).", 
                    nameof(ZeroPadFactor));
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
            // Values of 1 or below are rejected so the derived minimum pad factor stays at least
            // 1.
            if (value <= 1)
                throw new ArgumentException(
                    $"Number of points per sidelobe must be greater than one ({value}).",
                    nameof(PointsPerSidelobe));
            m_pointsPerSidelobe = value;
        }
    }

    /// <summary>
    /// Fault magnitude interpolation flag.
    /// </summary>
    public bool InterpolatePeaks
    {
        get { return m_interpolatePeaks; }
        set { m_interpolatePeaks = value; }
    }
    #endregion

    #region METHODS

    /// <summary>
    /// Sets the optimum zero pad factor from the sweep frequency step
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
        // Assumes uniform spacing from the first step; a list shorter than two throws from the
        // indexer first.
        SetOptimalZeroPadFactor(freq_kHz.Count, freq_kHz[1] - freq_kHz[0], maxDistStep_m);
    }

    /// <summary>
    /// Sets the optimum zero pad factor from the sweep frequency step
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
    public void SetOptimalZeroPadFactor(int numFreqs, 
        double step_kHz, double maxDistStep_m)
    {
        // The reported parameter name freq_kHz matches the list overload.
        if (numFreqs < 2)
            throw new ArgumentException(
                $"Number of frequencies must be greater than or equal to two ({numFreqs}).",
                "freq_kHz");

        var step_MHz = step_kHz / 1000.0;
        // A zero step would make the distance term divide by zero.
        if (step_MHz <= 0.0)
            throw new ArgumentException(
                $"Frequency vector must be arranged in ascending order ({step_kHz}).",
                nameof(step_kHz));

        if (maxDistStep_m <= 0.0)
            throw new ArgumentException(
                $"Maximum distance step must be greater than zero ({maxDistStep_m}).",
                nameof(maxDistStep_m));

        // Compute the zero-pad factor required to achieve the target distance step.
        var defaultPF = (1 + ((150.0 * m_vf) / (step_MHz * maxDistStep_m))) / numFreqs;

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
