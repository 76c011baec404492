/*
 * Base for functions with one input. It holds a single Buffer<TraceData> and exposes that buffer's
 * Source. The constructor wires the buffer's Next and Error events to OnInputNext and
 * OnInputError, and subclasses read the latest trace from m_input.Value in Process.
 */
using System ;
using Gardezo.Platform ;
using Gardezo.Platform.Plots ;

namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public abstract class UnaryFunction : Function
      {
      #region Public members

      public IObservable<TraceData> Source
         {
         get
            {
            return m_input.Source ;
            }
         set
            {
            m_input.Source = value ;
            }
         }

      #endregion
      #region Protected members

      /// <summary>
      /// Initialised at its declaration, so it already exists when the constructor subscribes to
      /// its events.
      /// </summary>
      protected Buffer<TraceData> m_input = new Buffer<TraceData>() ;

      #endregion
      #region Constructors

      public UnaryFunction()
         {
         m_input.Error += OnInputError ;
         m_input.Next  += OnInputNext ;
         }

      #endregion
      }
   }
