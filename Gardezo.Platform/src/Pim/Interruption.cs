/*
 * Kinds of interruption, from timer or user to error or success, stored in JSON by name.
 */
using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(JsonStringEnumConverter<Interruption>))]
public enum Interruption
{
	Timer,
	User,
	Error,
	CalibrationParams,
	Success
}
