/*
 * Raises every complex point of the input trace to the power N with ComplexMath.Pow and keeps each
 * abscissa; an optional type replaces the input's measurement type on the output.
 */
using Gardezo.Platform ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public class PowFunction : UnaryOperator
      {
      #region Constructors

      public PowFunction
         (
         double n ,
         MeasurementType? type = null
         )
         : base(type)
         {
         N = n ;
         }

      #endregion
      #region Public members

      /// <summary>
      /// Read for each point inside Compute, so a change applies from the next Process call onward.
      /// </summary>
      public double N { get ; set ; }

      #endregion
      #region UnaryOperator

      protected override ComplexNumber Compute
         (
         double x ,
         ComplexNumber a
         )
         {
         return ComplexMath.Pow(a , N) ;
         }

      #endregion
      }
   }
