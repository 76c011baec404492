namespace Gardezo.Maths.SpectralAnalysis
{
  /// <summary>Tells us whether we are dealing with PIM or Return loss data.</summary>
  /// Could be used to modify behaviour here as necessary.
  public enum DataType { PIM, RETURN_LOSS };

  /// <summary>Specifies the spectral window function to be applied to the data</summary>
  public enum WindowFunction { NONE, RECTANGULAR, BLACKMAN, HAMMING, HANN, CHEBYSHEV };
}
