/*
 * Runs queued actions one at a time, in the order they were added, on a single background task
 * that drains a blocking collection. Add can be called from any thread. If an action throws, the
 * exception goes to UnhandledException and the loop moves on to the next action. The finalizer
 * completes the collection, which ends the consuming loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Gardezo.CaaCore
{
    public class ActionQueue
    {
        public event UnhandledExceptionEventHandler UnhandledException;

        private readonly BlockingCollection<Action> m_actions
            = new BlockingCollection<Action>();

        public ActionQueue()
        {
            var actions = m_actions;
            // The task captures only a local copy of the collection and a weak reference to the
            // queue, not this, so the running loop does not keep the queue alive and the finalizer
            // can still run.
            var weakSelf = new WeakReference<ActionQueue>(this);
            Task.Run(() =>
            {
                foreach (var action in actions.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        ActionQueue self;
                        // The handler is looked up through the weak reference and wrapped in its
                        // own try, so a handler that throws cannot stop the loop.
                        try { if (weakSelf.TryGetTarget(out self)) self.UnhandledException?.Invoke(self,
                                         new UnhandledExceptionEventArgs(ex, false)); }
                        catch { }
                    }
                }
            });
        }

        ~ActionQueue() { m_actions.CompleteAdding(); }

        public void Add(Action action) { m_actions.Add(action); }

        public int Count { get { return m_actions.Count; } }
    }
}
