using Gardezo.Lapack;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;

using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    #region Modified Convariance Estimator Class

    /// <summary>
    /// Class for estimating frequency response in a PIM or Return Loss
    /// measurement using the Modified Covariance method.
    /// </summary>
    public class ModifiedCovarianceEstimator
    {
        #region Private Methods

        /// <summary>
        /// The fault count is the largest k + 1 for which the ratio of singular value k + 1 to
        /// singular value k falls below the threshold, scanning only the first two thirds. For 9
        /// values, k runs 0 to 5, so the count is at most 6. If no ratio falls below the threshold,
        /// the count is zero.
        /// </summary>
        private int GetNumberOfFaults(double[] SingularValues, double SVDThreshold)
        {
            int numFaults = 0;
            // Instead of (SingularValues.Length - 1),
            // (2 * SingularValues.Length / 3) is being used
            // for increased noise immunity.
            int endIndex = (2 * SingularValues.Length / 3);
            // The loop reads SingularValues[k + 1], so endIndex must stay below Length. 2 * Length
            // / 3 uses integer division and is always less than Length for any non-empty array.
            for (int k = 0; k < endIndex; ++k)
                if (SingularValues[k + 1] / SingularValues[k] < SVDThreshold)
                    numFaults = k + 1;
            return numFaults;
        }

        /// <summary>
        /// A pole outside the unit circle makes the recursion used for extrapolation grow without
        /// bound. Dividing a pole by the square of its magnitude maps it to the
        /// conjugate-reciprocal position 1 / conj(p), which keeps its angle. For example, a pole of
        /// magnitude 2 becomes one of magnitude 0.5. The array is modified in place.
        /// </summary>
        private void ReflectUnstablePoles(Gardezo.Platform.ComplexNumber[] poleList)
        {
            double magnitude;
            for (int k = 0; k < poleList.Length; ++k)
            {
                magnitude = ComplexMath.Mag(poleList[k]);
                if (magnitude > 1.0)
                    poleList[k] /= Math.Pow(magnitude, 2.0);
            }
        }

        /// <summary>
        /// This rebuilds the monic polynomial whose roots are the given poles, by multiplying (1,
        /// -p) factors together. Index 0 holds the leading coefficient, 1. The method needs at
        /// least one pole, because poleList[0] is read unconditionally.
        /// </summary>
        private Gardezo.Platform.ComplexNumber[] PolesToCoeffs(Gardezo.Platform.ComplexNumber[] poleList)
        {
            Gardezo.Platform.ComplexNumber[] coeffs = new Gardezo.Platform.ComplexNumber[2];
            coeffs[0] = ComplexMath.GetNumber(1.0, 0.0);
            coeffs[1] = -poleList[0];
            Gardezo.Platform.ComplexNumber[] coeffVect2 = new Gardezo.Platform.ComplexNumber[2];
            coeffVect2[0] = ComplexMath.GetNumber(1.0, 0.0);
            for (int k = 1; k < poleList.Length; ++k)
            {
                coeffVect2[1] = -poleList[k];
                coeffs = MultiplyPolynomials(coeffVect2, coeffs);
            }
            return coeffs;
        }

        /// <summary>
        /// This multiplies two polynomials as a convolution, expressed as a Toeplitz matrix times a
        /// column vector. The result has a length of Length1 + Length2 - 1. Choosing the longer
        /// vector for the matrix columns keeps the matrix as small as possible.
        /// </summary>
        private Gardezo.Platform.ComplexNumber[] MultiplyPolynomials(Gardezo.Platform.ComplexNumber[] coeffVect1, Gardezo.Platform.ComplexNumber[] coeffVect2)
        {
            Gardezo.Platform.ComplexNumber[] result;
            Gardezo.Platform.ComplexNumber[] long_vector;
            Gardezo.Platform.ComplexNumber[] short_vector;
            if (coeffVect1.Length >= coeffVect2.Length)
            {
                long_vector = coeffVect1;
                short_vector = coeffVect2;
            }
            else
            {
                long_vector = coeffVect2;
                short_vector = coeffVect1;
            }
            // Now both vectors are in descending order of polynomial degree:
            // a_max*x^n + a_(max-1)*x^(n-1) + ... + a_1*x + a_0
            ComplexMatrix convMatrix = new ComplexMatrix(long_vector.Length + short_vector.Length - 1, short_vector.Length);
            ComplexMatrix shortMatrix = new ComplexMatrix(short_vector.Length, 1);
            // Each column j holds long_vector shifted down by j rows. Unset cells are left at
            // their default value, which the product relies on being zero.
            for (int j = 0; j < short_vector.Length; ++j)
            {
                shortMatrix[j, 0] = short_vector[j];
                for (int i = 0; i < long_vector.Length; ++i)
                    convMatrix[j + i, j] = long_vector[i];
            }
            ComplexMatrix resultProd = convMatrix * shortMatrix;
            result = new Gardezo.Platform.ComplexNumber[resultProd.NumRows];
            for (int k = 0; k < resultProd.NumRows; ++k)
                result[k] = resultProd[k, 0];
            return result;
        }

        /// <summary>
        /// This is the forward linear prediction V[idx] = -sum over k &gt;= 1 of a[k] * V[idx - k],
        /// with a[0] taken to be 1. The idx - k samples, for k up to the order, must already be
        /// filled in.
        /// </summary>
        private void PredictOneStepForward(Gardezo.Platform.ComplexNumber[] Vcplx, Gardezo.Platform.ComplexNumber[] LPcoeffs, int idx)
        {
            Vcplx[idx] = ComplexMath.GetNumber(0.0, 0.0);
            for (int k = 1; k < LPcoeffs.Length; ++k)
                Vcplx[idx] -= LPcoeffs[k] * Vcplx[idx - k];
        }

        /// <summary>
        /// This is the backward prediction, which uses the conjugated coefficients and reads the
        /// later samples idx + k. Those samples must already be populated, so callers fill the
        /// array from high indices to low.
        /// </summary>
        private void PredictOneStepBackward(Gardezo.Platform.ComplexNumber[] Vcplx, Gardezo.Platform.ComplexNumber[] LPcoeffs, int idx)
        {
            Vcplx[idx] = ComplexMath.GetNumber(0.0, 0.0);
            for (int k = 1; k < LPcoeffs.Length; ++k)
                Vcplx[idx] -= ComplexMath.Conj(LPcoeffs[k]) * Vcplx[idx + k];
        }
        #endregion

        #region Public Fields

        public ModifiedCovarianceEstimatorSettings Settings;

        public ModifiedCovarianceEstimatorResults Results;

        #endregion

        #region Constructors

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="dataType">Frequency response data type of data that will be analysed.</param>
        /// <param name="velocityFactor">Velocity factor of device being tested (unitless).</param>
        public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor)
        {
            Settings = new ModifiedCovarianceEstimatorSettings();
            Results = new ModifiedCovarianceEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
        }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="dataType">Frequency response data type of data that will be analysed.</param>
        /// <param name="velocityFactor">Propagation velocity of device being tested.</param>
        /// <param name="extrapolationFactor">Frequency vector extrapolation factor</param>
        public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor)
        {
            Settings = new ModifiedCovarianceEstimatorSettings();
            Results = new ModifiedCovarianceEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.ExtrapolationFactor = extrapolationFactor;
        }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="dataType">Frequency response data type of data that will be analysed.</param>
        /// <param name="velocityFactor">Propagation velocity of device being tested.</param>
        /// <param name="extrapolationFactor">Factor.</param>
        /// <param name="saveDebugInfo">Save all information during the peak locating process.</param>
        /// <remarks>This flag should typically be used for R&D/Debug purposes only.</remarks>
        public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor, bool saveDebugInfo)
        {
            Settings = new ModifiedCovarianceEstimatorSettings();
            Results = new ModifiedCovarianceEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.ExtrapolationFactor = extrapolationFactor;
            Settings.SaveDebugInfo = saveDebugInfo;
        }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="dataType">Frequency response data type of data that will be analysed.</param>
        /// <param name="velocityFactor">Propagation velocity of device being tested.</param>
        /// <param name="extrapolationFactor">Factor.</param>
        /// <param name="zo">Reference impedance.</param>
        /// <param name="sVDNoiseReduction">Flag specifying whether singular value decomposition noise reductoin is to be used.</param>
        /// <param name="sVDThreshold">Singular value threshold.</param>
        /// <param name="maxFaults">Maximum number of RL/PIM faults permitted.</param>
        /// <param name="filterOrder">Moving average filter order.</param>
        /// <param name="window">Weighting window function.</param>
        /// <param name="sidelobeSuppression">Sidelobe suppression factor in dB. Must be non-negative.</param>
        /// <param name="zeroPadFactor">Frequency zero padding factor.</param>
        /// <param name="saveDebugInfo">Save all information during the peak locating process.</param>
        /// <remarks>This flag should typically be used for R&D/Debug purposes only.</remarks>
        public ModifiedCovarianceEstimator(DataType dataType, double velocityFactor, double extrapolationFactor, double zo, bool sVDNoiseReduction,
                        double sVDThreshold, int maxFaults, int filterOrder, WindowFunction window,
                        double sidelobeSuppression, int zeroPadFactor, bool saveDebugInfo)
        {
            Settings = new ModifiedCovarianceEstimatorSettings();
            Results = new ModifiedCovarianceEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.ExtrapolationFactor = extrapolationFactor;
            Settings.Zo = zo;
            Settings.SVDNoiseReduction = sVDNoiseReduction;
            Settings.SVDThreshold = sVDThreshold;
            Settings.MaxFaults = maxFaults;
            Settings.FilterOrder = filterOrder;
            Settings.Window = window;
            Settings.SidelobeSuppression = sidelobeSuppression;
            Settings.ZeroPadFactor = zeroPadFactor;
            Settings.SaveDebugInfo = saveDebugInfo;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Estimates response in distance domain from frequency response data.
        /// </summary>
        /// <param name="data">Frequency response data in sorted collection.</param>
        /// <returns>Analysis results.</returns>
        public ModifiedCovarianceEstimatorResults GetRangeProfile(SortedDictionary<double, Gardezo.Platform.ComplexNumber> data)
        {
            return GetRangeProfile(new List<double>(data.Keys), new List<Gardezo.Platform.ComplexNumber>(data.Values));
        }

        /// <summary>
        /// Estimates response in distance domain from frequency response data.
        /// </summary>
        /// <param name="freq_kHz">Frequency vector.</param>
        /// <param name="logMag">Logarithmic magnitude.</param>
        /// <param name="phase_deg">Phase in degrees.</param>
        /// <returns>Analysis results.</returns>
        public ModifiedCovarianceEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<double> logMag, IList<double> phase_deg)
        {
            if ((freq_kHz.Count != logMag.Count) || (freq_kHz.Count != phase_deg.Count))
                throw new ArgumentException("Input arrays are of unequal length.");
            Gardezo.Platform.ComplexNumber[] V = new Gardezo.Platform.ComplexNumber[freq_kHz.Count];
            for (int k = 0; k < freq_kHz.Count; ++k)
                V[k] = EstimatorUtils.ToComplex(Settings.MeasDataType, Settings.Zo, logMag[k], phase_deg[k]);
            return GetRangeProfile(freq_kHz, V);
        }

        /// <summary>
        /// Estimates response in distance domain from frequency response data.
        /// </summary>
        /// <param name="freq_kHz">Frequency vector.</param>
        /// <param name="values">Complex vector.</param>
        /// <returns>Analysis results.</returns>
        public ModifiedCovarianceEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<Gardezo.Platform.ComplexNumber> values)
        {
            // The input is copied because V is normalised in place, so the caller's list is left
            // unchanged.
            IList<Gardezo.Platform.ComplexNumber> V = new List<Gardezo.Platform.ComplexNumber>(values);
            int NumPts = freq_kHz.Count;
            // This value is computed before the length checks, so an empty list fails with an
            // index error rather than the ArgumentException.
            double SweepBandwidth_MHz = (freq_kHz[NumPts - 1] - freq_kHz[0]) / 1000.0;

            if (NumPts != V.Count)
                throw new ArgumentException("Input arrays are of unequal length.");

            if (NumPts < 4)
                throw new ArgumentException("Insufficient number of points in sweep.  Minimum permissible number of points is 4.");

            if (NumPts > Settings.MaxInputLength)
                throw new ArgumentException("Too many points in sweep.  Use MaxInputLength setting to adjust this.");

            if (SweepBandwidth_MHz <= 0.0)
                throw new ArgumentException("Input arrays must be arranged in increasing order of frequency.");

            /* Signal gets normalized if relatively high-power logarithmic magnitude
            results are being used. Otherwise certain numerical computations in
            MATLAB spit errors, namely calculations of polynomial roots using CompanionMatrix
            method. This scaling is done only on the internal complex frequency response
            array and does not affect the output. */
            double normConst = 0.0;
            // The normalisation constant is the peak magnitude. If every sample is zero, normConst
            // stays 0 and the division produces NaN values.
            for (int k = 0; k < NumPts; ++k)
                if (ComplexMath.Mag(V[k]) > normConst)
                    normConst = ComplexMath.Mag(V[k]);
            for (int k = 0; k < NumPts; ++k)
                V[k] = V[k] / normConst;

            /* According to Marple:  "For good results the filter order should be no less
            than twice the number of expected sinusoids and no greater than one-half
            of the data length."  ...S. Lawrence Marple, Jr,
            Digital Spectral Analysis with Applications,
            Prentice-Hall, 1987.
            That is filter order M (recursive order of filter to compute) should satisfy
            N/2 >= M >= 2*NumSinusoids, where N represents data length (in our case
            it represents the number of frequency points in a sweep). */
            int filtOrder;
            // A FilterOrder of 0 means automatic selection, using N/2 - 1 to respect the upper
            // bound of M <= N/2. For example, 201 points gives an order of 99.
            if (Settings.FilterOrder == 0)
                filtOrder = freq_kHz.Count / 2 - 1;
            else filtOrder = Settings.FilterOrder;

            // Cap number nof allowed poles to 100 for stability reasons.
            if (filtOrder > 100)
                filtOrder = 100;

            /* This method is a direct implementation of the algorithm described in:
            "Advances in Complex Singular Analysis" by D.H.Brandwood, pp.296-300,
            IEE PROCEEDINGS-F,Vol.139, No.4,August 1992.

            Define data matrices used in MCOV estimaton method:
            X:  (N-M) x (M+1) partial data matrix
            Y:  (N-M) x (M+1) backward partial data matrix
            Z:  2(N-M) x (M+1) composite data matrix */
            int numRows_X, numCols_X;
            // Row k of X holds V[M + k] down to V[k], so each row is one forward prediction
            // window. For example, with N = 10 and M = 4, X is 6 x 5.
            numRows_X = NumPts - filtOrder;
            numCols_X = filtOrder + 1;
            ComplexMatrix X = new ComplexMatrix(numRows_X, numCols_X);
            for (int k = 0; k < numRows_X; ++k)
                for (int l = 0; l < numCols_X; ++l)
                    X[k, l] = V[filtOrder + k - l];

            // Y is the conjugated, column-reversed copy of X, which forms the backward prediction
            // equations.
            ComplexMatrix Y = ComplexMatrixMath.ComplexConjugate(X) * ComplexMatrixMath.ReflectionMatrix(numCols_X);

            ComplexMatrix Z = new ComplexMatrix(2 * numRows_X, numCols_X);
            for (int k = 0; k < numRows_X; ++k)
                for (int l = 0; l < numCols_X; ++l)
                    Z[k, l] = X[k, l];
            for (int k = numRows_X; k < 2 * numRows_X; ++k)
                for (int l = 0; l < numCols_X; ++l)
                    Z[k, l] = Y[k - numRows_X, l];
            // After the column reversal, column M of Z corresponds to the lag-0 sample. The
            // least-squares branch relies on this layout when it takes the last column as the
            // right-hand side.
            Z *= ComplexMatrixMath.ReflectionMatrix(numCols_X);

            ComplexMatrix U1, S1, V1, USVt;
            // SingularValues1 keeps the first decomposition. SingularValues2 starts as a copy of
            // it and is later overwritten by the decomposition of the rank-reduced matrix.
            double[] SingularValues1, SingularValues2 = null;
            Gardezo.Platform.ComplexNumber[] poleList;
            int numFaults;
            Gardezo.Platform.ComplexNumber[] coeffsFinal;
            if (Settings.SVDNoiseReduction)
            {
                // Apply SVD to matrix Z
                CLAPACK.SingularValueDecomposition('A', Z, out U1, out SingularValues1, out V1);
                SingularValues2 = new double[SingularValues1.Length];
                for (int k = 0; k < SingularValues1.Length; ++k)
                    SingularValues2[k] = SingularValues1[k];

                // Determine numFaults by thresholding in the Singular Value Vector
                numFaults = GetNumberOfFaults(SingularValues2, Settings.SVDThreshold);

                // With zero faults, LowRankApproximation would keep nothing, which makes the noise
                // subspace the whole space. Throwing here avoids building a degenerate model from
                // it.
                if (numFaults == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  No PIM/RL faults detected.  This suggests the DUT is either fault-free, or extremely noisy and/or unstable.  " +
                                        "Use of SVDNoiseReduction is not recommended under these conditions.");
                if (numFaults > Settings.MaxFaults)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  A very large number of PIM/RL faults has been detected, suggesting DUT is noisy or unstable.  " +
                                        "Use of SVDNoiseReduction is not recommended under these conditions.");

                // Low Rank Approximation and Roots of Polynomial
                USVt = CLAPACK.LowRankApproximation(U1, SingularValues2, V1, numFaults);
                // The rank-reduced matrix is decomposed again so that V1 spans its signal and
                // noise subspaces. This also overwrites U1, SingularValues2 and V1.
                CLAPACK.SingularValueDecomposition('A', USVt, out U1, out SingularValues2, out V1);

                // U1 not required in subsequent computations. Use ConjugateTranspose on V1 to aid accessing coefficients.
                V1 = ComplexMatrixMath.ConjugateTranspose(V1);

                // Now compute linear coefficients of denominator
                Gardezo.Platform.ComplexNumber[] H1 = new Gardezo.Platform.ComplexNumber[numCols_X];
                coeffsFinal = new Gardezo.Platform.ComplexNumber[numCols_X];
                // H1 projects the unit vector for the last column onto the noise subspace, which
                // is the columns from numFaults onward. Dividing by sigma1, the squared norm of
                // that projection, makes the last entry of H1 equal to 1. That entry becomes
                // coeffsFinal[0].
                for (int k = 0; k < numCols_X; ++k)
                {
                    H1[k] = ComplexMath.GetNumber(0.0, 0.0);
                    for (int l = numFaults; l < numCols_X; ++l)
                        H1[k] += ComplexMath.Conj(V1[numCols_X - 1, l]) *
                                            V1[k, l];
                }

                double sigma1 = 0.0;
                for (int k = numFaults; k < numCols_X; ++k)
                    sigma1 += ComplexMath.Norm(V1[numCols_X - 1, k]);

                // The coefficients are reversed to undo the column reflection, so coeffsFinal[0]
                // is the lag-0 coefficient.
                for (int k = 0; k < numCols_X; ++k)
                    coeffsFinal[k] = H1[numCols_X - k - 1] / sigma1;
            }
            else
            {
                // Without SVD, every pole is kept, so numFaults is reported as being equal to the
                // filter order.
                numFaults = filtOrder;
                // No longer need these variables. So set them to null as a precaution against memory leaks.
                USVt = null;
                U1 = null;
                V1 = null;
                SingularValues1 = null;
                SingularValues2 = null;

                // Fixing the lag-0 coefficient at 1 turns Z * a = 0 into A * a' = -b, which is
                // solved in the least-squares sense. Here b is Z's last column.
                ComplexMatrix A = new ComplexMatrix(Z.NumRows, Z.NumCols - 1);
                ComplexMatrix B = new ComplexMatrix(Z.NumRows, 1);
                for (int j = 0; j < A.NumRows; ++j)
                {
                    B[j, 0] = -Z[j, Z.NumCols - 1];
                    for (int k = 0; k < A.NumCols; ++k)
                        A[j, k] = Z[j, k];
                }

                ComplexMatrix SolutionVector = CLAPACK.SolveLinearLeastSquares(A, B, -1.0);
                // Create final solution vector with elements in the requisite order
                coeffsFinal = new Gardezo.Platform.ComplexNumber[numCols_X];
                // The solution is reversed so that coeffsFinal[j + 1] is the coefficient for lag j
                // + 1, matching the order expected by PredictOneStep*.
                for (int j = 0; j < numCols_X - 1; ++j)
                    coeffsFinal[j + 1] = SolutionVector[numCols_X - j - 2, 0];
                coeffsFinal[0] = ComplexMath.GetNumber(1.0, 0.0);
            }
            poleList = CLAPACK.FactorPolynomial(coeffsFinal);
            // Reflecting the poles before extrapolating keeps the predicted samples bounded. The
            // coefficients are then rebuilt from the reflected poles, so the prediction uses the
            // stable model.
            ReflectUnstablePoles(poleList);
            // Re-create the AR coefficient vector
            coeffsFinal = PolesToCoeffs(poleList);

            /* Extend the input frequency & signal arrays by the specified factors on either side.
            Mathematically NumPtsExtrap must be a non-negative integer. */
            int NumPtsExtrap = Convert.ToInt32(Math.Truncate((Settings.ExtrapolationFactor - 1.0) * Convert.ToDouble(NumPts) / 2.0 + 0.5));
            // The extension adds NumPtsExtrap points on each side, rounded half-up. For example,
            // with a factor of 3 and 100 points, (3 - 1) * 100 / 2 + 0.5 = 100.5, which truncates
            // to 100, giving 300 points in total. A factor below 1 can make this value negative,
            // and then the array size becomes smaller than NumPts.
            int NumPtsExtrapolated = NumPts + 2 * NumPtsExtrap;

            /* Prepare extrapolated frequency vector. */
            double[] freqExtrap_kHz = new double[NumPtsExtrapolated];
            Gardezo.Platform.ComplexNumber[] Vext = new Gardezo.Platform.ComplexNumber[NumPtsExtrapolated];
            for (int k = NumPtsExtrap; k < NumPtsExtrap + NumPts; ++k)
            {
                freqExtrap_kHz[k] = freq_kHz[k - NumPtsExtrap];
                Vext[k] = V[k - NumPtsExtrap];
            }
            // The step is taken from the first two points only. The new frequencies therefore
            // assume a uniform sweep.
            double freqDelta = freq_kHz[1] - freq_kHz[0];
            for (int k = NumPtsExtrap + NumPts; k < 2 * NumPtsExtrap + NumPts; ++k)
                freqExtrap_kHz[k] = freqExtrap_kHz[k - 1] + freqDelta;
            for (int k = NumPtsExtrap; k > 0; --k)
                freqExtrap_kHz[k - 1] = freqExtrap_kHz[k] - freqDelta;

            // The forward extension must run in ascending order, because each new point is fed by
            // the points before it. The backward extension runs in descending order for the same
            // reason.
            for (int k = NumPtsExtrap + NumPts; k < 2 * NumPtsExtrap + NumPts; ++k)
                PredictOneStepForward(Vext, coeffsFinal, k);

            for (int k = NumPtsExtrap - 1; k >= 0; --k)
                PredictOneStepBackward(Vext, coeffsFinal, k);
            // Undo the scaling performed on the original signal
            // during initialisation so this is done. Otherwise
            // logMag conversion fails.
            for (int k = 0; k < Vext.Length; ++k)
                Vext[k] *= normConst;

            // Now compute the periodogram...
            PeriodogramEstimator periodogram = new PeriodogramEstimator(Settings.MeasDataType, Settings.VelocityFactor, Settings.Zo,
                                                                            Settings.Window, Settings.ZeroPadFactor);
            periodogram.Settings.SidelobeSuppression = Settings.SidelobeSuppression;
            periodogram.Settings.InterpolatePeaks = Settings.InterpolatePeaks;
            // These sanity checks run on the rescaled extrapolated data before the periodogram. A
            // blown-up prediction, above 20 dBm for PIM or above +5 dB for return loss, aborts the
            // analysis instead of producing a misleading profile.
            foreach(Gardezo.Platform.ComplexNumber vv in Vext)
                if (Settings.MeasDataType == DataType.PIM)
                {
                    double result = 10.0 * Math.Log10( (1000.0 * ComplexMath.Norm(vv)) / 2.0 / Settings.Zo );
                    if (result > 20.0)
                        throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  Computed PIM level is extremely large!  " +
                            "(" + result.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + " dBm)\r\n" +
                            "Try one or more of the following suggestions:\r\n" +
                            "1. Turn off SVDNoiseReduction.\r\n" +
                            "2. Reduce frequency step size.\r\n" + 
                            "3. Increase sweep bandwidth.\r\n");
                }
                else
                {
                    double result = 20.0 * Math.Log10(ComplexMath.Mag(vv));
                    if (result > 5.0)
                        throw new SpectralAnalysisException("ModifiedCovarianceEstimator:  Computed return loss is positive and extremely large!  " +
                            "(" + result.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + " dB)\r\n" +
                            "Try one or more of the following suggestions:\r\n" +
                            "1. Turn off SVDNoiseReduction.\r\n" +
                            "2. Reduce frequency step size.\r\n" + 
                            "3. Increase sweep bandwidth.\r\n");
                }
            periodogram.GetRangeProfile(freqExtrap_kHz, Vext, null);

            /* Set all the results and return them. */
            Results = new ModifiedCovarianceEstimatorResults(periodogram.Results.NumPts);
            // The extrapolated spectrum stored here is already scaled back by normConst, so it is
            // in the caller's units.
            Results.SaveExtrapolatedSpectrum(freqExtrap_kHz, Vext);
            // This is null when SVD noise reduction is off.
            Results.SingularValueVect = SingularValues1;
            Results.MeasDataType = Settings.MeasDataType;
            Results.Zo = Settings.Zo;
            Results.FilterOrder = filtOrder;
            Results.NumFaults = numFaults;
            Results.VelocityFactor = Settings.VelocityFactor;
            Results.SweepBandwidth_MHz = SweepBandwidth_MHz;
            Results.ZeroPadFactor = periodogram.Results.ZeroPadFactor;
            Results.ComplexPoints = periodogram.Results.ComplexPoints;
            Results.Peaks = periodogram.Results.Peaks;

            if (Settings.SaveDebugInfo)
            {
                string dirname, filename;
                StringBuilder sb = new StringBuilder();
                dirname = "Log";
                filename = "Vcplx.dat";
                sb = new StringBuilder();
                // V is still normalised at this point, so the samples are multiplied by normConst
                // to log the input in its original units. Frequencies are written in MHz here,
                // while the extrapolated file below uses kHz.
                for (int j = 0; j < freq_kHz.Count; ++j)
                    sb.Append(((freq_kHz[j] / 1000.0).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\t" +
                                ((V[j].Real * normConst).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\t" +
                                ((V[j].Imag * normConst).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\r\n");
                FileUtils.SaveToFile(filename, dirname, sb);
                filename = "VcplxExtrap.dat";
                sb = new StringBuilder();
                for (int j = 0; j < freqExtrap_kHz.Length; ++j)
                    sb.Append(((freqExtrap_kHz[j]).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\t" +
                                ((Vext[j].Real).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\t" +
                                ((Vext[j].Imag).ToString("E16", System.Globalization.CultureInfo.InvariantCulture)) + "\r\n");
                FileUtils.SaveToFile(filename, dirname, sb);
                FileUtils.SaveToFile("MCovDataMatrix1", dirname, Z);
                if (Settings.SVDNoiseReduction)
                {
                    filename = "sigma1.dat";
                    sb = new StringBuilder();
                    for (int j = 0; j < numCols_X; ++j)
                        sb.Append((SingularValues1[j]).ToString("E16", System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
                    FileUtils.SaveToFile(filename, dirname, sb);
                    FileUtils.SaveToFile("U1", dirname, U1);
                    FileUtils.SaveToFile("V1", dirname, V1);
                    FileUtils.SaveToFile("USVt", dirname, USVt);
                    if (Settings.SVDNoiseReduction)
                    {
                        filename = "sigma2.dat";
                        sb = new StringBuilder();
                        for (int j = 0; j < numCols_X; ++j)
                            sb.Append((SingularValues2[j]).ToString("E16", System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
                        FileUtils.SaveToFile(filename, dirname, sb);
                    }
                    // U1 and V1 now hold the second decomposition, whose V1 has also been
                    // conjugate-transposed. The same objects as the earlier files are therefore
                    // written under the names U2 and V2.
                    FileUtils.SaveToFile("U2", dirname, U1);
                    FileUtils.SaveToFile("V2", dirname, V1);
                }
                FileUtils.SaveToFile("lpcoeffs.dat", dirname, coeffsFinal);
                FileUtils.SaveToFile("polelist.dat", dirname, poleList);
                filename = "McovRangeProfile.dat";
                sb = new StringBuilder();
                foreach (KeyValuePair<double, double> kp in Results.Points)
                    sb.Append((kp.Key).ToString("E16", System.Globalization.CultureInfo.InvariantCulture) + "\t" +
                                (kp.Value).ToString("E16", System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
                FileUtils.SaveToFile(filename, dirname, sb);
            }
            return Results;
        }

        #endregion
    }

    #endregion
}
