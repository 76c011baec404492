/*
 * Runs work on the WPF UI thread and reports completion as a Task. Calls made on the thread whose
 * managed ID was given to the constructor run inline. Calls from any other thread are queued with
 * BeginInvoke, and their outcome is passed back through a TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Gardezo.Platform;

#pragma warning disable CA1067

namespace Gardezo.UnifyWindows
{
    public class MainThreadDispatcher : IDispatcher
    {
        readonly Dispatcher m_dispatcher;

        public MainThreadDispatcher(Dispatcher dispatcher, int mainThreadId)
        {
            m_dispatcher = dispatcher;
            MainThreadId = mainThreadId;
        }

        public int MainThreadId { get; private set; }

        /// <summary>
        /// Relies on the constructor's mainThreadId being the managed thread ID of the thread that
        /// owns the dispatcher.
        /// </summary>
        public bool IsOnMainThread => Environment.CurrentManagedThreadId == MainThreadId;

        public Task Invoke(Action action)
        {
            // Running inline avoids queuing work behind itself on the UI thread. An exception
            // thrown by action here reaches the caller directly, not as a faulted task.
            if (IsOnMainThread)
            {
                action();
                return Task.CompletedTask;
            }

            // BeginInvoke does not wait, so the task completes only when the queued delegate runs.
            // The catch stores any exception in the task, so awaiting callers see it.
            var tcs = new TaskCompletionSource<object?>();
            m_dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            return tcs.Task;
        }

        public Task<T> Invoke<T>(Func<T> func)
        {
            if (IsOnMainThread)
            {
                // As in Invoke(Action), an exception from func on the main thread is thrown here,
                // not returned as a faulted task.
                return Task.FromResult(func());
            }

            var tcs = new TaskCompletionSource<T>();
            m_dispatcher.BeginInvoke(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            return tcs.Task;
        }
    }
}
