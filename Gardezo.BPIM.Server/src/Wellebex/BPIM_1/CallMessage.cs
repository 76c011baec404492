/*
 * Represents a named invocation tagged with a call id, laid out as [type code, call id, name,
 * args...]. The arguments follow the fixed header, so there can be any number of them.
 */
namespace Wellebex.BPIM_1
{
	using Newtonsoft.Json.Linq;

	/// <summary />
	public class CallMessage : Message
	{
		public string CallId { get; set; }
		public string Name { get; set; }
		public object[] Args { get; set; }

		public CallMessage(string callId, string name, params object[] args)
		{
			MessageType = MessageTypes.Call;
			CallId = callId;
			Name = name;
			// A null params array becomes empty, so ToArray can read Args.Length without a null
			// check.
			Args = args ?? new object[0];
		}

		public CallMessage(JArray array)
		{
			MessageType = MessageTypes.Call;
			if (array.Count < 3)
			{
				throw new MessageParsingException("Wrong number of array arguments", array);
			}

			CallId = (string)array[1];
			Name = (string)array[2];
			// Trailing elements are kept as JSON tokens with no conversion. For example, a
			// 5-element array gives two args.
			Args = new object[array.Count - 3];
			for (int i = 3; i < array.Count; ++i)
			{
				Args[i - 3] = array[i];
			}
		}

		public override object[] ToArray()
		{
			object[] array = new object[Args.Length + 3];
			array[0] = (int)MessageTypes.Call;
			array[1] = CallId;
			array[2] = Name;
			for (int i = 0; i < Args.Length; ++i)
			{
				array[i + 3] = Args[i];
			}

			return array;
		}
	}
}
