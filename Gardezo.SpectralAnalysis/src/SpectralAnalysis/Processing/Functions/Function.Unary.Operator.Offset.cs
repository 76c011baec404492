/*
 * Adds Offset_dB to each point's complex value with the + operator, whatever the trace's units
 * are.
 */
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class OffsetFunction : UnaryOperator
   {
      public double Offset_dB { get; set; }

      protected override ComplexNumber Compute(double x, ComplexNumber y)
      {
         return y + Offset_dB;
      }

      public OffsetFunction()
         :base(null)
      {
      }
   }
}
