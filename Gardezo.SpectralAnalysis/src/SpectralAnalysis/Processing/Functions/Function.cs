/*
 * Base of the processing functions. Results go through the m_output buffer, which keeps the latest
 * trace and serves Subscribe. Each input arrival calls Process, and input errors are forwarded to
 * m_output.
 */
using System;

using Gardezo.Platform;
using Gardezo.Platform.Plots;

namespace Gardezo.SpectralAnalysis.Processing.Functions
{
   public abstract class Function : IObservable<TraceData>
   {
      protected Buffer<TraceData> m_output = new Buffer<TraceData>();

      public abstract void Process();

      protected void OnInputError(object sender, EventArgs<Exception> e)
      {
         m_output.OnError(e.Value);
      }
      protected void OnInputNext(object sender, EventArgs e)
      {
         Process();
      }
      public IDisposable Subscribe(IObserver<TraceData> observer)
      {
         return m_output.Subscribe(observer);
      }
   }
}
