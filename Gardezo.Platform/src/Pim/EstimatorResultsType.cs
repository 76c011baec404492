using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

/// <summary>
/// Stored in JSON by name, so renaming a member changes the stored data.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EstimatorResultsType>))]
public enum EstimatorResultsType
{
	Periodogram,
	Prony,
	ModifiedCovariance,
	// The older iQA core (Mirotix.IQACore) asks for a combined result first.
	Combined
}
