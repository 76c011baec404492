/*
 * Abstract transport that concrete streams implement for accepting, opening, closing, reading and
 * writing. The base class holds the logger, the tag and the Closed, DataReceived and
 * ConnectionLost events, which subclasses raise through the protected On methods.
 */
using System;

namespace Gardezo.Platform.ProtoMan
{
    public abstract class Stream
    {
        public abstract void Accept();
        public abstract void Open();
        public abstract bool IsOpen();

        public abstract void Close();

        public abstract int Read(byte[] buffer, int offset, int count);

        public abstract void Write(byte[] buffer, int offset, int count);

        public ILogger Logger { get; set; }

        public string Tag { get; set; }

        public event EventHandler Closed;

        public event EventHandler DataReceived;

        public event EventHandler ConnectionLost;

        protected void OnClosed(EventArgs e)
        {
            Closed?.Invoke(this, e);
        }

        protected void OnDataReceived(EventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }

        protected void OnConnectionLost(EventArgs e)
        {
            ConnectionLost?.Invoke(this, e);
        }

        /// <summary>
        /// The tag is prefixed to the format, so with Tag "Client" the message "Write {0}" is
        /// logged as "Client:Write {0}". With no Logger set, nothing is logged.
        /// </summary>
        protected void Log(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(Tag))
            {
                Logger?.Log(format, args);
                return;
            }

            Logger?.Log(this.Tag + ":" + format, args);
        }
    }
}
