/*
 * Product type choices, written to and read from JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<ProductType>))]
public enum ProductType
{
	IM,
	F1H,
	F2H,
	F1
}
