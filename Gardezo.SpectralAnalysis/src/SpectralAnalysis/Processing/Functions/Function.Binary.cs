/*
 * Feeds two trace streams into one computation. SourceA and SourceB attach to private buffers
 * whose Next events both call OnNext. OnNext takes the latest trace from each side and classifies
 * their relation with DetermineCompatibility. It then converts B into A's units or resamples both
 * onto a shared grid, stores the results in m_inputA and m_inputB, and calls OnInputNext so the
 * subclass's Process runs. Errors from either source reach the output via OnInputError.
 */
using System;
using System.Linq;

using System.Collections.Generic;

using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public abstract class BinaryFunction : Function
   {
      public event EventHandler<EventArgs<BinarySourceCompatibility>> SourceCompatibilityChanged;

      private Buffer<TraceData> m_sourceA = new Buffer<TraceData>();
      private Buffer<TraceData> m_sourceB = new Buffer<TraceData>();

      private BinarySourceCompatibility m_sourceCongruence = new BinarySourceCompatibility();

      /// <summary>
      /// Hold the aligned traces that Process reads: the converted or resampled versions, not the
      /// raw source values.
      /// </summary>
      protected Buffer<TraceData> m_inputA = new Buffer<TraceData>();
      protected Buffer<TraceData> m_inputB = new Buffer<TraceData>();

      public IObservable<TraceData> SourceA
      {
         get
         {
            return m_sourceA.Source;
         }
         set
         {
            m_sourceA.Source = value;
         }
      }

      public IObservable<TraceData> SourceB
      {
         get
         {
            return m_sourceB.Source;
         }
         set
         {
            m_sourceB.Source = value;
         }
      }

      public BinarySourceCompatibility SourceCompatibility
      {
         get
         {
            return m_sourceCongruence;
         }
         private set
         {
            if (m_sourceCongruence != value)
            {
               m_sourceCongruence = value;

               var handler = SourceCompatibilityChanged;
               if (handler != null)
               {
                  handler(this, new EventArgs<BinarySourceCompatibility>(m_sourceCongruence));
               }
            }
         }
      }

      /// <summary>
      /// Both sources share one handler, so a new trace on either side recomputes the result using
      /// the other side's last trace.
      /// </summary>
      public BinaryFunction()
      {
         m_sourceA.Error += new EventHandler<EventArgs<Exception>>(OnError);
         m_sourceA.Next += new EventHandler(OnNext);

         m_sourceB.Error += new EventHandler<EventArgs<Exception>>(OnError);
         m_sourceB.Next += new EventHandler(OnNext);
      }

      private void OnNext(object sender, EventArgs e)
      {
         // A side that has not produced a trace yet, or whose source was cleared, has a null
         // Value, which DetermineCompatibility classifies as Nill.
         TraceData traceA = m_sourceA.Value;
         TraceData traceB = m_sourceB.Value;

         BinarySourceCompatibility sourceCompatibility = DetermineCompatibility(traceA, traceB);

         switch (sourceCompatibility)
         {
            case BinarySourceCompatibility.Full:
               // With the same range and step, nothing is copied when the units match. Otherwise
               // each B point is converted into A's x and y units, keeping B's new-point flags and
               // sweep data but taking A's type.
               if (traceA.XUnit != traceB.XUnit || traceA.YUnit != traceB.YUnit)
               {
                  var points = new SortedList<double, ComplexNumber>();
                  var newPoints = new SortedList<double, ComplexNumber>();

                  foreach (var pair in traceB.Points)
                  {
                     double x = traceA.XUnit.Convert(pair.Key, traceB.XUnit);
                     ComplexNumber y = GetMathCompatibleValue(traceA.YUnit, pair.Value, traceB.YUnit);

                     points[x] = y;

                     if (traceB.NewPoints.ContainsKey(pair.Key))
                     {
                        newPoints[x] = y;
                     }
                  }

                  traceB = new TraceData(traceA.Type, traceA.XUnit, traceA.YUnit, 
                                         points, newPoints, traceB.EndOfSweep, traceB.CompleteSweep,
                                         traceB.P1_dBm, traceB.P2_dBm, traceB.IFBandwidth_kHz, traceB.HPBandwidth_kHz);
               }
               break;

            case BinarySourceCompatibility.SameRange:
            case BinarySourceCompatibility.PartialRange:
               {
                  var rangeA = traceA.Range;
                  var rangeB = traceA.XUnit.Convert(traceB.Range, traceB.XUnit);

                  Range range = rangeA.Intersect(rangeB);
                  // The finer of the two steps is used. Example in one unit: A spans 0 to 10 with
                  // step 1 and B spans 5 to 15 with step 0.5, so both are resampled onto 5 to 10
                  // with step 0.5.
                  range.Step = Math.Min(rangeA.Step, rangeB.Step);

                  List<double> x = range.GetValues();

                  // The same grid expressed in B's x unit, so B is interpolated against its own
                  // keys.
                  List<double> x2 = (from v in x select traceB.XUnit.Convert(v, traceA.XUnit)).ToList();

                  var aPointsI = ComplexMath.Interpolate(x, traceA.Points.Keys, traceA.Points.Values);
                  var bPointsI = ComplexMath.Interpolate(x2, traceB.Points.Keys, traceB.Points.Values);

                  var points = new SortedList<double, ComplexNumber>();
                  var newPointsA = new SortedList<double, ComplexNumber>();

                  var points2 = new SortedList<double, ComplexNumber>();
                  var newPointsB = new SortedList<double, ComplexNumber>();

                  for (int i = 0; i < x.Count; i++)
                  {
                     double xi = x[i];

                     // B's interpolated value is converted into A's y unit before it is stored.
                     ComplexNumber ya = GetMathCompatibleValue(traceA.YUnit, bPointsI[i], traceB.YUnit);

                     points[xi] = aPointsI[i];
                     points2[xi] = ya;

                     // A grid value counts as new only if it exactly equals a key in that trace's
                     // NewPoints, so interpolated points lying between original samples are not
                     // flagged.
                     if (traceA.NewPoints.ContainsKey(xi))
                     {
                        newPointsA[xi] = aPointsI[i];
                     }
                     if (traceB.NewPoints.ContainsKey(xi))
                     {
                        newPointsB[xi] = ya;
                     }
                  }

                  traceA = new TraceData(traceA.Type, traceA.XUnit, traceA.YUnit, 
                                         points, newPointsA, traceA.EndOfSweep, traceA.CompleteSweep,
                                         traceA.P1_dBm, traceA.P2_dBm, traceA.IFBandwidth_kHz, traceA.HPBandwidth_kHz);

                  // traceA has already been replaced at this point, but its type and units are
                  // unchanged, so B takes A's type and units.
                  traceB = new TraceData(traceA.Type, traceA.XUnit, traceA.YUnit,  
                                         points2, newPointsB, traceB.EndOfSweep, traceB.CompleteSweep,
                                         traceB.P1_dBm, traceB.P2_dBm, traceB.IFBandwidth_kHz, traceB.HPBandwidth_kHz);
               }
               break;

            case BinarySourceCompatibility.Nill:
               // Incompatible inputs become null on both sides, which BinaryOperator turns into a
               // null output.
               traceA = null;
               traceB = null;
               break;

            default:
               // OnNext has no catch, so this exception, like one from GetMathCompatibleValue,
               // leaves through the source buffer's Next event.
               throw new NotImplementedException();
         }

         // Published before the inputs are updated, so SourceCompatibilityChanged handlers still
         // see the previous aligned traces.
         SourceCompatibility = sourceCompatibility;

         m_inputA.OnNext(traceA);
         m_inputB.OnNext(traceB);

         OnInputNext(sender, e);
      }
      private void OnError(object sender, EventArgs<Exception> e)
      {
         OnInputError(sender, e);
      }

      /// <summary>
      /// Returns Nill in these cases: either trace is null, the x units cannot be converted, the
      /// types differ and the y units are not math compatible, either range is empty, or the ranges
      /// do not overlap. After B's range is converted to A's x unit, equal start, end and step give
      /// Full, and equal start and end with a different step give SameRange. Any other overlap
      /// gives PartialRange. All comparisons use exact double equality, so a conversion that is off
      /// in the last bit drops Full to SameRange or PartialRange.
      /// </summary>
      public static BinarySourceCompatibility DetermineCompatibility(TraceData traceA, TraceData traceB)
      {
         BinarySourceCompatibility sourceCompatibility = BinarySourceCompatibility.Nill;

         if (traceA != null && 
             traceB != null && 
             traceA.XUnit.CanConvert(traceB.XUnit) && 
             (traceA.Type == traceB.Type || IsMathCompatible(traceA.YUnit, traceB.YUnit)))
         {
            var rangeA = traceA.Range;
            var rangeB = traceB.Range;
            // Emptiness is tested on B's range before it is converted.
            if (rangeA.IsEmpty || rangeB.IsEmpty)
            {
               sourceCompatibility = BinarySourceCompatibility.Nill;
            }
            else
            {
               rangeB = traceA.XUnit.Convert(traceB.Range, traceB.XUnit);

               if (rangeA.Start == rangeB.Start && rangeA.End == rangeB.End)
               {
                  if (rangeA.Step == rangeB.Step)
                  {
                     sourceCompatibility = BinarySourceCompatibility.Full;
                  }
                  else
                  {
                     sourceCompatibility = BinarySourceCompatibility.SameRange;
                  }
               }
               else
               {
                  if (rangeA.Intersect(rangeB).IsEmpty)
                  {
                     sourceCompatibility = BinarySourceCompatibility.Nill;
                  }
                  else
                  {
                     sourceCompatibility = BinarySourceCompatibility.PartialRange;
                  }
               }
            }
         }

         return sourceCompatibility;
      }
      /// <summary>
      /// Returns true when a converts directly from b, or when a is W or null and dB converts from
      /// b. Because &amp;&amp; binds before ||, the W-or-null test applies only to the dB branch.
      /// </summary>
      public static bool IsMathCompatible(Unit? a, Unit? b)
      {
         if ((a == Unit.W || a == null) && Unit.dB.CanConvert(b) || a.HasValue && a.CanConvert(b))
         {
            return true;
         }
         return false;
      }
      /// <summary>
      /// Converts value from unit b into a when that is possible; otherwise, when a is W or null,
      /// it returns the value converted to dB. Any other combination throws ArgumentException.
      /// </summary>
      private static ComplexNumber GetMathCompatibleValue(Unit? a, ComplexNumber value, Unit? b)
      {
         if (a.CanConvert(b))
         {
            return a.Convert(value, b);
         }
         else if ((a == Unit.W || a == null) && Unit.dB.CanConvert(b))
         {
            return Unit.dB.Convert(value, b);
         }

         throw new ArgumentException("Invalid operand combination.");
      }
   }
}
