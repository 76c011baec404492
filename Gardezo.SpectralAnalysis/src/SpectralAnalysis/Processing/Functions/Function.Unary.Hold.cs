/*
 * Keeps a running hold between the trace this function last produced and each new input, with the
 * subclass's Select choosing which value survives. Process reads its previous result back from
 * m_output.Value, so that buffer carries the state between calls. Reset restarts the hold by
 * pushing the current input unchanged. A time x axis is treated as a scrolling record; any other
 * axis is treated as a fixed grid matched by index.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{ 
   public abstract class HoldFunction : UnaryFunction
   {
      protected abstract ComplexNumber Select(ComplexNumber a, ComplexNumber b);

      /// <summary>
      /// With no input yet this pushes null, and the next Process then copies the input unchanged.
      /// </summary>
      public void Reset()
      {
         m_output.OnNext(m_input.Value);
      }

      public override void Process()
      {
         try
         {
            TraceData inputTrace = m_input.Value;
            TraceData outputTrace = m_output.Value;

            if (inputTrace == null)
            {
               m_output.OnNext(null);
               return;
            }

            TraceData output = new TraceData(inputTrace.Type, inputTrace.XUnit, inputTrace.YUnit,
                                             new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(),
                                             inputTrace.EndOfSweep, inputTrace.CompleteSweep,
                                             inputTrace.P1_dBm, inputTrace.P2_dBm, inputTrace.IFBandwidth_kHz, inputTrace.HPBandwidth_kHz);
            if (inputTrace.XUnit.GetCategory() == UnitCategory.Time)
            {
               // lx starts at -1, so with no earlier output every input point with x above -1 is
               // appended and the first one is taken as is.
               double lx = -1;
               ComplexNumber? ly = null;

               if (outputTrace != null)
               {
                  // With an empty input this is -1, so every earlier output point at or above -1
                  // is kept.
                  double firstInputX = inputTrace.Points.Count > 0 ? inputTrace.Points.Keys.First() : -1;

                  for (int i = 0; i < outputTrace.Points.Count; i++)
                  {
                     double x = outputTrace.Points.Keys[i];

                     if (x >= firstInputX)
                     {
                        output.Points[x] = outputTrace.Points.Values[i];
                     }
                  }

                  if (outputTrace.Points.Count > 0)
                  {
                     lx = outputTrace.Points.Keys.Last();
                     ly = outputTrace.Points.Values.Last();
                  }
               }

               for (int i = 0; i < inputTrace.Points.Count; i++)
               {
                  double x = inputTrace.Points.Keys[i];
                  // Example with max hold: the earlier output ends at (5, 3) and the input has x =
                  // 4, 6, 7 with values 1, 2, 4. x = 4 is skipped, x = 6 gets Select(3, 2) = 3 and
                  // x = 7 gets Select(3, 4) = 4. Only the appended points are marked new.
                  if (x > lx)
                  {
                     ComplexNumber y2 = inputTrace.Points.Values[i];

                     ly = ly.HasValue ? Select(ly.Value, y2) : y2;

                     output.Points[x] = ly.Value;
                     output.NewPoints[x] = ly.Value;
                  }
               }
            }
            else
            {
               int cnt = 0;
               if (outputTrace != null)
               {
                  // Points are paired by index with the earlier output, and input points beyond
                  // its count are copied raw. With 3 held and 5 new points, the first 3 are held
                  // and the last 2 are raw; on the first call every point is copied.
                  cnt = Math.Min(outputTrace.Points.Count, inputTrace.Points.Count);
               }
               for (int i = 0; i < cnt; i++)
               {
                  double x = inputTrace.Points.Keys[i];
                  ComplexNumber y1 = outputTrace.Points.Values[i];
                  ComplexNumber y2 = inputTrace.Points.Values[i];
                  ComplexNumber y = Select(y1, y2);
                  output.Points[x] = y;

                  if (inputTrace.NewPoints.ContainsKey(x))
                  {
                     output.NewPoints[x] = y;
                  }
               }
               for (int i = cnt; i < inputTrace.Points.Count; i++)
               {
                  double x = inputTrace.Points.Keys[i];
                  ComplexNumber y = inputTrace.Points.Values[i];

                  output.Points[x] = y;

                  if (inputTrace.NewPoints.ContainsKey(x))
                  {
                     output.NewPoints[x] = y;
                  }
               }
            }

            m_output.OnNext(output);
         }
         catch (Exception e)
         {
            m_output.OnError(e); 
         }  
      }
   }
}
