using System.Text.Json.Serialization;

namespace Gardezo.Platform.Pim;

/// <summary>
/// Stored in JSON by name, so renaming a member breaks stored data.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FrontPort>))]
public enum FrontPort
{
	Port1,
	Port2,
	Port3,
	Port4,
	// A front end with no selectable port (the older iQA front end).
	None
}
