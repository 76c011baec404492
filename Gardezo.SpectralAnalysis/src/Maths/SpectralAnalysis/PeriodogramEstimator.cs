using System.Numerics;
using Gardezo.Lapack;
using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis;

/// <summary>
/// Type that estimates a range profile containing faults on a transmission line
/// from either a Return Loss (RL) or Scattering (S11) frequency response
/// using Fourier or periodogram analysis.
/// </summary>
public class PeriodogramEstimator
{
    #region MEMBER DATA

    /// <summary>
    /// Fourier analysis estimator settings.
    /// </summary>
    public PeriodogramEstimatorSettings Settings;

    /// <summary>
    /// Fourier analysis results.
    /// </summary>
    public PeriodogramEstimatorResults Results;
    #endregion

    #region METHODS

    /// <summary>
    /// Constructs an instance of this type.
    /// This constructor copies the input parameters and sets the remaining parameters
    /// in this.Settings to their default values. References:  Line Testing
    /// Handbook, Volume 4 and LEXLive SR Spectral Analysis Theory.
    /// </summary>
    /// <param name="dataType">Uncalibrated measurand data type.</param>
    /// <param name="velocityFactor">Line velocity factor.</param>
    public PeriodogramEstimator(DataType dataType, double velocityFactor)
    {
        // Results starts empty with zero points, so reading ZeroPadFactor before a GetRangeProfile
        // call throws.
        Settings = new();
        Results = new(0);

        // Set required member data with public methods.
        Settings.MeasDataType = dataType;
        // Set through the property so an out-of-range velocity factor throws from the constructor.
        Settings.VelocityFactor = velocityFactor;
    }

    /// <summary>
    /// Constructs an instance of this type.
    /// This constructor copies the input parameters and sets the remaining parameters
    /// in this.Settings to their default values. References:  Line Testing
    /// Handbook, Volume 4 and LEXLive SR Spectral Analysis Theory.
    /// </summary>
    /// <param name="dataType">Uncalibrated measurand data type.</param>
    /// <param name="velocityFactor">Line velocity factor.</param>
    /// <param name="zo">Line impedance [ohms].</param>
    public PeriodogramEstimator(DataType dataType, double velocityFactor, double zo)
    {
        Settings = new();
        Results = new(0);

        // Set required member data with public methods.
        Settings.MeasDataType = dataType;
        Settings.VelocityFactor = velocityFactor;
        Settings.Zo = zo;
    }

    /// <summary>
    /// Constructs an instance of this type.
    /// This constructor copies the input parameters and sets the remaining parameters
    /// in this.Settings to their default values. References:  Line Testing
    /// Handbook, Volume 4 and LEXLive SR Spectral Analysis Theory.
    /// </summary>
    /// <param name="dataType">Uncalibrated measurand data type.</param>
    /// <param name="velocityFactor">Line velocity factor.</param>
    /// <param name="zo">Line impedance [ohms].</param>
    /// <param name="window">Window function.</param>
    /// <param name="padFactor">Zero pad factor.</param>
    public PeriodogramEstimator(DataType dataType, double velocityFactor, double zo,
        WindowFunction window, int padFactor)
    {
        Settings = new();
        Results = new(0);

        // Set class member data with public methods.
        Settings.MeasDataType = dataType;
        Settings.VelocityFactor = velocityFactor;
        Settings.Zo = zo;
        Settings.Window = window;
        // Goes through the setter, so a pad factor of zero or less throws here.
        Settings.ZeroPadFactor = padFactor;
    }

