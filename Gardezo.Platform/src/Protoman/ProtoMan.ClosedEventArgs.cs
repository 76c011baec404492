/*
 * Immutable event data pairing a close message with a flag that marks the close as an error; the
 * constructor fixes both.
 */
using System;

namespace Gardezo.Platform.ProtoMan
{
    public class ClosedEventArgs : EventArgs
    {
        private string message;
        private bool error;

        public ClosedEventArgs(string message, bool error) {
            this.message = message;
            this.error = error;
        }

        public bool Error {
            get { return this.error; }
        }

        public string Message {
            get { return this.message; }
        }
    }
}
