/*
 * Picks the larger of two values for HoldFunction: by real part when the input is Scalar, else by
 * magnitude. A tie keeps the first, held argument.
 */
using Gardezo.Platform;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class MaxHoldFunction : HoldFunction
   {
      public MaxHoldFunction()
      {
      }

      protected override ComplexNumber Select(ComplexNumber a, ComplexNumber b)
      {
         if (m_input.Value.Scalar)
         {
            return a.Real >= b.Real ? a : b;
         }
         else
         {
            return ComplexMath.Mag(a) >= ComplexMath.Mag(b) ? a : b;
         }
      }
   }
}
