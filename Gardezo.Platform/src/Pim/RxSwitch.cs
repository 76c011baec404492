/*
 * Receive switch settings, with Unspecified first so it is the default value.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<RxSwitch>))]
public enum RxSwitch
{
	Unspecified,
	None,
	Switch1,
	A, B, Auto,
	RearPort
}