    /// <summary>
    /// This method performs a Fourier transform on the input vector.
    /// If the Window is set to a valid window function, the computed periodogram
    /// will contain a gain offset relative to an identical sweep without
    /// windowing. This offset is corrected in ExtractPeriodogramPeaks().
    /// </summary>
    /// <param name="data">Data to be transformed; must contain 2 or more points. 
    /// The data keys (frequency) are expected to be sorted in increasing order.</param>
    /// <param name="maxDist_m">Maximum distance [m] at which results will be returned.</param>
    /// <returns>Fourier transform results.</returns>
    public PeriodogramEstimatorResults GetRangeProfile(
        SortedDictionary<double, ComplexNumber> data, double? maxDist_m = null)
    {
        // Populate lists used in RangeProfile() method.
        List<double> freq = new(data.Keys);
        // Dictionary order gives ascending frequency, which the private overload requires.
        Lapack.ComplexMatrix vCplx = new(data.Values);

        return GetRangeProfile(freq, vCplx, maxDist_m);
    }

    /// <summary>
    /// This method performs a Fourier transform on the input vector.
    /// If the Window is set to a valid window function, the computed periodogram
    /// will contain a gain offset relative to an identical sweep without windowing.
    /// This offset is corrected in ExtractPeriodogramPeaks().
    /// </summary>
    /// <param name="freq_kHz">Frequencies corresponding to input data in inputVector
    /// [kHz]; must contain 2 or more points.  The frequency data must be
    /// arranged in ascending order.</param>
    /// <param name="logMag">Magnitudes corresponding to input data in inputVector
    /// [dB]; must contain 2 or more points.</param>
    /// <param name="phase_deg">Phases corresponding to input data in inputVector
    /// [degrees]; must contain 2 or more points.</param>
    /// <param name="maxDist_m">Maximum distance [m] at which results will be returned.</param>
    /// <returns>Range profile containing peaks from Fourier transform analysis.</returns>
    public PeriodogramEstimatorResults GetRangeProfile(
        IList<double> freq_kHz, IList<double> logMag,
        IList<double> phase_deg, double? maxDist_m = null)
    {
        // All three lists must match in length; the conversion loop indexes them in lockstep.
        if ((freq_kHz.Count != logMag.Count) ||
            (freq_kHz.Count != phase_deg.Count))
            throw new ArgumentException("Input arrays are of unequal length.");

        // Create complex matrix from inoput data.
        Lapack.ComplexMatrix vCplx = new(freq_kHz.Count, 1);
        // Each dB/degree pair is converted using the current MeasDataType and Zo, so those
        // settings must be final before this call.
        for (int idx = 0; idx < freq_kHz.Count; idx++)
            vCplx[idx, 0] = EstimatorUtils.ToComplex(
                Settings.MeasDataType, Settings.Zo, logMag[idx], phase_deg[idx]);

        return GetRangeProfile(freq_kHz, vCplx, maxDist_m);
    }

    /// <summary>
    /// This method performs a Fourier transform on the input vector.
    /// If the Window is set to a valid window function, the computed periodogram
    /// will contain a gain offset relative to an identical sweep without windowing.
    /// This offset is corrected in ExtractPeriodogramPeaks().
    /// </summary>
    /// <param name="freq_kHz">Frequencies corresponding to input data in inputVector
    /// [kHz]; must contain 2 or more points. The frequency data must be
    /// arranged in ascending order.</param>
    /// <param name="vCplx">RL complex data; must contain 2 or more points.</param>
    /// <param name="maxDist_m">Maximum distance [m] at which results will be returned.</param>
    /// <returns>Range profile containing peaks from Fourier transform analysis.</returns>
    public PeriodogramEstimatorResults GetRangeProfile(
        IList<double> freq_kHz, IList<ComplexNumber> vCplx, double? maxDist_m = null)
    {
        if (freq_kHz.Count != vCplx.Count)
            throw new ArgumentException("Input arrays are of unequal length.");

        return GetRangeProfile(freq_kHz, new Lapack.ComplexMatrix(
            vCplx), maxDist_m);
    }

