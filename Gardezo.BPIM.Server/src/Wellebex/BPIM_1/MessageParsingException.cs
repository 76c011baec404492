/*
 * Raised when a JSON value can't be turned into a message. It keeps the offending value and,
 * optionally, the message type that was expected.
 */
namespace Wellebex.BPIM_1
{
	using System;

	/// <summary />
	public class MessageParsingException : Exception
	{
		public object Object { get; set; }
		/// <summary>
		/// Stays null unless the three-argument constructor was used.
		/// </summary>
		public MessageTypes? ExpectedType { get; set; }

		public MessageParsingException(string message)
			: base(message)
		{
		}

		public MessageParsingException(string message, object jsonObject)
			: base(message)
		{
			Object = jsonObject;
		}

		public MessageParsingException(string message, object jsonObject, MessageTypes expected)
			: base(message)
		{
			Object = jsonObject;
			ExpectedType = expected;
		}
	}
}
