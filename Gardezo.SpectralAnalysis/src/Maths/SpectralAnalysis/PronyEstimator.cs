/*
 * Estimates a range profile from one frequency sweep using Prony's method. The complex samples are
 * normalised to their peak and arranged into a stacked prediction matrix. That matrix is solved
 * for linear-prediction coefficients, either through SVD rank reduction or through plain least
 * squares. The roots of the coefficient polynomial become poles: each pole's phase gives a
 * distance and its magnitude gives an attenuation coefficient, and a second least-squares fit
 * gives each pole's complex amplitude. The log-magnitude and sorted-dictionary overloads convert
 * their input and forward to the list overload, which does all the work. Settings are only read
 * during a run, while Results is replaced with a new object partway through each call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Lapack;
using System.Numerics;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Linq;
using System.Globalization;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Class that implements Prony's method to obtain a range profile from a single-sweep PIM or RL measurement.
    /// </summary>
    public class PronyEstimator
    {
        /// <summary>Constructor</summary>
        public PronyEstimator(DataType dataType, double velocityFactor)
        {
            // Results starts as an empty set built with zero points, so its point-dependent
            // getters throw until GetRangeProfile has run.
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            // The setter throws unless the factor lies in (0, 1], so an invalid factor fails at
            // construction.
            Settings.VelocityFactor = velocityFactor;
        }

        /// <summary>Constructor</summary>
        public PronyEstimator(DataType dataType, double velocityFactor, bool saveDebugInfo)
        {
            // Same as the two-argument constructor, plus the debug flag that makes GetRangeProfile
            // write intermediate matrices and vectors to disk.
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            Settings.SaveDebugInfo = saveDebugInfo;
        }

        /// <summary>Constructor</summary>
        public PronyEstimator(DataType dataType, double velocityFactor, bool sVDNoiseReduction, double sVDThreshold, 
                              int maxFaults, int filterOrder, double zo, bool saveDebugInfo)
        {
            Settings = new PronyEstimatorSettings();
            Results = new PronyEstimatorResults(0);
            Settings.MeasDataType = dataType;
            Settings.VelocityFactor = velocityFactor;
            // Each assignment goes through a validating setter: Zo must be positive, SVDThreshold
            // in [0, 1], MaxFaults positive and FilterOrder non-negative, otherwise an
            // ArgumentException is thrown.
            Settings.Zo = zo;
            Settings.SVDNoiseReduction = sVDNoiseReduction;
            Settings.SVDThreshold = sVDThreshold;              
            Settings.MaxFaults = maxFaults;
            Settings.FilterOrder = filterOrder;
            Settings.SaveDebugInfo = saveDebugInfo;
        }

        /// <summary>Compute the PIM range profile.
        /// Overloaded to accept a ComplexNumber array in SortedDictionary format.
        /// </summary>
        /// <param name="data">List of PIM measurement data expressed as ComplexNumbers in SortedDictionary format.</param>
        /// <returns>Range profile, containing same information as 'data', expressed as (distance,PIM level) pairs</returns>
        public PronyEstimatorResults GetRangeProfile(SortedDictionary<double, ComplexNumber> data)
        {
            // SortedDictionary enumerates its keys in ascending order, which satisfies the
            // increasing-frequency check in the list overload.
            return GetRangeProfile(new List<double>(data.Keys), new List<ComplexNumber>(data.Values));
        }

        /// <summary>Compute the range profile.
        /// Overloaded to accept a logMag and phase_deg array.
        /// </summary>
        /// <param name="freq_kHz">Frequency axis value (KHz)</param>
        /// <param name="logMag">Log PIM or logMag return loss measurements (dBm or dB) </param>
        /// <param name="phase_deg">phase data (degrees phase)</param>
        /// <returns>Range profile, containing same information as 'data', expressed as (distance,d) pairs</returns>
        public PronyEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<double> logMag, IList<double> phase_deg)
        {
            // All three lists must pair up index by index before any conversion is done.
            if((freq_kHz.Count != logMag.Count) || (freq_kHz.Count != phase_deg.Count))
            {
                throw new System.ArgumentException("Input arrays are of unequal length.");
            }

            ComplexNumber[] c = new ComplexNumber[freq_kHz.Count];
            for (int i = 0; i < freq_kHz.Count; i++)
            {
                // The conversion depends on MeasDataType and Zo, so those settings must be in
                // place before this call.
                c[i] = EstimatorUtils.ToComplex(Settings.MeasDataType, Settings.Zo, logMag[i], phase_deg[i]);
            }
            return GetRangeProfile(freq_kHz, c);
        }

        /// <summary>Compute the range profile for either PIM or return-loss.</summary>
        /// <param name="freq_kHz">vector of frequency data</param>
        /// <param name="values">measurement values expressed as complex numbers</param>
        /// <returns>Range profile, containing same information as 'data', expressed as (distance,d) pairs</returns>
        public PronyEstimatorResults GetRangeProfile(IList<double> freq_kHz, IList<ComplexNumber> values)
        {
            // Works on a copy, so normalising below replaces elements of the copy and leaves the
            // caller's list unchanged.
            IList<ComplexNumber> data = new List<ComplexNumber>(values);
            int numPts = freq_kHz.Count;
            // Only the first and last frequencies are used, and the sweep is treated as evenly
            // spaced: with 101 points from 800000 to 900000 kHz this gives 100 MHz with a 1 MHz
            // step.
            double freqRange_MHz = (freq_kHz[numPts - 1] - freq_kHz[0]) / 1000;

            if(numPts != data.Count)
            {
                throw new System.ArgumentException("Input arrays are of unequal length.");
            }
            if (numPts < 4)
            {
                throw new System.ArgumentException("Insufficient number of points in sweep.  Minimum permissible number of points is 4.");
            }
            // A zero or negative span means the last frequency is not above the first, which would
            // make every distance and attenuation below divide by a non-positive range.
            if(freqRange_MHz <= 0)
            {
                throw new System.ArgumentException("Input arrays must be arranged in increasing order of frequency.");
            }

            //First normalise data relative to peak magnitude to ensure numerical stability:
            double normalisingFactor = 0;
            // After this loop and the next one the largest sample has magnitude 1; for example, a
            // peak of 0.02 divides every sample by 0.02. The factor is multiplied back into the
            // amplitudes further down.
            for(int i = 0; i < numPts; i++)
            {
                if (ComplexMath.Mag(data[i]) > normalisingFactor)
                {
                    normalisingFactor = ComplexMath.Mag(data[i]);
                }
            }

            for (int i = 0; i < numPts; i++)
            {
                data[i] /= normalisingFactor;
            }

            //Determine filter order:
            int filterOrder;
            if(Settings.FilterOrder == 0)
            {
                // A FilterOrder setting of 0 means automatic: 101 points give floor(50.5) - 1 =
                // 49, and the minimum of 4 points gives 1.
                filterOrder = (int)System.Math.Floor((double)freq_kHz.Count / 2.0) - 1;
            }
            else
            {
                filterOrder = Settings.FilterOrder;
            }
            if (filterOrder > 100)
            {
                filterOrder = 100;              //This is the maximum value supported for now
            }

            // With 101 points and order 49 the prediction matrix has 52 rows and 50 columns; the
            // row count stays positive because the order is below half the points.
            int row = numPts - filterOrder;
            int col = filterOrder + 1;

            ComplexMatrix Y;

            Y = new ComplexMatrix(row, col);
            for (int j = 0; j < row; j++)
            {
                for (int l = 0; l < col; l++)
                {
                    // Row j holds samples from index filterOrder + j down to j; with order 2, row
                    // 0 is data[2], data[1], data[0].
                    Y[j, l] = data[filterOrder + j - l];
                }
            }


            //Finish building matrix:
            ComplexMatrix ConjYJ = ComplexMatrixMath.ComplexConjugate(Y) * ComplexMatrixMath.ReflectionMatrix(col);

            // Stacks Y above its conjugate multiplied by ReflectionMatrix(col), doubling the
            // equations available for the same col unknowns before the whole matrix is multiplied
            // on the right by ReflectionMatrix(col).
            ComplexMatrix XMat = new ComplexMatrix(2 * row, col);
            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < col; j++)
                {
                    XMat[i, j] = Y[i, j];
                }
            }
            for (int i = row; i < 2 * row; ++i)
            {
                for (int j = 0; j < col; ++j)
                {
                    XMat[i, j] = ConjYJ[i - row, j];
                }
            }
            XMat *= ComplexMatrixMath.ReflectionMatrix(col);

            #region SVD Noise Reduction

            //Use singular value decomposition for noise reduction:
            ComplexMatrix U1, V1, USVt;
            double[] singularValueVector1, singularValueVector2;
            ComplexNumber[] LPCoeffSVD;
            int numFaults;

            // Both branches must set numFaults, LPCoeffSVD and the SVD variables, because the code
            // after them and the debug output read all of these.
            if (Settings.SVDNoiseReduction)
            {
                //Form new matrix approximation based on rank ordering of the computed singular values:
                CLAPACK.SingularValueDecomposition('A', XMat, out U1, out singularValueVector1, out V1);

                //Make copy of singular value vector
                singularValueVector2 = new double[singularValueVector1.Length];
                // GetNumberOfFaults receives this copy, so singularValueVector1 is kept intact for
                // Results and the debug file.
                for (int i = 0; i < singularValueVector1.Length; i++)
                {
                    singularValueVector2[i] = singularValueVector1[i];
                }

                //Determine the number (k) of PIM faults in data, using threshold ratio between singular values:
                numFaults = GetNumberOfFaults(singularValueVector2, Settings.SVDThreshold);

                // Zero means no ratio of adjacent singular values fell below the threshold, so
                // there is no rank to reduce to.
                if(numFaults == 0)
                {
                    throw new SpectralAnalysisException("PronyEstimator:  No PIM/RL faults detected.  This suggests the DUT is either fault-free, or extremely noisy and/or unstable.  " + 
                                                        "Use of SVDNoiseReduction is not recommended under these conditions.");
                }

                //Validate number of faults:
                if(numFaults > Settings.MaxFaults)
                {
                    throw new SpectralAnalysisException("PronyEstimator:  A very large number of PIM/RL faults has been detected, suggesting DUT is noisy or unstable.  " +
                                                        "Use of SVDNoiseReduction is not recommended under these conditions.");
                }

                // Rebuilds XMat from only its numFaults largest singular components; the second
                // decomposition then supplies the right singular vectors of that reduced matrix.
                USVt = CLAPACK.LowRankApproximation(U1, singularValueVector2, V1, numFaults);

                CLAPACK.SingularValueDecomposition('A', USVt, out U1, out singularValueVector2, out V1);
                V1 = ComplexMatrixMath.ConjugateTranspose(V1);

                //Solve for right-hand linear prediction coefficients associated with new USVt:
                ComplexNumber[] sum = new ComplexNumber[col];
                LPCoeffSVD = new ComplexNumber[col];

                for (int i = 0; i < col; i++)
                {
                    sum[i] = ComplexMath.GetNumber(0, 0);
                    // Sums over columns numFaults and above of the conjugate-transposed V1,
                    // projecting row col - 1 onto the discarded components.
                    for (int j = numFaults; j < col; j++)
                    {
                        sum[i] += ComplexMath.Conj(V1[col - 1, j]) * V1[i, j];
                    }
                }

                // With Norm read as squared magnitude, this divisor equals sum[col - 1], so
                // LPCoeffSVD[0] becomes 1, matching the leading coefficient set in the non-SVD
                // branch.
                double divisor = 0;
                for (int i = numFaults; i < col; i++)
                {
                    divisor += ComplexMath.Norm(V1[col - 1, i]);
                }

                for (int i = 0; i < col; i++)
                {
                    // Reverses the order; with col = 3, coefficient 0 takes sum[2] and coefficient
                    // 2 takes sum[0].
                    LPCoeffSVD[i] = sum[col - i - 1] / divisor;
                }
            }

            #endregion

            #region No SVD Noise-Reduction

            else
            {
                // Without rank reduction every prediction order is treated as a fault, so
                // NumFaults reports filterOrder.
                numFaults = filterOrder;
                USVt = null;
                U1 = null;
                V1 = null;
                singularValueVector1 = null;
                singularValueVector2 = null;

                //Set up LS problem for solving the linear prediction coefficients:
                ComplexMatrix A = new ComplexMatrix(XMat.NumRows, XMat.NumCols - 1);
                ComplexMatrix b = new ComplexMatrix(XMat.NumRows, 1);

                for (int i = 0; i < A.NumRows; i++)
                {
                    // Fixes the weight of the last column to 1 and moves it to the right-hand
                    // side, leaving col - 1 unknowns for least squares.
                    b[i, 0] = -XMat[i, XMat.NumCols - 1];
                    for (int j = 0; j < A.NumCols; j++)
                    {
                        A[i, j] = XMat[i, j];
                    }
                }

                //Solve for right-hand linear prediction coefficients associated with XMat:
                ComplexMatrix HMatBig = CLAPACK.SolveLinearLeastSquares(A, b, -1);
                LPCoeffSVD = new ComplexNumber[col];

                for (int i = 0; i < col - 1; i++)
                {
                    // The solution is reversed into the coefficient array; with col = 3,
                    // LPCoeffSVD[1] = HMatBig[1] and LPCoeffSVD[2] = HMatBig[0], after the fixed
                    // leading 1.
                    LPCoeffSVD[i + 1] = HMatBig[col - i - 2, 0];
                }
                LPCoeffSVD[0] = ComplexMath.GetNumber(1.0, 0);
            }

            #endregion

            #region Exploitation Code

          // Sized by filterOrder so the attenuation array has one slot per pole; the assignments
          // below fill the metadata the getters return.
          Results = new PronyEstimatorResults(filterOrder);

          Results.SingularValueVect = singularValueVector1;
          Results.MeasDataType = Settings.MeasDataType;
          Results.Zo = Settings.Zo;
          Results.FilterOrder = filterOrder;
          Results.NumFaults = numFaults;
          Results.VelocityFactor = Settings.VelocityFactor;
          Results.SweepBandwidth_MHz = freqRange_MHz;

            //Factorize the LP coeffs to obtain the LS poles:
            ComplexNumber[] LSpoles = CLAPACK.FactorPolynomial(LPCoeffSVD);
            // The loop below takes the first filterOrder roots of this degree-filterOrder
            // polynomial in sorted order, so X and the attenuation slots follow that order.
            SortPoleListByPhase(LSpoles);

            double phase, frequency;
            double[] X = new double[filterOrder];

            for (int i = 0; i < filterOrder; i++)
            {
                phase = ComplexMath.Phase(LSpoles[i]);
                if (phase >= 0)
                {
                    // Shifting non-negative phases by -2π keeps every phase in a negative range,
                    // so every distance is positive; a phase of 0 maps to the full unambiguous
                    // range rather than to zero.
                    phase -= 2 * Math.PI;
                }

                // Converts phase per frequency step into a round-trip delay: 101 points over 100
                // MHz with phase -π/2 give 100 × 0.25 / 1e8 = 2.5e-7 s.
                frequency = -(freq_kHz.Count - 1) * phase / (2 * Math.PI * 1000000 * freqRange_MHz);
                // Halves the round trip and scales by light speed and velocity factor: 2.5e-7 s at
                // factor 1 gives 3e8 × 2.5e-7 / 2 = 37.5 m.
                X[i] = 3 * Math.Pow(10, 8) * frequency * Settings.VelocityFactor / 2;
                // The log of the pole magnitude is spread over the sweep span; a pole of magnitude
                // 1 gives 0, and a pole inside the unit circle gives a negative value.
                Results.SetAttenCoeff_Nepperm(i, Math.Log(ComplexMath.Mag(LSpoles[i])) / (freqRange_MHz * 1.0e6));
            }

            //solve the large complex valued (Nx1) least sq. problem ==> to obtain the waveshape decomposition
            ComplexMatrix P = new ComplexMatrix(numPts, filterOrder);
            int k, p;
            for (p = 0; p < numPts; p++)
            {
                for (k = 0; k < filterOrder; k++)
                {
                    P[p, k] = ComplexMath.Pow(LSpoles[k], Convert.ToDouble(p));
                    // Dividing by the magnitude keeps only each pole's phase progression, so the
                    // fit below absorbs any decay into the amplitudes rather than into the basis.
                    P[p, k] /= ComplexMath.Mag(P[p, k]);
                }
            }

            ComplexMatrix b1 = new ComplexMatrix(P.NumRows, 1);
            for (int j = 0; j < P.NumRows; j++)
                b1[j, 0] = data[j];

            // Solves P·h ≈ data in the least-squares sense, giving one complex amplitude per pole,
            // still relative to the peak-normalised data.
            ComplexMatrix h = CLAPACK.SolveLinearLeastSquares(P, b1, -1);
            Dictionary<double, ComplexNumber> points = new Dictionary<double, ComplexNumber>(h.NumRows);

            for (int j = 0; j < h.NumRows; j++)
            {
                // Undoes the earlier normalisation so the amplitudes are back in the caller's
                // units before the level checks.
                h[j, 0] *= normalisingFactor;

                double magnitude;
                if(Settings.MeasDataType == DataType.PIM)
                {
                    // Inverts the amplitude rule in SimulatedSignals.PIMVsFreq, which uses
                    // sqrt(2·Zo·W); for a 10 dBm fault at 50 ohms, amplitude 1 gives 1 × 1000 /
                    // 100 = 10, and 10·log10(10) = 10 dBm.
                    magnitude = 10 * System.Math.Log10((ComplexMath.Norm(h[j, 0]) * 1000) / (2 * Settings.Zo));
                    if(magnitude > 20)
                    {
                        throw new SpectralAnalysisException("PronyEstimator:  Computed PIM level is extremely large!  " + 
                                                            "(magchk = " + magnitude.ToString("F4", CultureInfo.InvariantCulture) + " dBm)\r\n" +
                                                            "Try one or more of the following suggestions:\r\n" + 
                                                            "1. Turn off SVDNoiseReduction.\r\n" +
                                                            "2. Reduce frequency step size.\r\n" +
                                                            "3. Increase sweep bandwidth.\r\n"
                                                            );
                    }
                }
                else
                {
                    // Return loss uses 20·log10 of the amplitude, so any reflection magnitude
                    // above about 1.78 exceeds the 5 dB limit and throws.
                    magnitude = 20 * System.Math.Log10(ComplexMath.Mag(h[j, 0]));
                    if (magnitude > 5)
                    {
                        throw new SpectralAnalysisException("PronyEstimator:  Computed return loss is positive and extremely large!  " +
                                                            "(magchk = " + magnitude.ToString("F4", CultureInfo.InvariantCulture) + " dB)\r\n" +
                                                            "Try one or more of the following suggestions:\r\n" +
                                                            "1. Turn off SVDNoiseReduction.\r\n" +
                                                            "2. Reduce frequency step size.\r\n" +
                                                            "3. Increase sweep bandwidth.\r\n"
                                                            );
                    }
                }
                // Keyed by distance, so two poles landing on exactly the same distance keep only
                // the later amplitude.
                points[X[j]] = h[j, 0];
            }

            Results.ComplexPoints = points;
            #endregion

            #region Save debug info

            //Save debug information if this mode has been enabled
            if (Settings.SaveDebugInfo)
            {
                string debugInfoPath, fileName;
                StringBuilder sb = new StringBuilder();

                // Files are written to a Log folder beside the executing assembly, and the same
                // names are overwritten on every run.
                debugInfoPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Log");
                fileName = "Vcplx.dat";
                sb = new StringBuilder();

                for (int i = 0; i < freq_kHz.Count; i++)
                {
                    // The samples are multiplied back by the normalising factor, so each line
                    // holds frequency in MHz plus the real and imaginary parts in input units.
                    sb.Append((freq_kHz[i] / 1000).ToString("E16", CultureInfo.InvariantCulture) + "\t" +
                              (data[i].Real * normalisingFactor).ToString("E16", CultureInfo.InvariantCulture) + "\t" +
                              (data[i].Imag * normalisingFactor).ToString("E16", CultureInfo.InvariantCulture) + "\r\n");
                }
                FileUtils.SaveToFile(fileName, debugInfoPath, sb);

                FileUtils.SaveToFile("Ymat1", debugInfoPath, XMat);

                if (Settings.SVDNoiseReduction)
                {
                    // Runs only on the SVD branch, because the other branch leaves the singular
                    // vectors and matrices null.
                    fileName = "sigma1.dat"; sb = new StringBuilder();
                    for (int i = 0; i < col; i++)
                        sb.Append(singularValueVector1[i].ToString("E16", CultureInfo.InvariantCulture) + "\r\n");
                    FileUtils.SaveToFile(fileName, debugInfoPath, sb);

                    FileUtils.SaveToFile("U1", debugInfoPath, U1);
                    FileUtils.SaveToFile("V1", debugInfoPath, V1);
                    FileUtils.SaveToFile("USVt", debugInfoPath, USVt);

                    fileName = "sigma2.dat"; sb = new StringBuilder();
                    if (singularValueVector2 != null)
                    {
                        for (int i = 0; i < col; i++)
                            sb.Append(singularValueVector2[i].ToString("E16", CultureInfo.InvariantCulture) + "\r\n");
                        FileUtils.SaveToFile(fileName, debugInfoPath, sb);
                    }

                    // By this point U1 and V1 hold the second decomposition, with V1 already
                    // conjugate transposed.
                    FileUtils.SaveToFile("U2", debugInfoPath, U1);
                    FileUtils.SaveToFile("V2", debugInfoPath, V1);
                }

                FileUtils.SaveToFile("lpcoeffs.dat", debugInfoPath, LPCoeffSVD);
                FileUtils.SaveToFile("polelist.dat", debugInfoPath, LSpoles);
                FileUtils.SaveToFile("P", debugInfoPath, P);

                fileName = "PronyRangeProfile.dat";
                sb = new StringBuilder();
                int pointcount = 0;
                // Each line pairs a point with the attenuation coefficient at the same position,
                // so the order of Points is assumed to follow the pole order.
                foreach (KeyValuePair<double, double> point in Results.Points)
                {
                    string line = point.Key.ToString("E16", CultureInfo.InvariantCulture);
                    line += "\t" + Results.GetAttenCoeff_Nepperm(pointcount).ToString("E16", CultureInfo.InvariantCulture);
                    line += "\t" + point.Value.ToString("E16", CultureInfo.InvariantCulture);
                    sb.Append(line + "\r\n");
                    pointcount++;
                }
                FileUtils.SaveToFile(fileName, debugInfoPath, sb);
            }
            #endregion

            //Return complex-valued PIM range profile as a dictionary:
            Results.Peaks = Results.Points;
            return Results;
        }

        /// <summary>
        /// Determines the number of significant singular values (i.e, number of PIM lines).
        /// </summary>
        /// <param name="SingularValues">Real-valued vector of singular values</param>
        /// <param name="SVDThreshold">Noise-reduction threshold for determining number of singular values</param>
        /// <returns>Number of distinct PIM faults detected in PIM/RL profile</returns>
        int GetNumberOfFaults(double[] SingularValues, double SVDThreshold)
        {
            int numFaults = 0;

            // Only the first two thirds of the ratios are examined; with 6 singular values, k runs
            // from 0 to 3, so index k + 1 stays inside the array.
            int cols = ((2 * SingularValues.Length) / 3);  
            for (int k = 0; k < cols; k++)
            {
                // The last ratio below the threshold wins: for values 10, 9, 1, 0.9, 0.8, 0.7 and
                // a threshold of 0.5, only 1/9 qualifies, so the result is 2.
                if ((SingularValues[k + 1] / SingularValues[k]) < SVDThreshold)
                {
                    numFaults = k + 1;
                }
            }

            return numFaults;
        }

        /// <summary>
        /// Sort the Prony LS poles into increasing order of phase angle.
        /// </summary>
        /// <param name="poleList">LS poles associated with LP coefficients</param>
        void SortPoleListByPhase(ComplexNumber[] poleList)
        {
            // Uses the same -2π shift as the distance loop, so the order matches the phases turned
            // into distances there.
            Array.Sort(poleList, delegate(ComplexNumber result1, ComplexNumber result2)
            {
                double phaseForResult1 = ComplexMath.Phase(result1);
                if (phaseForResult1 >= 0)
                {
                    phaseForResult1 -= 2 * Math.PI;
                }
                double phaseForResult2 = ComplexMath.Phase(result2);
                if (phaseForResult2 >= 0)
                {
                    phaseForResult2 -= 2 * Math.PI;
                }
                // The comparison is reversed, so phases nearest zero come first; given the
                // distance formula, this lists poles in increasing distance.
                return phaseForResult2.CompareTo(phaseForResult1);
            });
        }

        /// <summary>Contains all settable parameters and configuration information for this estimator.</summary>
        public PronyEstimatorSettings Settings;

        /// <summary>Contains all computed results obtained by this estimator</summary>
        public PronyEstimatorResults  Results;
    }

}
