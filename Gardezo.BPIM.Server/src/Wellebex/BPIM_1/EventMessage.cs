/*
 * Represents a named notification with no call id, laid out as [type code, name, args...]. It is
 * the call message layout minus the call id slot.
 */
namespace Wellebex.BPIM_1
{
	using Newtonsoft.Json.Linq;

	/// <summary />
	public class EventMessage : Message
	{
		public string Name { get; set; }
		public object[] Args { get; set; }

		public EventMessage(string name, params object[] args)
		{
			MessageType = MessageTypes.Event;
			Name = name;
			Args = args ?? new object[0];
		}

		public EventMessage(JArray array)
		{
			MessageType = MessageTypes.Event;
			// Only the type slot and the name are required. An array of exactly two elements gives
			// an empty Args.
			if (array.Count < 2)
			{
				throw new MessageParsingException("Wrong number of array arguments", array);
			}

			Name = (string)array[1];
			Args = new object[array.Count - 2];
			for (int i = 2; i < array.Count; ++i)
			{
				Args[i - 2] = array[i];
			}
		}

		public override object[] ToArray()
		{
			object[] array = new object[Args.Length + 2];
			array[0] = (int)MessageTypes.Event;
			array[1] = Name;
			for (int i = 0; i < Args.Length; ++i)
			{
				array[i + 2] = Args[i];
			}

			return array;
		}
	}
}
