/*
 * Turns a completed input sweep into a range profile with a ModifiedCovarianceEstimator. On an
 * end-of-sweep trace it sets the estimator's zero-pad factor from the input x values and
 * MaxDistStep, computes the profile and pushes it as a trace over Unit.m. Inputs that are not the
 * end of a sweep produce no output, so subscribers keep the previous profile, while a null input
 * clears the output. Every setting except MaxDistStep passes straight through to the estimator's
 * Settings.
 */
using System;
using System.Collections.Generic;

using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;

using Gardezo.Maths;
using Gardezo.Maths.SpectralAnalysis;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public class ModifiedCovarianceFunction : UnaryFunction
   {
      private ModifiedCovarianceEstimator m_estimator;

      /// <summary>
      /// Setters change only the estimator's Settings and do not call Process, so a change takes
      /// effect at the next end-of-sweep input.
      /// </summary>
      public DataType DataType
      {
         get
         {
            return m_estimator.Settings.MeasDataType;
         }
         set
         {
            m_estimator.Settings.MeasDataType = value;
         }
      }
      public int MaxInputLength
      {
         get
         {
            return m_estimator.Settings.MaxInputLength;
         }
         set
         {
            m_estimator.Settings.MaxInputLength = value;
         }
      }
      public double VelocityFactor
      {
         get
         {
            return m_estimator.Settings.VelocityFactor;
         }
         set
         {
            m_estimator.Settings.VelocityFactor = value;
         }
      }
      public double Zo
      {
         get
         {
            return m_estimator.Settings.Zo;
         }
         set
         {
            m_estimator.Settings.Zo = value;
         }
      }
      public double SVDThreshold
      {
         get
         {
            return m_estimator.Settings.SVDThreshold;
         }
         set
         {
            m_estimator.Settings.SVDThreshold = value;
         }
      }
      public bool SVDNoiseReduction
      {
         get
         {
            return m_estimator.Settings.SVDNoiseReduction;
         }
         set
         {
            m_estimator.Settings.SVDNoiseReduction = value;
         }
      }
      public int MaxFaults
      {
         get
         {
            return m_estimator.Settings.MaxFaults;
         }
         set
         {
            m_estimator.Settings.MaxFaults = value;
         }
      }
      public int FilterOrder
      {
         get
         {
            return m_estimator.Settings.FilterOrder;
         }
         set
         {
            m_estimator.Settings.FilterOrder = value;
         }
      }
      public double ExtrapolationFactor
      {
         get
         {
            return m_estimator.Settings.ExtrapolationFactor;
         }
         set
         {
            m_estimator.Settings.ExtrapolationFactor = value;
         }
      }
      public WindowFunction Window
      {
         get
         {
            return m_estimator.Settings.Window;
         }
         set
         {
            m_estimator.Settings.Window = value;
         }
      }
      public double SidelobeSuppression
      {
         get
         {
            return m_estimator.Settings.SidelobeSuppression;
         }
         set
         {
            m_estimator.Settings.SidelobeSuppression = value;
         }
      }
      /// <summary>
      /// Kept here rather than in Settings. It only feeds SetOptimalZeroPadFactor, and the
      /// constructor sets it to 0.2.
      /// </summary>
      public double MaxDistStep { get; set; }

      public ModifiedCovarianceFunction(DataType dataType)
      {
         // The data type is given to the estimator's constructor; the DataType property later
         // reads and writes Settings.MeasDataType.
         m_estimator = new ModifiedCovarianceEstimator(dataType, 0.82);
         MaxDistStep = .2;
      }

      public override void Process()
      {
         try
         {
            TraceData inputTrace = m_input.Value;

            if (inputTrace == null)
            {
               m_output.OnNext(null);
            }
            else
            {
               // Partial sweeps are skipped without notifying anyone, and m_output.Value keeps the
               // last profile.
               if (inputTrace.EndOfSweep)
               {
                  // Recomputed on every sweep from the current x values, so a change of span or
                  // point count is picked up.
                  m_estimator.Settings.SetOptimalZeroPadFactor(inputTrace.Points.Keys, MaxDistStep);

                  var modifiedCovariance = m_estimator.GetRangeProfile(inputTrace.Points.Keys, inputTrace.Points.Values);

                  // The result is a Raw trace in Unit.m with no y unit, no new points and both
                  // sweep flags set. The input's power and bandwidth values are not carried over.
                  var outputTrace = new TraceData(MeasurementType.Raw, Unit.m, null, new SortedList<double, ComplexNumber>(modifiedCovariance.ComplexPoints), new SortedList<double, ComplexNumber>(), true, true);
                  
                  m_output.OnNext(outputTrace);
               }
            }
         }
         catch (Exception e)
         {
            m_output.OnError(e); 
         }
      }
   }
}
