/*
 * Back port choices, serialized to JSON as their names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<BackPort>))]
public enum BackPort
{
	Tx1,
	Tx2,
	Rx,
	Forward, Reverse, Aux
}