    /// <summary>
    /// This method performs a Fourier transform on the input vector.
    /// If a window function is set in the settings class, the computed periodogram
    /// will contain a gain offset relative to an identical sweep without windowing.
    /// This offset is corrected in ExtractPeriodogramPeaks().
    /// </summary>
    /// <param name="freq_kHz">Sweep frequencies [kHz] in ascending order.</param>
    /// <param name="inputSequence">Input vector to FFT.  Must contain 2 or more points.</param>
    /// <param name="maxDist_m">Maximum distance [m] at which results will be returned.</param>
    private PeriodogramEstimatorResults GetRangeProfile(IList<double> freq_kHz, 
        Lapack.ComplexMatrix inputSequence, double? maxDist_m)
    {
        Lapack.ComplexMatrix? outputData;   
        int spectrumLength, zeroPadFactor;

        // At least two points are needed so the bandwidth below is nonzero.
        if (freq_kHz.Count < 2)
            throw new ArgumentException(
                "Insufficient number of points in sweep.  Minimum permissible number of points is 2.");

        // Compute the propagating sweep bandwidth.  Since there is (should be) no conversion
        // of the input freq_kHz parameters to a modifified frequency plan, the first
        // freq_kHz element should represent the propagating minimum measurement frequency.
        var numPts = freq_kHz.Count;
        // Only the first and last frequencies are used, so the spacing is assumed uniform. The
        // result is in MHz, since kHz / 1000 is MHz.
        var bandwidth_MHz = (freq_kHz[freq_kHz.Count - 1] - freq_kHz[0]) / 1000.0;

        // Equal or descending end frequencies are rejected here; interior ordering is not checked.
        if (bandwidth_MHz <= 0.0)
            throw new ArgumentException(
                "Input arrays must be arranged in increasing order of frequency.");

        // The returned periodogram will need to be normalized in accordance
        // with the window used for spectrum estimation.
        switch (Settings.Window)
        {
            case WindowFunction.HAMMING:
                Hamming(inputSequence);
                break;

            case WindowFunction.HANN:
                Hann(inputSequence);
                break;

            case WindowFunction.BLACKMAN:
                Blackman(inputSequence);
                break;

            case WindowFunction.CHEBYSHEV:
                Chebyshev(inputSequence);
                break;

            case WindowFunction.NONE:
            case WindowFunction.RECTANGULAR:
                break;

            default:
                throw new SpectralAnalysisException(
                    $"{nameof(PeriodogramEstimator)}:  Unknown window function.");
        }

        // NONE disables zero padding as well, while RECTANGULAR still pads with the configured
        // factor.
        if (Settings.Window == WindowFunction.NONE)
        {
            zeroPadFactor = 1;
        }
        else
        {
            zeroPadFactor = Settings.ZeroPadFactor;
        }

        // Compute the periodogram of the input sweep.
        outputData = ComplexMatrixMath.FFT(inputSequence, zeroPadFactor,
            ComplexMatrixMath.FFTDirection.Inverse);

        // The padded FFT length sets the distance grid, so a larger pad factor gives finer
        // distance steps.
        spectrumLength = outputData.NumRows;
        Results = new(spectrumLength);

        // Copy variables used to produce Results to the Results object
        // for later reference.
        Results.MeasDataType = Settings.MeasDataType;
        Results.Zo = Settings.Zo;
        Results.ZeroPadFactor = zeroPadFactor;
        Results.VelocityFactor = Settings.VelocityFactor;
        // Stores the same MHz value computed above.
        Results.SweepBandwidth_MHz = bandwidth_MHz;

        var peaks = new Dictionary<double, ComplexNumber>(spectrumLength);

        for (int idx = 0; idx < spectrumLength; idx++)
        {
            // Compute the distance relative to the perceived position of the
            // instrument accessport.
            double distance = Convert.ToDouble(idx) * (150.0 *
                Settings.VelocityFactor / bandwidth_MHz) * Convert.ToDouble(numPts - 1) /
                Convert.ToDouble(spectrumLength);

            // Keys are unique because distance rises strictly with idx.
            peaks[distance] = outputData[idx, 0];

            // The first bin at or past maxDist_m is kept before stopping, so the profile ends just
            // beyond the limit.
            if (maxDist_m != null && distance >= maxDist_m) break;
        }

        Results.ComplexPoints = peaks;

        // Must run after ComplexPoints is assigned, because it reads Results.Points.
        ExtractPeriodogramPeaks();

        return Results;
    }

