using System;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    /// <summary>
    /// Raises low-memory events only on request, from FireLowMemory.
    /// </summary>
    public class MemoryManager : IMemoryManager
    {
        /// <summary>
        /// To simulate a low memory condition, execute:
        /// 
        /// ((Gardezo.UnifyWindows.MemoryManager)Gardezo.UnifyShared.AppResources.MemoryManager).FireLowMemory()
        /// </summary>
        public event EventHandler LowMemory;

        public void FireLowMemory()
        {
            this.LowMemory?.Invoke(this, EventArgs.Empty);
        }
    }
}
