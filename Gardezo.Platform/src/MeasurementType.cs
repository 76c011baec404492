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
	Undefined,
	ReturnLoss_Log10,
	ReturnLoss_Linear,
	TransferLoss_Log10,
	TransferLoss_Linear,
	Absolute_dBm,
	AuxInput1,
	Reflection,
	Full,
	// PIM against time (the older BPIM server's time mode).
	TIMEPIM,
	Complex,
	LossGain,
	POW
}
