/*
 * Byte-backed transmitter selector, written to JSON by member name (for example "Tx2").
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<TransmitterID>))]
public enum TransmitterID : byte
{
    Tx1 = 0,
    Tx2 = 1,
}
