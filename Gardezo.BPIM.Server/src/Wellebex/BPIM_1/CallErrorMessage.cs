/*
 * Turns an exception raised while handling a call into the flat array [type code, call id,
 * exception type name, message, full text]. It is built either from a caught exception or from a
 * parsed JSON array.
 */
namespace Wellebex.BPIM_1
{
	using Newtonsoft.Json.Linq;
	using System;

	/// <summary />
	public class CallErrorMessage : Message
	{
		public string CallId { get; set; }
		public string Type { get; set; }
		public string Summary { get; set; }
		public string Details { get; set; }

		public CallErrorMessage(string callId, Exception ex)
		{
			MessageType = MessageTypes.CallError;
			CallId = callId;
			Type = ex.GetType().FullName;
			Summary = ex.Message;
			Details = ex.ToString();
		}

		public CallErrorMessage(JArray array)
		{
			MessageType = MessageTypes.CallError;
			// Needs the leading type slot plus four fields. The value at index 0 is never checked
			// here.
			if (array.Count < 1 + 4)
			{
				throw new MessageParsingException("Wrong number of array arguments", array);
			}

			CallId = (string)array[1];
			Type = (string)array[2];
			Summary = (string)array[3];
			Details = (string)array[4];
		}

		public override object[] ToArray()
		{
			return new object[] { (int)MessageTypes.CallError, CallId, Type, Summary, Details, };
		}
	}
}
