/*
 * Builds a time series from successive input traces. Each NewPoints entry is shifted by the first
 * abscissa seen while the history was empty and stored in m_points under that relative time.
 * Output is paced: when a point's relative time reaches the next 120 ms mark, a snapshot of the
 * whole history is published together with the points added since the last emission. The thread
 * then sleeps until wall-clock time since the origin catches up with that mark. Any leftover new
 * points are published, and the history is trimmed to MaxBufferSize. Locking m_points serialises
 * Process, TrimStart and the MaxBufferSize setter.
 */
using System ;
using System.Collections.Generic ;
using System.Diagnostics.CodeAnalysis ;
using System.Threading ;
using Gardezo.Platform ;
using Gardezo.Platform.Plots ;
using Gardezo.Platform.Units ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public class ValueOverTimeFunction : UnaryFunction
      {
      #region Constructors

      /// <summary>
      /// A negative size, the default of -1, leaves the history unbounded.
      /// </summary>
      public ValueOverTimeFunction(int maxBufferSize = -1)
         {
         m_maxBufferSize = maxBufferSize ;
         }

      #endregion
      #region Public members

      public int MaxBufferSize
         {
         get
            {
            return m_maxBufferSize ;
            }
         set
            {
            // Trimming happens at once under the lock, so lowering the limit drops the oldest
            // stored points right away.
            m_maxBufferSize = value ;
            lock (m_points)
               {
               TrimToBufferSize() ;
               }
            }
         }

      /// <summary>
      /// Removes the oldest numPoints entries and does nothing while the input has no trace;
      /// RemoveAt(0) throws ArgumentOutOfRangeException if numPoints exceeds the stored count.
      /// </summary>
      public void TrimStart(int numPoints)
         {
         if (m_input.Value == null)
            {
            return ;
            }
         lock (m_points)
            {
            for (int i = 0 ; i < numPoints ; ++i)
               {
               m_points.RemoveAt(0) ;
               }
            }
         }

      #endregion
      #region Function

      public override void Process()
         {
         try
            {
            TraceData data = m_input.Value ;
            lock (m_points)
               {
               // A null input clears the history, so the next trace sets a fresh time origin.
               if (data == null)
                  {
                  m_points.Clear() ;
                  m_output.OnNext(null) ;
                  }
               else if (data.Points.Count > 0)
                  {
                  // An empty history starts a new origin: the current tick count, the trace's
                  // first abscissa as time zero, and the first output mark at 0.12 s.
                  if (m_points.Count == 0)
                     {
                     m_startTickCount = Environment.TickCount ;
                     m_startTime_s = data.Points.Keys[0] ;
                     m_nextOuputTime_s = REFRESH_PERIOD_MS / 1000.0 ;
                     }
                  SortedList<double , ComplexNumber> newPoints =
                     new SortedList<double , ComplexNumber>() ;
                  foreach (var kvp in data.NewPoints)
                     {
                     // For example, an origin of 100.0 and a key of 100.25 store the point at
                     // 0.25.
                     double            time  = kvp.Key - m_startTime_s ;
                     ComplexNumber complex = kvp.Value ;
                     m_points[time]  = complex ;
                     newPoints[time] = complex ;
                     // The mark advances by only one period for each emitting point. A point at
                     // 0.25 s against the mark 0.12 s moves the mark to 0.24 s, so the next point
                     // emits too.
                     if (time >= m_nextOuputTime_s)
                        {
                        m_output.OnNext
                           (
                           new TraceData
                              (
                              data.Type ,
                              Unit.s ,
                              data.YUnit ,
                              new SortedList<double , ComplexNumber>(m_points) ,
                              new SortedList<double , ComplexNumber>(newPoints) ,
                              false ,
                              false ,
                              data.P1_dBm ,
                              data.P2_dBm ,
                              data.IFBandwidth_kHz ,
                              data.HPBandwidth_kHz
                              )
                           ) ;
                        newPoints.Clear() ;
                        // Sleeps for the mark in milliseconds minus the ticks elapsed since the
                        // origin, never less than zero. With a mark of 0.12 s and 50 ms elapsed it
                        // sleeps 70 ms. The lock is held during the sleep, so TrimStart and
                        // MaxBufferSize wait for it.
                        Thread.Sleep
                           (
                           (int)Math.Max
                              (
                              m_nextOuputTime_s * 1000.0 -
                                 (Environment.TickCount - m_startTickCount) ,
                              0            
                              )
                           ) ;
                        m_nextOuputTime_s += REFRESH_PERIOD_MS / 1000.0 ;
                        }
                     }
                  // Publishes points that arrived after the last mark, so no new point is left
                  // unreported once the call returns.
                  if (newPoints.Count > 0)
                     {
                     m_output.OnNext
                        (
                        new TraceData
                           (
                           data.Type ,
                           Unit.s ,
                           data.YUnit ,
                           new SortedList<double , ComplexNumber>(m_points) ,
                           new SortedList<double , ComplexNumber>(newPoints) ,
                           false ,
                           false ,
                           data.P1_dBm ,
                           data.P2_dBm ,
                           data.IFBandwidth_kHz ,
                           data.HPBandwidth_kHz
                           )
                        ) ;
                     }
                  // Trimming runs after the publishing, so the snapshots above may hold more than
                  // MaxBufferSize points.
                  TrimToBufferSize() ;
                  }
               }
            }
         catch (Exception ex)
            {
            m_output.OnError(ex) ;
            }
         }

      #endregion
      #region Private members

      /// <summary>
      /// Spacing of the output marks in relative time and the pacing target for the sleeps.
      /// </summary>
      private const int REFRESH_PERIOD_MS = 120 ;

      /// <summary>
      /// Full history keyed by relative time in seconds; it also serves as the lock object.
      /// </summary>
      private SortedList<double , ComplexNumber> m_points =
         new SortedList<double , ComplexNumber>() ;

      private int m_maxBufferSize ;

      /// <summary>
      /// Environment.TickCount at the origin, in milliseconds, compared with later ticks to pace
      /// the output.
      /// </summary>
      private int m_startTickCount ;
      private double m_startTime_s ;
      /// <summary>
      /// Relative time in seconds that the next point must reach before a snapshot is published.
      /// </summary>
      private double m_nextOuputTime_s ;

      /// <summary>
      /// Callers hold the lock on m_points. It removes the oldest entries until Count ≤
      /// MaxBufferSize: 105 points with a limit of 100 removes 5, and a limit of 0 removes all of
      /// them.
      /// </summary>
      private void TrimToBufferSize()
         {
         if (MaxBufferSize < 0)
            {
            return ;
            }
         if (m_points.Count > MaxBufferSize)
            {
            int n = m_points.Count - MaxBufferSize ;
            for (int i = 0 ; i < n ; ++i)
               {
               m_points.RemoveAt(0) ;
               }
            }
         }

      #endregion
      }
   }
