/*
 * A binary operator whose per-point result is the complex difference a − b, the first operand
 * minus the second.
 */
using Gardezo.Platform ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public class SubtractionFunction : BinaryOperator
      {
      #region BinaryOperator

      protected override ComplexNumber Compute
         (
         ComplexNumber a ,
         ComplexNumber b
         )
         {
         return a - b ;
         }

      #endregion
      }
   }
