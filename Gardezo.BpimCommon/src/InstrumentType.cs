using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines device instrument type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InstrumentType>))]
public enum InstrumentType
{
    /// <summary>
    /// Basestation PIM tester.
    /// </summary>
    Bpim,
    /// <summary>
    /// Compression device, no longer supported.
    /// </summary>
    Iqa,
    /// <summary>
    /// Antenna analyzer, no longer supported.
    /// </summary>
    Iba,
    /// <summary>
    /// Simulated instrument.
    /// </summary>
    Simulated,
    Pimlocator,
    Full,
    PimTrace,
}
