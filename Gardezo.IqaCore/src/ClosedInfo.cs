using System;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// Class defining the closed event.
    /// <para/>
    /// The Closed event is raised when the IQACore is closing.
    /// </summary>
    public class ClosedInfo : CoreEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The message (if any) describing why the IQACore was shut down.</param>
        /// <param name="error">TRUE if the IQACore was closed because of an error, FALSE if the IQACore was closed normally.</param>
        public ClosedInfo(String message, bool error)
        {
            // The message is stored as given with no check, so it may be null; subscribers should
            // test it before use.
            this.Message = message;
            // Both values are set only here; the private setters keep the event unchanged once
            // raised.
            this.Error = error;
        }

        /// <summary>
        /// Gets the message.
        /// <para/>
        /// The message is optional.
        /// </summary>
        public String Message { get; private set; }

        /// <summary>
        /// Gets the error flag.
        /// <para/>
        /// TRUE if the IQACore was closed because of an error, FALSE if the IQACore was closed normally.
        /// </summary>
        public bool Error { get; private set; }
    }
}