    /// <summary>
    /// Applies the Hamming window recursively to the input sequence.
    /// Ref: Line Testing Handbook, Volume 4/page 24.
    /// </summary>
    /// <param name="Data">Data to be windowed.</param>
    private void Hamming(Lapack.ComplexMatrix Data)
    {
        var numPts = Data.NumRows;

        // Dividing by 0.54 scales the window so its centre coefficient is the raw peak over 0.54,
        // keeping the mean gain near one.
        for (int idx = 0; idx < numPts; idx++)
            Data[idx, 0] *= ((0.54 - (0.46 * Math.Cos((2 * Math.PI * Convert.
                ToDouble(idx)) / Convert.ToDouble(numPts - 1))))) / 0.54;
    }

    /// <summary>
    /// Applies the Hann window recursively to the input sequence.
    /// Ref: Line Testing Handbook, Volume 4/page 24.
    /// </summary>
    /// <param name="Data">Data to be windowed.</param>
    private void Hann(Lapack.ComplexMatrix Data)
    {
        var numPts = Data.NumRows;

        // Normalized by 0.5; the end samples become zero.
        for (int idx = 0; idx < numPts; idx++)
            Data[idx, 0] *= ((0.5 - (0.5 * Math.Cos((2 * Math.PI * Convert.ToDouble(idx)) /
                Convert.ToDouble(numPts - 1))))) / 0.5;
    }

    /// <summary>
    /// Applies the Blackman window recursively to the input sequence.
    /// Ref: Line Testing Handbook, Volume 4/page 24.
    /// </summary>
    /// <param name="Data">Data to be windowed.</param>
    private void Blackman(Lapack.ComplexMatrix Data)
    {
        var numPts = Data.NumRows;

        // Normalized by 0.42, the Blackman constant term.
        for (int idx = 0; idx < numPts; idx++)
            Data[idx, 0] *= ((0.42 - (0.5 * Math.Cos((2 * Math.PI * Convert.ToDouble(idx)) /
                Convert.ToDouble(numPts - 1))) + (0.08 * Math.Cos(
                    (4 * Math.PI * Convert.ToDouble(idx)) / Convert.ToDouble(numPts - 1))))) / 0.42;
    }

