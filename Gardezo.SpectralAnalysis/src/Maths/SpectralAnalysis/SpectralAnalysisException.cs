using System;

namespace Gardezo.Maths.SpectralAnalysis
{
  /// <summary>Exception associated with spectral analysis</summary>
  public class SpectralAnalysisException : Exception
  {
    /// <summary>Constructor</summary>
    public SpectralAnalysisException()
    {
    }

    /// <summary>Constructor</summary>
    public SpectralAnalysisException(string str)
      : base(str)
    {
    }

    /// <summary>Constructor</summary>
    public SpectralAnalysisException(string str, Exception inner)
      : base(str, inner)
    {
    }
  }
}
