using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Instrument group mode.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InstrumentGroupMode>))]
public enum InstrumentGroupMode
{
    /// <summary>
    /// No mode assigned.
    /// </summary>
    None,
    /// <summary>
    /// All 4 ports are used in a single BPIM, plus ancillary ports (where possible).
    /// </summary>
    MultiBand,
    /// <summary>
    /// Ports 1 &amp; 2 combined for RF signal, upconvert and 4-port feature forced off.
    /// </summary>
    Combined,
    PimInterference,
    SingleTransponder,
}
