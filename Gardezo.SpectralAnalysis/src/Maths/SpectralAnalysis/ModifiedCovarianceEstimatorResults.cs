using Gardezo.Platform;
using Gardezo.Platform.Pim;
using System;

namespace Gardezo.Maths.SpectralAnalysis
{
    #region Modified Covariance Estimator Results Class

    /// <summary>
    /// The results hold only copies of the arrays passed in or handed out, so callers cannot alter
    /// the stored state. NumPts == 0 marks an empty result, and most getters throw in that case.
    /// </summary>
    public class ModifiedCovarianceEstimatorResults : EstimatorResults, IEstimatorResults
    {
        #region Private Fields

        /// <summary>
        /// Results of performing SVD on input signal.
        /// </summary>
        private double[] m_singularValues;

        /// <summary>
        /// Number of singular values that were used in low-rank approximation of SVD result.
        /// </summary>
        private int m_numFaults;

        /// <summary>
        /// Frequency vector after extrapolation.
        /// </summary>
        private double[] m_freqExtrap_kHz;

        /// <summary>
        /// Complex vector after signal extrapolation.
        /// </summary>
        private Gardezo.Platform.ComplexNumber[] m_vcplxExtrap;

        /// <summary>
        /// MCOV filter order.
        /// </summary>
        private int m_filterOrder;

        /// <summary>
        /// Zero padding factor.
        /// </summary>
        private int m_zeroPadFactor;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Zero points represents the placeholder result that exists before any analysis has run.
        /// </summary>
        public ModifiedCovarianceEstimatorResults(int numPts) :
            base(numPts)
        {
            if (numPts == 0)
            {
                m_singularValues = null;
                m_freqExtrap_kHz = null;
                m_vcplxExtrap = null;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the array of singular values (i.e. signal strengths
        /// of individual synthetic sinsuoidal faults) resulting from 
        /// singular value decomposition.
        /// </summary>
        /// <remarks>
        /// The length of this vector is the same as the filter order.
        /// </remarks>
        public double[] SingularValueVect
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                double[] result;
                if (m_singularValues == null)
                    result = null;
                else
                {
                    result = new double[m_singularValues.Length];
                    for (int k = 0; k < m_singularValues.Length; ++k)
                        result[k] = m_singularValues[k];
                }
                return result;
            }
            internal set
            {
                if (value == null)
                    m_singularValues = null;
                else
                {
                    m_singularValues = new double[value.Length];
                    for (int k = 0; k < value.Length; ++k)
                        m_singularValues[k] = value[k];
                }
            }
        }

        public int NumFaults
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                return m_numFaults;
            }
            internal set
            {
                if (value < 0)
                    throw new ArgumentException("ModifiedCovarianceEstimatorResults class: Number of faults cannot be less than zero.");
                m_numFaults = value;
            }
        }

