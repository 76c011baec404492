/*
 * Byte-backed identifier for one of two receivers, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<ReceiverId>))]
public enum ReceiverId : byte
{
	Rx1,
	Rx2
}
