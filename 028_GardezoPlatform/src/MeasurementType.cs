using System.Text.Json.Serialization;

namespace Gardezo.Platform;

/// <summary>
/// Serialized to JSON by member name, so renaming a member changes the stored text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MeasurementType>))]
public enum MeasurementType
{
	DTF,
	ReturnLoss,
	CableLoss,
	Spectrum,
	Transmission,
	PIM,
	SweptPIM,
	DTP,
	PIMFinder,
	Raw,
	Undefined
}