        public int FilterOrder
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                return m_filterOrder;
            }
            internal set
            {
                if (value < 0)
                    throw new ArgumentException("Invalid LP filter order.", "m_FilterOrder");
                m_filterOrder = value;
            }
        }

        /// <summary>
        /// This is derived from the stored frequency vectors rather than from the setting, so it
        /// reflects the actual rounded extension. For example, 100 points extended to 300 gives
        /// about 3.02.
        /// </summary>
        public double ExtrapolationFactor
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                return ExtrapolatedSweepBandwidth_MHz / SweepBandwidth_MHz;
            }
        }

        public int ZeroPadFactor
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                return m_zeroPadFactor;
            }
            internal set
            {
                if (value <= 0)
                    throw new ArgumentException("PeriodogramEstimatorResults class: Zero pad factor must be greater than zero.", "m_zeroPadFactor");
                m_zeroPadFactor = value;
            }
        }

        /// <summary>
        /// Extrapolated sweep bandwidth in MHz.
        /// Since at present, the sweep bandwidth can only be uniform, this will be equal to the
        /// frequency difference between the first and last sweep points.
        /// </summary>
        public double ExtrapolatedSweepBandwidth_MHz
        {
            get
            {
                // Check if result vector is valid
                if (m_freqExtrap_kHz == null)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: Extrapolated frequency vector not assigned yet.");

                return (m_freqExtrap_kHz[m_freqExtrap_kHz.Length - 1] - m_freqExtrap_kHz[0]) / 1000.0;
            }
        }

        /// <summary>
        /// Theoretical enhanced range resolution in metres.
        /// </summary>
        public double EnhancedResolution_m
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                // Here 150 is c / 2 in metres times microseconds, so resolution = vf * c / (2 *
                // BW). For example, with vf = 0.8 and a bandwidth of 60 MHz, the resolution is 2
                // m.
                return 150.0 * m_vf / ExtrapolatedSweepBandwidth_MHz;
            }
        }

        /// <summary>
        /// Theoretical enhanced range resolution in feet.
        /// </summary>
        public double EnhancedResolution_ft
        {
            get
            {
                if (NumPts == 0)
                    throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No results available.");
                return EnhancedResolution_m * 3.2808399;
            }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// This throws when SVD was not used, because no singular values are stored. idx is not
        /// range-checked beyond the array's own bounds.
        /// </summary>
        public double GetSingularValue(int idx)
        {
            if (m_singularValues == null)
                throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  No singular value results are available.");
            return m_singularValues[idx];
        }

        internal void SetSingularValue(int idx, double singularValue)
        {
            if (m_singularValues == null)
                throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults class:  Singular value vector is uninitialised.");
            m_singularValues[idx] = singularValue;
        }

        /// <summary>
        /// Gets extrapolated frequency and signal vectors.
        /// </summary>
        public void GetExtrapolatedSpectrum(out double[] freqExtrap_kHz, out Gardezo.Platform.ComplexNumber[] vcplxExtrap)
        {
            /* Check if extrapolated output vectors are available. */
            if ((m_freqExtrap_kHz == null) || (m_vcplxExtrap == null))
                throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: No extrapolated frequency and/or signal results are available.");

            freqExtrap_kHz = new double[m_freqExtrap_kHz.Length];
            vcplxExtrap = new Gardezo.Platform.ComplexNumber[m_vcplxExtrap.Length];
            for (int j = 0; j < m_freqExtrap_kHz.Length; ++j)
            {
                freqExtrap_kHz[j] = m_freqExtrap_kHz[j];
                vcplxExtrap[j] = m_vcplxExtrap[j];
            }
        }

        /// <summary>
        /// Gets extrapolated frequency and logarithmic magnitude and
        /// phase vectors.
        /// </summary>
        /// <param name="freqExtrap_kHz">Extrapolated frequency vector in kHz.</param>
        /// <param name="logMag">Extrapolated signal vector in logarithmic format.</param>
        /// <param name="phaseDeg">Extrapolated signal phase vector in degrees.</param>
        public void GetExtrapolatedSpectrum(out double[] freqExtrap_kHz, out double[] logMag, out double[] phaseDeg)
        {
            /* Check if extrapolated output vectors are available. */
            if ((m_freqExtrap_kHz == null) || (m_vcplxExtrap == null))
                throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: No extrapolated frequency and/or signal results are available.");

            freqExtrap_kHz = new double[m_freqExtrap_kHz.Length];
            logMag = new double[m_vcplxExtrap.Length];
            phaseDeg = new double[m_vcplxExtrap.Length];
            for (int j = 0; j < m_freqExtrap_kHz.Length; ++j)
            {
                freqExtrap_kHz[j] = m_freqExtrap_kHz[j];
                // The conversion matches the checks used in the estimator. LogMag data is turned
                // into dBm using power = |v|^2 / (2 * Zo) in milliwatts. Other data types use 20 *
                // log10 of the magnitude.
                if (m_measDataType == DataType.PIM)
                    logMag[j] = 10.0 * Math.Log10((1000.0 * ComplexMath.Norm(m_vcplxExtrap[j])) / 2.0 / m_zo);
                else
                    logMag[j] = 20.0 * Math.Log10(ComplexMath.Mag(m_vcplxExtrap[j]));
                phaseDeg[j] = ComplexMath.Phase(m_vcplxExtrap[j]) * 180.0 / Math.PI;
            }
        }

        internal void SaveExtrapolatedSpectrum(double[] freqExtrap_kHz, Gardezo.Platform.ComplexNumber[] vcplxExtrap)
        {
            if (freqExtrap_kHz.Length != vcplxExtrap.Length)
                throw new SpectralAnalysisException("ModifiedCovarianceEstimatorResults: Extrapolated frequency & signal vectors must have equal lengths.");
            m_freqExtrap_kHz = new double[freqExtrap_kHz.Length];
            m_vcplxExtrap = new Gardezo.Platform.ComplexNumber[vcplxExtrap.Length];
            for (int j = 0; j < m_freqExtrap_kHz.Length; ++j)
            {
                m_freqExtrap_kHz[j] = freqExtrap_kHz[j];
                m_vcplxExtrap[j] = vcplxExtrap[j];
            }
        }
        #endregion

    }
    #endregion
}
