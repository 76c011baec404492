namespace Wellebex.Bpim
{
    using System;

    /// <summary>
    /// Contains information about an error in parsing a JSON message. The error may be caused
    /// by incorrect JSON syntax, or could occur because the JSON element is not in the expected format.
    /// </summary>
    public class MessageParsingException : Exception
    {
        /// <summary>
        /// Holds the JSON element that failed to parse, if one was given.
        /// </summary>
        public object Object { get; set; }
        /// <summary>
        /// Stays null unless the three-argument constructor is used. The message is then not tied
        /// to any expected type.
        /// </summary>
        public MessageTypes? ExpectedType { get; set; }

        public MessageParsingException(string message)
            : base(message)
        {
        }
        public MessageParsingException(string message, object jsonObject)
            : base(message)
        {
            this.Object = jsonObject;
        }
        public MessageParsingException(string message, object jsonObject, MessageTypes expected)
            : base(message)
        {
            this.Object = jsonObject;
            this.ExpectedType = expected;
        }
    }
}
