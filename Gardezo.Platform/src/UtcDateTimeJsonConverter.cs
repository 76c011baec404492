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
		/// A value with an offset in the JSON is converted to UTC; a value without one is
		/// labelled UTC without adjustment.
		/// </summary>
		public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var value = reader.GetDateTime();
			if (value.Kind == DateTimeKind.Local)
				return reader.GetDateTimeOffset().UtcDateTime;
			return DateTime.SpecifyKind(value, DateTimeKind.Utc);
		}

		public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
		{
			// Local and unspecified values are treated as local time and shifted to UTC before
			// writing.
			writer.WriteStringValue(value.ToUniversalTime());
		}
	}
}
