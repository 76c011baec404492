using System;
using System.Collections.Generic;
using Gardezo.UnifyShared.Interfaces;
using Sentry;

namespace Gardezo.UnifyWindows
{
    /// <summary>
    /// Hands usage events and errors to the Sentry SDK: events as breadcrumbs, errors as captured
    /// exceptions with their extra values. The SDK sends nothing until it is initialised.
    /// </summary>
    public class SentryTracker : ISentry
    {
        public void TrackEvent(string name)
        {
            SentrySdk.AddBreadcrumb(name);
        }

        public void TrackError(Exception exception, IDictionary<string, string> extra = null)
        {
            if (exception == null)
            {
                return;
            }

            SentrySdk.CaptureException(exception, scope =>
            {
                if (extra != null)
                {
                    foreach (var pair in extra)
                    {
                        scope.SetExtra(pair.Key, pair.Value);
                    }
                }
            });
        }
    }
}
