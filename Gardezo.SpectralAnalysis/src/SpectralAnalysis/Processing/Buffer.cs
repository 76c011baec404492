/*
 * Acts as both observer and observable for a single value stream. It can subscribe itself to a
 * Source, keeps the last item in Value, and relays each item or error first to its own subscribers
 * and then to the Next or Error event. Callers may also push items straight into OnNext or OnError
 * without setting a Source. The subscriber list is guarded by one lock, shared by Subscribe, the
 * relay loops and disposal of the returned handle.
 */
using System;
using System.Collections.Generic;

using Gardezo.Platform;

namespace Gardezo.SpectralAnalysis.Processing
{
   public class Buffer<T> : IObservable<T>, IObserver<T>
   {
      public event EventHandler<EventArgs<Exception>> Error;
      public event EventHandler Next;
      
      /// <summary>
      /// Handle returned by Subscribe. Dispose removes the observer under the same lock that
      /// Subscribe and the relay loops take, and disposing again after the observer is gone does
      /// nothing.
      /// </summary>
      private class Unsubscriber<U> : IDisposable
      {
         private List<IObserver<U>> m_observers;
         private IObserver<U> m_observer;
            
         public Unsubscriber(List<IObserver<U>> observers, IObserver<U> observer)
         {
            m_observers = observers;
            m_observer = observer;
         }

         public void Dispose()
         {
            lock (m_observers)
            {
               m_observers.Remove(m_observer);
            }
         }
      }

      private IObservable<T> m_source;
      /// <summary>
      /// Subscription to the current Source, disposed when Source is replaced or cleared.
      /// </summary>
      private IDisposable m_unsubscriber;

      public IObservable<T> Source
      {
         get
         {
            return m_source;
         }
         set
         {
            // Assigning the same instance again does nothing, so the buffer never subscribes twice
            // to one source. Otherwise the old subscription is dropped before the new one is made.
            if (!ReferenceEquals(m_source, value))
            {
               if (m_source != null)
               {
                  m_unsubscriber.Dispose();
               }

               m_source = value;

               if (m_source != null)
               {
                  m_unsubscriber = m_source.Subscribe(this);
               }
               else
               {
                  // Clearing the source pushes default(T), which is null for TraceData, through
                  // OnNext, so Value and every subscriber see the stream as empty.
                  OnNext(default(T));
               }
            }
         }
      }
      public T Value { get; private set; }

      public Buffer()
      {         
      }

      public void OnCompleted()
      {
         throw new NotImplementedException();
      }

      public void OnError(Exception error)
      {
         lock (m_observers)
         {
            foreach (IObserver<T> observer in m_observers)
            {
               observer.OnError(error);
            }
         }

         var handler = Error;
         if (handler != null)
         {
            handler(this, new EventArgs<Exception>(error));
         }
      }

      public void OnNext(T value)
      {
         // Value is set before any observer or Next handler runs, so they can read the new item
         // back from Value.
         Value = value;

         lock (m_observers)
         {
            // Observers are called while the lock is held; the Next event is raised only after the
            // lock is released.
            foreach (IObserver<T> observer in m_observers)
            {
               observer.OnNext(value);
            }
         }

         var handler = Next;
         if (handler != null)
         {
            handler(this, EventArgs.Empty);
         }
      }
      public IDisposable Subscribe(IObserver<T> observer)
      {
         lock (m_observers)
         {
            // Subscribing the same observer twice keeps one entry, yet each call returns its own
            // handle and disposing any of them removes it.
            if (!m_observers.Contains(observer))
            {
               m_observers.Add(observer);
            }
         }

         return new Unsubscriber<T>(m_observers, observer);
      }
      /// <summary>
      /// The list is initialised at declaration, so it exists before the constructor body runs and
      /// before any Source is set.
      /// </summary>
      private List<IObserver<T>> m_observers = new List<IObserver<T>>();
   }
}
