/*
 * Base class for every message. Each subclass supplies its positional array, and ToJson serializes
 * that array with shared settings.
 */
namespace Wellebex.BPIM_1
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Converters;

	/// <summary />
	public abstract class Message
	{
		private static readonly JsonSerializerSettings settings = new JsonSerializerSettings()
		{
			Converters = new JsonConverter[] { new StringEnumConverter(), },
			NullValueHandling = NullValueHandling.Ignore,
		};

		public MessageTypes MessageType { get; protected set; }

		public string ToJson()
		{
			// Subclasses cast the type to int, so the type code is written as a number even though
			// the converter writes enums as names.
			return JsonConvert.SerializeObject(ToArray(), settings);
		}

		public abstract object[] ToArray();
	}
}
