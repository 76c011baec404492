/*
 * Maps a trace point by point. Each Process call reads the buffered input and builds an output
 * trace that copies the units, sweep flags and power and bandwidth values. It runs the abstract
 * Compute on every (abscissa, ordinate) pair and marks an output point as new only where that
 * abscissa is in the input's NewPoints. The output keeps the input's measurement type unless a
 * type was given to the constructor. A null input yields null, and exceptions go to the output's
 * OnError.
 */
using System ;
using System.Collections.Generic ;
using Gardezo.Platform ;
using Gardezo.Platform.Plots ;
using Gardezo.Platform.Units ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public abstract class UnaryOperator : UnaryFunction
      {
      #region Constructors

      public UnaryOperator
         (
         MeasurementType? type = null
         )
         {
         m_type = type ;
         }

      #endregion
      #region Function

      public override void Process()
         {
         try
            {
            TraceData x = m_input.Value ;
            if (x == null)
               {
               m_output.OnNext(null) ;
               }
            else
               {
               // If m_type is null the input's type is kept; otherwise the given type replaces it.
               TraceData y = new TraceData
                  (
                  m_type == null ? 
                     x.Type :
                     m_type.GetValueOrDefault() ,
                  x.XUnit ,
                  x.YUnit ,
                  new SortedList<double , ComplexNumber>() ,
                  new SortedList<double , ComplexNumber>() ,
                  x.EndOfSweep ,
                  x.CompleteSweep ,
                  x.P1_dBm ,
                  x.P2_dBm ,
                  x.IFBandwidth_kHz ,
                  x.HPBandwidth_kHz
                  ) ;
               // Compute runs over all points, not only the new ones, so the whole output trace is
               // rebuilt on each call.
               for (int i = 0 ; i < x.Points.Count ; ++i)
                  {
                  double      abscissa  = x.Points.Keys[i] ;
                  ComplexNumber ordinate  = x.Points.Values[i] ;
                  ComplexNumber y_ordinate = Compute
                     (
                     abscissa ,
                     ordinate
                     ) ;
                  y.Points[abscissa] = y_ordinate ;
                  // Keeps the output's new-point set aligned with the input's, so downstream sees
                  // the same incremental update.
                  if (x.NewPoints.ContainsKey(abscissa))
                     {
                     y.NewPoints[abscissa] = y_ordinate ;
                     }
                  }
               m_output.OnNext(y) ;
               }
            }
         catch (Exception ex)
            {
            m_output.OnError(ex) ;
            }
         }

      #endregion
      #region Abstract members

      /// <summary>
      /// Receives the abscissa and the ordinate of one point; an implementation may ignore the
      /// abscissa, as the power and phase-wrapping operators do.
      /// </summary>
      protected abstract ComplexNumber Compute
         (
         double x ,
         ComplexNumber y
         ) ;

      #endregion
      #region Private members

      private MeasurementType? m_type ;

      #endregion
      }
   }
