/*
 * Exception for a JSON value that cannot be read as a message. It can keep the offending JSON
 * object and the message type that was expected.
 */
using System;

namespace Wellebex.IpaHub
{
    public class MessageParsingException : Exception
    {
        public object Object { get; set; }
        /// <summary>
        /// This stays null unless the three-argument constructor was used.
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
