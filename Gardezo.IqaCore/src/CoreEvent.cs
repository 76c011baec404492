#nullable enable

using System;

using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// A core event is a message that came from Level 0 core software.
    /// </summary>
    public abstract class CoreEvent : IMessage
    {
        public bool Handled
        {
            get
            {
                return m_handled;
            }
            set
            {
                m_handled = value;
            }
        }

        bool m_handled;

        public DateTime TimeStamp { get { return m_timeStamp; } }

        /// <summary>
        /// Set once when the object is built, in local time, so it records when the event object
        /// was created rather than when it was sent.
        /// </summary>
        readonly DateTime m_timeStamp = DateTime.Now;
    }
}
