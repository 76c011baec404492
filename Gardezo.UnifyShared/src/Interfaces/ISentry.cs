using System;
using System.Collections.Generic;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's usage and crash reporting.
    /// </summary>
    public interface ISentry
    {
        void TrackEvent(string name);

        void TrackError(Exception exception, IDictionary<string, string> extra = null);
    }
}
