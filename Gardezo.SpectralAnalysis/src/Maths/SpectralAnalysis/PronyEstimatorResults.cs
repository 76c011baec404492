using System;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Pim;


namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>Stores all results associated with a Prony's Filter estimation run.</summary>
    public class PronyEstimatorResults : EstimatorResults, IEstimatorResults
    {
      /// <summary>Constructor</summary>
      /// <param name="numPts">The number of points in the result set</param>
      public PronyEstimatorResults(int numPts)
        : base(numPts)
      {
        // A count of zero marks a placeholder with no data. The getters guarded by NumPts throw
        // until a real run replaces it.
        if (numPts == 0)
        {
          m_singularValues = null;
          m_attenCoeff_Nepperm = null;
          return;
        }

        // There is one attenuation slot per pole, indexed in the same phase-sorted order as the
        // distances.
        m_attenCoeff_Nepperm = new double[numPts];
        for (int i = 0; i < numPts; i++)
        {
          m_attenCoeff_Nepperm[i] = 0.0;
        }
      }



        #region Public Properties

        /// <summary>Returns real-valued singular values obtained from Hankel matrix.
        /// Array size equals the number of points in the measured data.
        /// Used in PronyEstimator SVDNoiseReduction.</summary>
        public double[] SingularValueVect
      {
        get
        {
          if (NumPts == 0)
          {
            throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
          }
          double[] retVal;
          if (m_singularValues == null)
          {
            retVal = null;
          }
          else
          {
            // A copy is returned so that callers cannot change the stored singular values.
            retVal = new double[m_singularValues.Length];

            for (int i = 0; i < m_singularValues.Length; i++)
            {
              retVal[i] = m_singularValues[i];
            }
          }

          return retVal;
        }

        // The input is copied, so later changes to the caller's array have no effect. Null is kept
        // and means the SVD path was not used.
        internal set
        {
          if(value == null)
          {
            m_singularValues = null;
            return;
          }
          m_singularValues = new double[value.Length];

          for (int i = 0; i < value.Length; i++)
          {
            m_singularValues[i] = value[i];
          }
        }
      }

      /// <summary>Returns the number of PIM/Return-Loss faults (negative attn coeffs).
      /// Used in PronyEstimator SVDNoiseReduction.</summary>
      public int NumFaults
      {
          get
          {
              if (NumPts == 0)
              {
                  throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
              }

              return m_numFaults;
          }

          internal set
          {
              // Zero is allowed, although the estimator throws before storing a zero fault count
              // from the SVD path.
              if (value < 0)
              {
                  throw new System.ArgumentException("PronyEstimatorResults class: Number of faults cannot be less than zero.");
              }

              m_numFaults = value;
          }
      }

      /// <summary>Returns LP filter order.
      /// Used in PronyEstimator.</summary>
      /// throws InvalidArgument exception if out of range
      public int FilterOrder
      {
          get
          {
              if (NumPts == 0)
              {
                  throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
              }

              return m_filterOrder;
          }

          internal set
          {
              if(value < 0)
              {
                  throw new System.ArgumentException("Invalid LP filter order.", "m_FilterOrder");
              }
              m_filterOrder = value;
          }
      }
        #endregion

        #region Public Methods

        /// <summary>Gets the attenuation coefficient at the given index in Nepper per metre units.
        /// Used in PronyEstimator.</summary>
        public double GetAttenCoeff_Nepperm(int idx)
        {
          if (NumPts == 0)
          {
            throw new SpectralAnalysisException("PronyEstimatorResults class:  No results available.");
          }
          // idx must be less than the count passed to the constructor, which is the filter order.
          return m_attenCoeff_Nepperm[idx];
        }

        /// <summary>Sets the attenuation coefficient at the given index in Nepper per metre units.
        /// Used in PronyEstimator.</summary>
        internal void SetAttenCoeff_Nepperm(int idx, double attenCoeff_Nepperm)
        {
          // Only a zero-count instance has a null array, so attenuations cannot be set on the
          // placeholder results.
          if (m_attenCoeff_Nepperm == null)
          {
            throw new SpectralAnalysisException("PronyEstimatorResults class:  Attenuation coefficient array is uninitialised.");
          }

          m_attenCoeff_Nepperm[idx] = attenCoeff_Nepperm;
        }

        /// <summary>Gets the singular value (real) at the given index.
        /// Used in PronyEstimator.</summary>
        public double GetSingularValue(int idx)
        {
            if (m_singularValues == null)
            {
              throw new SpectralAnalysisException("PronyEstimatorResults class:  No singular value results are available.");
            }
            return m_singularValues[idx];
        }


        /// <summary>Sets the singular value (real) at the given index.
        /// Used in PronyEstimator.</summary>
        internal void SetSingularValue(int idx, double singularValue)
        {
            if (m_singularValues == null)
            {
                throw new SpectralAnalysisException("PronyEstimatorResults class:  Singular value vector is uninitialised.");
            }
            m_singularValues[idx] = singularValue;
        }



        #endregion

        double[] m_singularValues;
        double[] m_attenCoeff_Nepperm;
        int m_numFaults;
        int m_filterOrder;

    }
}
