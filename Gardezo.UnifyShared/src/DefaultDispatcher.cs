using System;
using System.Threading.Tasks;
using Gardezo.Platform;

namespace Gardezo.UnifyShared
{
    /// <summary>
    /// Default Dispatcher which simply runs task / action inline.
    /// </summary>
    class DefaultDispatcher : IDispatcher
    {
        /// <summary>
        /// Runs on the caller's thread, so the returned task is already complete.
        /// </summary>
        public Task Invoke(Action action)
        {
            action.Invoke();

            return Task.CompletedTask;
        }

        /// <summary>
        /// An exception from func is thrown here, not stored in the task.
        /// </summary>
        public Task<T> Invoke<T>(Func<T> func)
        {
            return Task.FromResult(func.Invoke());
        }
    }
}
