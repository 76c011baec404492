/*
 * Applies point-by-point arithmetic to two inputs. Process reads the aligned traces that
 * BinaryFunction stored in m_inputA and m_inputB, applies the subclass's Compute to each index
 * pair and pushes the result to m_output. A null on either side gives a null output, and
 * exceptions go out through m_output.OnError instead of propagating.
 */
using System;
using System.Collections.Generic;

using Gardezo.Platform;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public abstract class BinaryOperator : BinaryFunction
   {
      protected abstract ComplexNumber Compute(ComplexNumber a, ComplexNumber b);

      public override void Process()
      {
         try
         {
            TraceData traceA = m_inputA.Value;
            TraceData traceB = m_inputB.Value;

            if (traceA == null || traceB == null)
            {
               m_output.OnNext(null);
            }
            else
            {
               // Units and measurement settings come from A; each sweep flag is set only when both
               // inputs have it.
               TraceData output = new TraceData(traceA.Type, traceA.XUnit, traceA.YUnit, 
                                                new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(),
                                                traceA.EndOfSweep && traceB.EndOfSweep, 
                                                traceA.CompleteSweep && traceB.CompleteSweep,
                                                traceA.P1_dBm, traceA.P2_dBm, traceA.IFBandwidth_kHz, traceA.HPBandwidth_kHz);
               // Points are paired by index, not by key, and keys come from A. If A has 5 points
               // and B has 3, the output has 3 points.
               int pointCount = Math.Min(traceA.Points.Count, traceB.Points.Count);
               for (int j = 0; j < pointCount; j++)
               {
                  double key = traceA.Points.Keys[j];
                  ComplexNumber value1 = Compute(traceA.Points.Values[j], traceB.Points.Values[j]);
                  output.Points[key] = value1;
                  if (traceA.NewPoints.ContainsKey(key))
                     output.NewPoints[key] = value1;
               }
               m_output.OnNext(output);
            }
         }
         catch (Exception e)
         {
            m_output.OnError(e); 
         }
      }
   }
}
