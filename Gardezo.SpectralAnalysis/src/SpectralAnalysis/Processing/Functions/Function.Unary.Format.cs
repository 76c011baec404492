/*
 * Re-expresses an input trace in the chosen x and y units. Each point is converted, reduced to its
 * real part, optionally coerced into a per-unit range and pushed to m_output in a new trace.
 * XUnit, YUnit and SetUnits rerun Process at once when a value changes, so the output follows a
 * unit change without waiting for new input. SetUnits changes both units with a single Process
 * call.
 */
using System;
using System.Collections.Generic;

using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{     
   public class FormatFunction : UnaryFunction
   {
      private Unit m_xUnit;
      private Unit m_yUnit;

      /// <summary>
      /// Maps a unit to a Range that values in that unit are moved into; with no table given it is
      /// empty, and no coercion happens.
      /// </summary>
      private Dictionary<Unit, Range> m_unitCoercian;

      public FormatFunction(Dictionary<Unit, Range> unitCoercion = null)
      {
         m_unitCoercian = unitCoercion ?? new Dictionary<Unit, Range>();
      }
      public Unit XUnit
      {
         get
         {
            return m_xUnit;
         }
         set
         {
            if (value != m_xUnit)
            {
               m_xUnit = value;
               Process();
            }
         }
      }
      public Unit YUnit
      {
         get
         {
            return m_yUnit;
         }
         set
         {
            if (value != m_yUnit)
            {
               m_yUnit = value;
               Process();
            }
         }
      }
      public void SetUnits(Unit xUnit, Unit yUnit)
      {
         if (xUnit != m_xUnit || yUnit != m_yUnit)
         {
            m_xUnit = xUnit;
            m_yUnit = yUnit;
            Process();
         }
      }

      public override void Process()
      {
         try
         {
            TraceData inputTrace = m_input.Value;

            // A null input, or units that cannot be converted from the input's, gives a null
            // output rather than an error.
            if (inputTrace == null || 
                !m_xUnit.CanConvert(inputTrace.XUnit) ||
                !m_yUnit.CanConvert(inputTrace.YUnit))
            {
               m_output.OnNext(null);
            }
            else
            {
               TraceData outputTrace = new TraceData(inputTrace.Type, m_xUnit, m_yUnit, 
                                                     new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(),
                                                     inputTrace.EndOfSweep, inputTrace.CompleteSweep,
                                                     inputTrace.P1_dBm, inputTrace.P2_dBm, inputTrace.IFBandwidth_kHz, inputTrace.HPBandwidth_kHz);
               for (int i = 0; i < inputTrace.Points.Count; i++)
               {
                  double x = Units.Convert(m_xUnit, inputTrace.Points.Keys[i], inputTrace.XUnit);
                  // The input's P1_dBm and P2_dBm go into the conversion. Only the real part is
                  // kept, so every output point has a zero imaginary part.
                  double y = Units.Convert(m_yUnit, inputTrace.Points.Values[i], inputTrace.YUnit, inputTrace.P1_dBm, inputTrace.P2_dBm).Real;

                  // VSWR cannot be below 1, so such results become positive infinity.
                  if (m_yUnit == Unit.VSWR && y < 1.0) // Invalid reflection.
                  {
                     y = Double.PositiveInfinity;
                  }

                  if (m_unitCoercian.ContainsKey(m_xUnit))
                     x = m_unitCoercian[m_xUnit].GetClosestValueInRange(x);
                  if (m_unitCoercian.ContainsKey(m_yUnit))
                     y = m_unitCoercian[m_yUnit].GetClosestValueInRange(y); 

                  // Output keys are the converted and possibly coerced x values, so two inputs
                  // landing on one x keep only the later value. New points are still looked up by
                  // the input's original key.
                  outputTrace.Points[x] = new ComplexNumber(y, 0);
                  if (inputTrace.NewPoints.ContainsKey(inputTrace.Points.Keys[i]))
                     outputTrace.NewPoints[x] = new ComplexNumber(y, 0);
               }

               m_output.OnNext(outputTrace);
            }
         }
         catch (Exception e)
         {
            m_output.OnError(e); 
         }
      }
   }
}
