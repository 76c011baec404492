/*
 * Byte-backed set of modes, with Default first, written to and read from JSON by name rather than
 * number.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<RtfMode>))]
public enum RtfMode : byte
{
	Default,
	PIM_1,
	PIM_2,
	RL_1,
	RL_2,
	PCAL_1,
	PCAL_2,
	Custom,
	INTERMOD,
	COWMOD,
	SPEC_FRT_1_LOW,
	SPEC_FRT_1_HIGH,
	SPEC_FRT_2_LOW,
	SPEC_FRT_2_HIGH,
	RlMonotonic,
	RTF
}
