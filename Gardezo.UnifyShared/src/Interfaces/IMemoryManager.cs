using System;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// Tells the model when the host runs low on memory.
    /// </summary>
    public interface IMemoryManager
    {
        event EventHandler LowMemory;
    }
}
