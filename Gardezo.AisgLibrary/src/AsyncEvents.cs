using System;
using System.Threading;

namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// This holds a delegate and its arguments together so they pass as the single state object of
    /// a thread pool work item.
    /// </summary>
    internal class TargetInfo
    {
        public Delegate Target;
        public object[] Args;

        public TargetInfo(Delegate target, object[] args)
        {
            this.Target = target;
            this.Args = args;
        }
    }

    /// <summary>
    /// Class to mange dispatch of C# events asynchronously to avoid dead-lock 
    /// conditions from a higher level application subscribing to our events 
    /// and then calling a send method back from within the event.
    /// </summary>
    public class AsyncEvents
    {
        /// <summary>
        /// The callback is created once, so each Raise avoids allocating a new WaitCallback.
        /// </summary>
        private static WaitCallback _DynamicInvokeShim = new WaitCallback(DynamicInvokeShim);

        public static void Raise(Delegate del, params object[] args)
        {
            if (del == null) return;
            // Returns at once; the handler runs later on a pool thread, so event order and timing
            // relative to the caller are not guaranteed.
            ThreadPool.QueueUserWorkItem(_DynamicInvokeShim, new TargetInfo(del, args));
        }

        private static void DynamicInvokeShim(Object obj)
        {
            TargetInfo t = (TargetInfo)obj;
            // An exception thrown by a handler is caught here so it cannot end the process from a pool thread.
            try
            {
                t.Target.DynamicInvoke(t.Args);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }
}