    /// <summary>
    /// Applies the Dolph-Chebyshev window recursively to the input sequence.
    /// Ref: Ayman F. Abdel-Moamen, Modified Windows formula for CW Circular Synthetic Array
    /// Radar Imaging Reconstruction, IJCSI International Journal of Computer Science Issues,
    /// Vol. 9, Issue 1, No 1, January 2012.
    /// Ref: Line Testing Handbook, Volume 4/page 24.
    /// </summary>
    /// <param name="Data">Data to be windowed.</param>
    private void Chebyshev(Lapack.ComplexMatrix Data)
    {
        double maximum;
        var numPts = Data.NumRows;
        var n = numPts - 1;
        int numSpikes;
        double r;
        // dB converted to an amplitude exponent: 40 dB gives 10^2 = 100 as the main-lobe to
        // sidelobe ratio.
        double suppression_dB =  Settings.SidelobeSuppression / 20.0;
        // Example: 40 dB with n = 20 gives cosh(acosh(100) / 20) = cosh(5.298 / 20) ≈ 1.035.
        var gamma = Math.Cosh(ComplexMath.ArcCosh(Math.Pow(10, suppression_dB)) / Convert.ToDouble(n));

        double[] x = new double[n];
        for (int idx = 0; idx < n; idx++)
        {
            x[idx] = Math.Abs(gamma * Math.Cos((Math.PI * Convert.ToDouble(idx)) /
                Convert.ToDouble(n)));
        }

        Lapack.ComplexMatrix xCheb = new(n, 1);
        // Above 1 the Chebyshev polynomial is evaluated with cosh/acosh and inside with cos/acos;
        // the alternating sign shifts the transform to centre the window.
        for (int idx = 0; idx < n; idx++)
            xCheb[idx, 0] = (Math.Abs(x[idx]) > 1) ?
                ComplexMath.GetNumber((((Math.Pow(-1.0, Convert.ToDouble(idx)))) *
                Math.Cosh(Convert.ToDouble(n) * ComplexMath.ArcCosh(x[idx]))), 0.0) :
                ComplexMath.GetNumber(((Math.Pow(-1, Convert.ToDouble(idx))) *
                Math.Cos(Convert.ToDouble(n) * Math.Acos(x[idx]))), 0.0);

        // For even lengths the upper half of the sequence is negated to keep the window symmetric.
        if (numPts % 2 == 0)
        {
            numSpikes = (numPts / 2) - 1;
            for (int idx = (numPts - numSpikes) - 1; idx < n; idx++)
                xCheb[idx, 0] *= -1.0;
        }

        // Fourier transform Chebyshev sequence.
        Lapack.ComplexMatrix f = ComplexMatrixMath.FourierMatrix(n, 1,
            ComplexMatrixMath.FFTDirection.Forward) * xCheb;

        // Compute window function by IFFT recursion. Pg 8, Eqn 19/20, Ayman F. Abdel-Moamen.
        double[] wW = new double[numPts];
        for (int idx = 0; idx < n; idx++)
            wW[idx] = f[idx, 0].Real;

        // The first term is halved and mirrored to the last sample so the n + 1 samples are
        // symmetric.
        wW[0] /= 2.0;
        wW[numPts - 1] = wW[0];

        // Limit maximum value of window bins to be 1/4th the value of
        // the second biggest value.
        var maxFactor = 4.0;
        // The search starts at index 1 and skips both ends, because the ends are the values being
        // limited.
        maximum = wW[1];

        for (int idx = 2; idx < numPts - 1; idx++)
        {
            {
                if (wW[idx] > maximum)
                    maximum = wW[idx];
            }
        }

        // Caps the end samples at a quarter of the largest interior value to suppress edge spikes.
        if (wW[0] > (maximum / maxFactor))
        {
            wW[0] = (maximum / maxFactor);
            wW[numPts - 1] = wW[0];
        }

        // Sum of window samples and normalizing.
        r = 0.0;
        // Rescaling so the samples sum to numPts keeps the average window gain at one.
        for (int idx = 0; idx < numPts; idx++)
            r = r + wW[idx];
        for (int idx = 0; idx < numPts; idx++) 
            wW[idx] = ((Convert.ToDouble(numPts) * wW[idx]) / r);

        for (int idx = 0; idx < numPts; idx++)
            Data[idx, 0] *= wW[idx];
    }

