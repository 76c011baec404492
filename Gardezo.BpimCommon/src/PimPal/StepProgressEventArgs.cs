/*
 * Event data that reports the progress of one calibration step on one front port.
 */
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon.PimPal;

public class StepProgressEventArgs : EventArgs
{
    public double Progress { get; set; }
    public bool Finished { get; set; }
    public FrontPort Port { get; set; }
    public CalStepId StepId { get; set; }
}
