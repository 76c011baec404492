using System;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    /// <summary>
    /// The desktop has no position source: no location is known, and callers record without one.
    /// </summary>
    public class Locator : ILocator
    {
        public Task<Location> GetLocation(TimeSpan timeout) => Task.FromResult<Location>(null);

        public Task<Location> GetLastKnownLocation() => Task.FromResult<Location>(null);
    }
}
