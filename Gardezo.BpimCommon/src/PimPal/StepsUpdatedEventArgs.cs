/*
 * Event data holding step statuses keyed by front port and then by step.
 */
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon.PimPal;

public class StepsUpdatedEventArgs : EventArgs
{
    public Dictionary<FrontPort, Dictionary<CalStepId, PimPalStepStatus>> Steps { get; set; }
    public bool Finished { get; set; }
}
