/*
 * Region choices, including All, written to and read from JSON by name.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<Region>))]
public enum Region
{
	All,
	APAC,
	China,
	EALA,
	EMEA,
	EU,
	Japan,
	NAR
}
