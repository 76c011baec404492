using System;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.Maths.SpectralAnalysis
{
  /// <summary>
  /// Configuration settings to be used by this estimator.
  /// </summary>
  public class PronyEstimatorSettings
  {
    #region Public Properties

    /// <summary>
    /// These defaults apply to every constructor overload that does not set them explicitly.
    /// </summary>
    const double Default_Zo = 50;
    const double Default_SVDThreshold = 0.5;
    const int Default_MaximumFaults = 15;
    const bool Default_SVDNoiseReduction = true;

    /// <summary>Gets/sets the type of measured data (PIM or return loss).</summary>
    public DataType MeasDataType
    {
      get
      {
        return m_measDataType;
      }
      set
      {
        m_measDataType = value;
      }
    }

    /// <summary>Gets/sets the velocity factor to be used..
    /// Units: (subunit of metres)/(fraction of speed of light)
    /// Constraint:  must be in range (0.0, 1.0] 
    /// </summary>
    public double VelocityFactor
    {
      get { return m_vf; }
      set
      {
        // The velocity factor scales distance linearly, and zero would break the delay-to-distance
        // and distance-to-delay divisions.
        if (value <= 0.0 || value > 1.0)
        {
            throw new System.ArgumentException($"Invalid velocity factor ({value}).", "VelocityFactor");
        }
        m_vf = value;                                       

      }
    }

    public double Zo
    {
      get { return m_zo; }
      set
      {
          // Zo is a divisor in the PIM dBm conversion, so it must be positive.
          if (value <= 0.0)
          {
              throw new System.ArgumentException($"Invalid system impedance ({value}).", "Zo");
          }
          m_zo = value;
      }
    }

    /// <summary>Gets/sets the FIR filter order.  
    /// If this is set to 0 then the filter order will be half the measured data set size, less one.
    /// Otherwise the filter order will be adhered to.
    /// Used in PronyEstimator.</summary>
    /// throws exception if negative
    public int FilterOrder
    {
      get { return m_filterOrder; }
      set
      {
          if (value < 0.0)
          {
              throw new System.ArgumentException($"Invalid LP filter order ({value}).", "FilterOrder");
          }
          m_filterOrder = value;
      }
    }


    public double SVDThreshold
    {
      get { return m_sVDThreshold; }
      set
      {
        // The threshold is compared with ratios of descending singular values, which lie in [0,
        // 1]. A value of 0 never detects a fault, and a value of 1 makes almost every ratio count.
        if (value < 0.0 || value > 1.0)
          throw new System.ArgumentException($"Invalid SVD threshold ({value}).", "SVDThreshold");
        m_sVDThreshold = value;
      }
    }


    public bool SVDNoiseReduction
    {
      get { return m_sVDNoiseReduction; }
      set
      {
          m_sVDNoiseReduction = value;
      }
    }

    /// <summary>
    /// Gets/sets MaxFaults.
    /// </summary>
    public int MaxFaults
    {
        get { return m_maxFaults; }
        set
        {
            // Any fault count above this, detected by the SVD path, raises an exception, so it
            // must be at least 1.
            if (value <= 0)
            {
                throw new System.ArgumentException($"Invalid MaxFaults value ({value}).", "MaxFaults");
            }
            m_maxFaults = value;
        }
    }
    
    /// <summary>
    /// Gets/Sets SaveDebugInfo.
    /// </summary>
    public bool SaveDebugInfo
    {
        get { return m_saveDebugInfo; }
        set
        {
            m_saveDebugInfo = value;
        }
    }

    #endregion

    #region Constructor

    public PronyEstimatorSettings()
    {
    }

    #endregion

    #region Members

    DataType m_measDataType;
    /// <summary>
    /// There is no default, so this stays 0 until VelocityFactor is set; all estimator constructors
    /// set it.
    /// </summary>
    double m_vf;
    double m_zo = Default_Zo;
    double m_sVDThreshold = Default_SVDThreshold; 
    int m_maxFaults = Default_MaximumFaults;
    bool m_sVDNoiseReduction = Default_SVDNoiseReduction;
    int m_filterOrder = 0;
    bool m_saveDebugInfo = false;

    #endregion
  }
}
