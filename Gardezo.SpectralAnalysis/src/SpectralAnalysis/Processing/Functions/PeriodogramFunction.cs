/*
 * Turns a finished frequency sweep into a range profile. Each Process call reads the buffered
 * input trace and acts only when the sweep is both complete and at its end. It first sets the
 * estimator's zero-pad factor from the frequency grid and MaxDistStep_m, then asks
 * PeriodogramEstimator for the profile and publishes it as a new trace over distance in metres.
 * Every property except the two distance limits forwards to the estimator's Settings, so a change
 * takes effect on the next sweep processed. A null input is passed on as null, and any exception
 * goes to the output's OnError.
 */
using System ;
using System.Collections.Generic ;
using System.Diagnostics.CodeAnalysis ;
using Gardezo.Maths.SpectralAnalysis ;
using Gardezo.Platform ;
using Gardezo.Platform.Plots ;
using Gardezo.Platform.Units ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public class PeriodogramFunction : UnaryFunction
      {
      #region Constructors

      /// <summary>
      /// The estimator is built here and receives the settings that the properties below read and
      /// write; the distance step starts at 0.2 m.
      /// </summary>
      public PeriodogramFunction
         (
         DataType dataType ,
         double velocityFactor
         )
         {
         m_estimator = new PeriodogramEstimator(dataType , velocityFactor) ;
         MaxDistStep_m = 0.200 ;
         }

      #endregion
      #region Public members

      public DataType DataType
         {
         get
            {
            return m_estimator.Settings.MeasDataType ;
            }
         set
            {
            m_estimator.Settings.MeasDataType = value ;
            }
         }

      /// <summary>
      /// Gets/sets the ratio between the actual velocity (in a guided medium)
      /// and the true speed of light in vacuum c, i.e., vg/c. The value depends
      /// on the property of the medium surrounding the conductors.
      /// </summary>
      public double VelocityFactor
         {
         get
            {
            return m_estimator.Settings.VelocityFactor ;
            }
         set
            {
            m_estimator.Settings.VelocityFactor = value ;
            }
         }

      public double Zo
         {
         get
            {
            return m_estimator.Settings.Zo ;
            }
         set
            {
            m_estimator.Settings.Zo = value ;
            }
         }

      public WindowFunction Window
         {
         get
            {
            return m_estimator.Settings.Window ;
            }
         set
            {
            m_estimator.Settings.Window = value ;
            }
         }

      public double SidelobeSuppression
         {
         get
            {
            return m_estimator.Settings.SidelobeSuppression ;
            }
         set
            {
            m_estimator.Settings.SidelobeSuppression = value ;
            }
         }

      /// <summary>
      /// Read on every processed sweep and handed to SetOptimalZeroPadFactor together with the
      /// current frequency grid.
      /// </summary>
      public double MaxDistStep_m { get ; set ; }

      /// <summary>
      /// Passed unchanged to GetRangeProfile, so a null value is forwarded as null.
      /// </summary>
      public double? MaxDist_m { get ; set ; }

      #endregion
      #region Function

      public override void Process()
         {
         try
            {
            // Null means the source has no trace, and downstream is told so with a null.
            TraceData data = m_input.Value ;
            if (data == null)
               {
               m_output.OnNext(null) ;
               }
            else if (data.CompleteSweep && data.EndOfSweep)
               {
               // Reached only for a finished full sweep; partial or mid-sweep updates fall through
               // and emit nothing at all, neither null nor a trace.
               IList<double> freqs = data.Points.Keys ;
               // With fewer than two frequencies no profile is computed, and null is emitted
               // instead.
               if (freqs.Count < 2)
                  {
                  m_output.OnNext(null) ;
                  }
               else
                  {
                  // Recomputed every sweep so that the padding follows the frequency list actually
                  // received rather than an earlier one.
                  m_estimator.Settings.SetOptimalZeroPadFactor
                     (
                     freqs ,
                     MaxDistStep_m
                     ) ;
                  PeriodogramEstimatorResults results =
                     m_estimator.GetRangeProfile
                        (
                        data.Points.Keys ,
                        data.Points.Values ,
                        MaxDist_m
                        ) ;
                  // The output has an Undefined type, metres on the x axis, no y unit, the
                  // profile's points, empty NewPoints, both sweep flags set and all power and
                  // bandwidth values null.
                  TraceData td = new TraceData
                     (
                     MeasurementType.Undefined ,
                     Unit.m ,
                     null ,
                     new SortedList<double , ComplexNumber>
                         (
                         results.ComplexPoints
                         ) ,
                     new SortedList<double , ComplexNumber>() ,
                     true ,
                     true ,
                     null ,
                     null ,
                     null ,
                     null
                     ) ;
                  m_output.OnNext(td) ;
                  }
               }
            }
         catch (Exception ex)
            {
            // Errors from the estimator or from building the trace are reported downstream instead
            // of thrown to the caller.
            m_output.OnError(ex) ;
            }
         }

      #endregion
      #region Private members

      /// <summary>
      /// Holds the settings shared by all the forwarding properties and the last computation.
      /// </summary>
      private PeriodogramEstimator m_estimator ;

      #endregion
      }
   }
