using System;
using System.Threading.Tasks;
using Gardezo.Platform;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's location service. GetLocation waits up to the timeout for a fix.
    /// </summary>
    public interface ILocator
    {
        Task<Location> GetLocation(TimeSpan timeout);

        Task<Location> GetLastKnownLocation();
    }
}
