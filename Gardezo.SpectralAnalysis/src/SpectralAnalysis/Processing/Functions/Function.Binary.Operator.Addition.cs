/*
 * Adds trace A's value to trace B's at each paired index through BinaryOperator's Compute hook.
 */
using Gardezo.Platform;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class AdditionFunction : BinaryOperator
   {
      public AdditionFunction()
      {
      }

      protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
      {
         return a + b;
      }
   }
}
