using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardezo.Platform
{
	/// <summary>
	/// Ensure that DateTimes deserialise as UTC.
	/// </summary>
	public class UtcDateTimeJsonConverter : JsonConverter<DateTime>
	{
		/// <summary>
		/// Any offset or kind in the JSON is dropped and the value is labelled UTC without
		/// adjustment.
		/// </summary>
		public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			return DateTime.SpecifyKind(reader.GetDateTime(), DateTimeKind.Utc);
		}

		public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
		{
			// Local and unspecified values are treated as local time and shifted to UTC before
			// writing.
			writer.WriteStringValue(value.ToUniversalTime());
		}
	}
}
