/*
 * Wraps the real part of every point into about −180 to 180 with a period of 360 and returns it
 * with a zero imaginary part; the input's measurement type is kept.
 */
using Gardezo.Platform ;
using Gardezo.Platform.Plots ;
using Gardezo.Platform.Units ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public class WrapPhaseFunction : UnaryOperator
      {
      #region UnaryOperator

      protected override ComplexNumber Compute
         (
         double x , 
         ComplexNumber y
         )
         {
         // C# % keeps the sign of the dividend: 370 gives 10, 190 gives −170 and −190 gives 170.
         // Exactly 180 and −180 are left unchanged.
         double value = y.Real % 360 ;
         if (value > 180)
            {
            value -= 360 ;
            }
         else if (value < -180)
            {
            value += 360 ;
            }
         return new ComplexNumber(value , 0) ;
         }

      #endregion
      #region Constructors

      public WrapPhaseFunction()
         :
         base(null)
         {
         }

      #endregion
      }
   }
