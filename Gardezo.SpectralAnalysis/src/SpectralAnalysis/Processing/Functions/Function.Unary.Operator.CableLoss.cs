/*
 * Scales each value by 10^(2·CableLoss_dB_per_m·x/20); for example, 0.5 with x = 2 gives 10^0.1 ≈
 * 1.26.
 */
using System;

using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class CableLossFunction : UnaryOperator
   {
      public double CableLoss_dB_per_m { get; set; }

      protected override ComplexNumber Compute(double x, ComplexNumber y)
      {
         return y * Math.Pow(10, 2 * CableLoss_dB_per_m * x / 20);
      }

      public CableLossFunction()
         :base(null)
      {
      }
   }
}
