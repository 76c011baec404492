/*
 * Divides trace A's value by trace B's at each paired index through BinaryOperator's Compute hook.
 */
using Gardezo.Platform;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class DivisionFunction : BinaryOperator
   {
      public DivisionFunction()
      {
      }

      protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
      {
         return a / b;
      }
   }
}
