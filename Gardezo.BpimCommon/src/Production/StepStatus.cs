using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon.Production;

/// <summary>
/// Current status of a test step.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StepStatus>))]
public enum StepStatus
{
    /// <summary>
    /// The step is awaiting execution.
    /// </summary>
    Waiting,
    /// <summary>
    /// The test is paused, waiting for the operator confirmation to proceed.
    /// </summary>
    ShowPrompt,
    /// <summary>
    /// The step is in progress.
    /// </summary>
    Running,
    /// <summary>
    /// The test was aborted
    /// </summary>
    Aborted,
    /// <summary>
    /// The step is complete.
    /// </summary>
    Complete,
}
