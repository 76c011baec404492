using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines the mode types.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModeId>))]
public enum ModeId
{
    /// <summary>
    /// Time mode, singles.
    /// </summary>
    Time,
    /// <summary>
    /// PIM mode.
    /// </summary>
    Pim,
    /// <summary>
    /// RTF mode.
    /// </summary>
    Rtf,
    /// <summary>
    /// Spectrum monitor mode.
    /// </summary>
    SpectrumMonitor,
    /// <summary>
    /// PimPal mode.
    /// </summary>
    PimPal,
    /// <summary>
    /// Multiband time mode.
    /// </summary>
    MultiBandTime,
    /// <summary>
    /// Multiband PIM mode.
    /// </summary>
    MultiBandPim,
};
