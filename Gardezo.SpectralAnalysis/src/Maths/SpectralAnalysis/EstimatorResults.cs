/*
 * Holds one estimator's range profile: complex values keyed by distance, their log-magnitude form,
 * the sweep parameters behind them and the detected peaks. Setting ComplexPoints rebuilds the
 * log-magnitude points through GetLogMag, which reads the current data type and impedance, so
 * MeasDataType and Zo need to be set before ComplexPoints. Setting Peaks picks the largest peak
 * and caches its distance and magnitude for DistanceToFault_m and MagnitudeOfFault_logMag. Most
 * getters throw SpectralAnalysisException until complex points exist.
 */
using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public class EstimatorResults
    {
        protected DataType m_measDataType;

        protected double m_zo;
        protected double m_BW_MHz;
        protected double m_vf;
        /// <summary>
        /// m_dtf and m_mof hold the distance and magnitude of the largest peak. The Peaks setter
        /// refreshes both and sets them to NaN when there are no peaks.
        /// </summary>
        protected double m_dtf;
        protected double m_mof;

        protected Dictionary<double, ComplexNumber> m_complexPoints;
        protected Dictionary<double, double> m_points;
        protected Dictionary<double, double> m_peaks = new();

        /// <summary>
        /// numPts only sets the initial capacity. NumPts stays 0, and the guarded getters keep
        /// throwing, until ComplexPoints is given a non-empty dictionary.
        /// </summary>
        public EstimatorResults(int numPts)
        {
            m_complexPoints = new Dictionary<double, ComplexNumber>(numPts);
            m_points = new Dictionary<double, double>(numPts);
        }

        public int NumPts => m_complexPoints.Count;

        public double Zo
        {
            get
            {
                if(NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_zo;
            }
            internal set
            {
                // Zero or negative impedance is rejected, because GetLogMag divides by it for PIM
                // data.
                if(value <= 0)
                {
                    throw new ArgumentException("Invalid system impedance.", "m_Zo");
                }
                m_zo = value;
            }
        }

        public double SweepBandwidth_MHz
        { 
			get
			{
                if(NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_BW_MHz;
            }
			internal set
			{
                if(value <= 0.0)
                {
                    throw new ArgumentException("Invalid sweep bandwidth.", nameof(m_BW_MHz));
                }
                m_BW_MHz = value;
            }
		}

        public double VelocityFactor
        {
			get
			{
                if(NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_vf;
            }
			internal set
			{
                // Accepts values in (0, 1]: 0.82 passes, while 0 and 1.01 throw.
                if((value <= 0.0) || (value > 1.0))
                {
                    throw new ArgumentException("Invalid velocity factor.", nameof(m_vf));
                }
                m_vf = value;
            }
		}

        public DataType MeasDataType
        {
			get
			{
                if(NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_measDataType;
            }
			internal set
			{
                m_measDataType = value;
            }
		}

        public Dictionary<double, double> Points
        {
            get
            {
                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_points;
            }
        }

        public Dictionary<double, ComplexNumber> ComplexPoints
        { 
			get
			{
                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                return m_complexPoints;
            }
			internal set
			{
                m_complexPoints = value;
                // Log-magnitude points are rebuilt on every assignment, key for key, so Points
                // always has the same distances as ComplexPoints.
                var logMagPoints = new Dictionary<double, double>(m_complexPoints.Count);
                foreach(KeyValuePair<double, ComplexNumber> entry in m_complexPoints)
                {
                    logMagPoints[entry.Key] = GetLogMag(entry.Value);
                }
                m_points = logMagPoints;
            }
		}

        public double GetLogMag(ComplexNumber c)
        {
            // PIM uses the same formula as EstimatorUtils.ToLogMag with this object's impedance.
            // Any other data type is treated as return loss, where a magnitude of 0.1 gives
            // 20·log10(0.1) = -20 dB.
            return m_measDataType switch
            {
				DataType.PIM =>
                // PIM
				10.0 * Math.Log10(1000.0 * ComplexMath.Norm(c) / 2.0 / m_zo),
				_ =>
                // RL
				20.0 * Math.Log10(ComplexMath.Mag(c)),
			};
        }

        public double NativeResolution_m
        {
            get
            {
                if (NumPts == 0)
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No results available.");
                }
                // With a velocity factor of 0.82 and a 100 MHz sweep this gives 150·0.82/100 =
                // 1.23 m.
                return 150.0 * m_vf / m_BW_MHz;
            }
        }

        public Dictionary<double, double> Peaks
        { 
			get { return m_peaks; }
			internal set
			{
                m_peaks = value;
                if ((m_peaks != null) && (m_peaks.Count > 0))
                {
                    // Find location of maximum peak
                    double dist = -1.0;
                    foreach (double key in m_peaks.Keys)
                    {
                        // The -1.0 start marks that no candidate has been found yet. Because the
                        // comparison is strict, the first key met in enumeration order wins when
                        // two peaks are equal. For peaks {10: -90, 25: -70} the result is distance
                        // 25 and magnitude -70.
                        if ((dist == -1.0) || (m_peaks[key] > m_peaks[dist]))
                        {
                            dist = key;
                        }
                    }
                    m_dtf = dist;
                    m_mof = m_peaks[dist];
                }
                else
                {
                    m_dtf = m_mof = double.NaN;
                }
            }
		}

        internal void SetPeaks(double[] dist, double[] mag)
        {
            // dist and mag are parallel arrays, and mag needs at least as many entries as dist. A
            // repeated distance keeps the last magnitude given for it.
            var peaks = new Dictionary<double, double>(dist.Length);
            for (int i = 0; i < dist.Length;  i++)
            {
                peaks[dist[i]] = mag[i];
            }
            Peaks = peaks;
        }

        public Dictionary<double, double> GetPeaks(double limit)
        {
            var peaksAboveLimit = new Dictionary<double, double>();
            foreach (double key in m_peaks.Keys)
            {
                // Only peaks strictly above limit are kept, so a peak equal to limit is left out;
                // no match gives an empty dictionary.
                if (m_peaks[key] > limit)
                {
                    peaksAboveLimit[key] = m_peaks[key];
                }
            }
            return peaksAboveLimit;
        }

        public double DistanceToFault_m
        {
            get
            {
                // Throws when no peaks are set, instead of returning the NaN that the Peaks setter
                // stores for that case.
                if ((m_peaks == null) || (m_peaks.Count == 0))
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No peaks found."); 
                }
                return m_dtf;
            }
        }

        public double MagnitudeOfFault_logMag
        {
			get
			{
                 if ((m_peaks == null) || (m_peaks.Count == 0))
                {
                    throw new SpectralAnalysisException("EstimatorResults class:  No peaks found.");
                }
                return m_mof;
            }
        }
    }
}
