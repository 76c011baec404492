/*
 * Carries the outcome of a call as the array [type code, call id, result]. When parsing, the
 * result is taken as the raw JSON token at index 2.
 */
namespace Wellebex.BPIM_1
{
	using Newtonsoft.Json.Linq;

	/// <summary />
	public class CallResultMessage : Message
	{
		public string CallId { get; set; }
		public object Result { get; set; }

		public CallResultMessage(string callId, object result)
		{
			MessageType = MessageTypes.CallResult;
			CallId = callId;
			Result = result;
		}

		public CallResultMessage(JArray array)
		{
			MessageType = MessageTypes.CallResult;
			// At least three elements are needed: the type slot, the id and the result. Any extra
			// elements are ignored.
			if (array.Count < 1 + 2)
			{
				throw new MessageParsingException("Wrong number of array arguments", array);
			}

			CallId = (string)array[1];
			Result = array[2];
		}

		public override object[] ToArray()
		{
			return new object[] { (int)MessageTypes.CallResult, CallId, Result, };
		}
	}
}
