using System;

namespace Gardezo.Platform.Protoman
{
    /// <summary>
    /// Represents event data when a connection is closed.
    /// </summary>
    public class ClosedEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are set only in the constructor, so the event data cannot change after it is
        /// raised.
        /// </summary>
        private string _message;
        private bool _error;


        /// <summary>
        /// Instantite a new instance.
        /// </summary>
        /// <param name="message">Interface that lost connection.</param>
        /// <param name="error">True if connection closed because of an error.</param>
        public ClosedEventArgs(string message, bool error)
        {
            _message = message;
            _error = error;
        }


        /// <summary>
        /// True if connection closed because of an error.
        /// </summary>
        public bool Error => _error;

        /// <summary>
        /// Interface that lost connection (if applicable).
        /// </summary>
        public string Message => _message;
    }
}