   /// <summary>
   /// This method extracts the peaks in a Fourier transform (i.e., range profile).
   /// </summary>
    private void ExtractPeriodogramPeaks()
    {
        int idx1, idx2, k;
        double[] x = new double[Results.NumPts];
        double[] y = new double[Results.NumPts];
        double[] xpos, ypos;

        double a, b, c, f0, f1, r;
        double stepSize_m, upper;

        // Copy results values into double arrays for processing.
        var m = 0;
        // Results.Points is taken to list entries in ascending distance order, matching the
        // distance-keyed ComplexPoints.
        foreach (var item in Results.Points)
        {
            x[m] = item.Key;
            y[m] = item.Value;
            m++;
        }

        // Count total number of peaks in magnitude profile
        // by comparing each value with its direct neighbors.
        k = 0;
        for (int i = 0; i < Results.NumPts; i++)
        {
            // Neighbours wrap around, so the first and last bins are compared with each other and
            // can count as peaks.
            idx1 = (i - 1) < 0 ? Results.NumPts - 1 : (i - 1);
            idx2 = (i + 1) > (Results.NumPts - 1) ? 0 : (i + 1);
            // The >= on the rising side means a flat top counts once, at its last sample.
            if ((y[i] - y[idx1]) >= 0.0 && (y[idx2] - y[i]) < 0.0)
                k++;
        }

        // A profile with no local maximum, such as an all-equal one, throws here instead of
        // returning empty peaks.
        if (k == 0)
            throw new SpectralAnalysisException(
                $"{nameof(PeriodogramEstimator)}:  No peaks found.");

        // Populate peak magnitude and position arrays.
        xpos = new double[k]; ypos = new double[k];

        int idx = 0; int j = 0;
        // This pass must use the same test as the counting loop, otherwise j would overrun the
        // k-length arrays.
        while (idx < Results.NumPts)
        {
            // Find the indices of the points before and after the current point.
            idx1 = (idx - 1) < 0 ? Results.NumPts - 1 : (idx - 1);
            idx2 = (idx + 1) > (Results.NumPts - 1) ? 0 : (idx + 1);
            // Detect fault by comparing the amplitude of the previous and current value
            // and detecting zero-crossovers.
            if ((y[idx] - y[idx1]) >= 0.0 && (y[idx2] - y[idx]) < 0.0)
            {
                if (Settings.InterpolatePeaks)
                {
                    // Compute the step between subsequent complex RL/S11 measurements.
                    stepSize_m = x[1] - x[0];
                    // One step past the last sample is the wrap length for negative interpolated
                    // positions.
                    upper = x[Results.NumPts - 1] + stepSize_m;

                    // Perform interpolation using quadratic function and barycentric coordinates
                    // with respect to magnitude.  References:
                    // PM, Anuja.A., Madhav, K.V., Kulkarni, R.U., Tiwari, J.P., Sharma, A.
                    // Interpolation of Frequency response data.
                    // Tikhonov Regularized Barycentric Interpolation of Frequency Response.
                    // Proceedings of 23rd IEEE Instrumentation and Measurement Technology
                    // Conference (IMTC 2006), pp. 637ESC662, Sorrento, Italy, 24ESC27 April 2006.
                    //
                    // NOTE: Performing interpolation on the amplitude is unstable, so this method
                    // parameterizes the distance magnitude pairs then interpolates on each
                    // parameter separately.
                    var x0 = x[idx] - stepSize_m;
                    var x1 = x[idx];
                    var x2 = x[idx] + stepSize_m;
                    a = y[idx1];
                    b = y[idx];
                    c = y[idx2];
                    // With uniform steps f0 is -1 and f1 is 1, so r is 2 and the parabola is
                    // fitted on the normalized x range -1, 0, 1.
                    f0 = 2 * ((x0 - x1) / (x2 - x0));
                    f1 = 2 * ((x2 - x1) / (x2 - x0));

                    r = f1 * f0 * (f1 - f0);
                    var aa = ((f1 * (b - a)) + (f0 * (c - b))) / r;
                    var bb = ((f1 * f1 * (a - b)) + (f0 * f0 * (b - c))) / r;
                    var cc = b;

                    // The vertex of the fitted parabola; a flat triple gives aa = 0 and a
                    // non-finite position.
                    xpos[j] = -bb / (2.0 * aa);
                    ypos[j] = (aa * Math.Pow(xpos[j], 2)) + (bb * xpos[j]) + cc;
                    // Maps the normalized vertex back to metres: the offset times one step plus
                    // the centre distance.
                    xpos[j] = (xpos[j] * (x2 - x0) / 2.0) + x1;

                    // Wrap a negative distance back to the end of the profile.
                    if (xpos[j] < 0.0)
                        xpos[j] += upper;
                }
                else
                {
                    xpos[j] = x[idx];
                    ypos[j] = y[idx];
                }

                j++;
            }

            idx++;
        }

        // Copy values back into original variables.
        Results.SetPeaks(xpos, ypos);
    }
    #endregion
}
