using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// RTF sweep state.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RtfSweepState>))]
public enum RtfSweepState
{
    /// <summary>
    /// Instrument is idle.
    /// </summary>
    Idle,
    /// <summary>
    /// Calibration sweep is in progress.
    /// </summary>
    Calibration,
    /// <summary>
    /// RL reference trace is in progress.
    /// </summary>
    RL,
    /// <summary>
    /// Distance to PIM is in progress.
    /// </summary>
    DTP,
}

/// <summary>
/// Specifies the result format to return from the instrument: Standard, Enhanced.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RtfResultsType>))]
public enum RtfResultsType
{
    /// <summary>
    /// Standard RTF sweep result.
    /// </summary>
    Standard,
    /// <summary>
    /// Enhanced RTF sweep result.
    /// </summary>
    Enhanced,
    /// <summary>
    /// Standard, with delay algorithm using linear prediction (Prony).
    /// </summary>
    Prony,
    /// <summary>
    /// Standard and Enhanced, with delay algorithm using peak detection.
    /// </summary>
    Peaks,
}
