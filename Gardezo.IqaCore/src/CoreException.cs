/*
 * Exception the core library raises for failures such as HPAs that fail to power up or bias; it is
 * also an IMessage with a settable Handled flag, and only this assembly can construct it.
 */
#nullable enable

using System;

using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    public class CoreException : Exception, IMessage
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

        internal CoreException(string m) : this(m, null)
        {
        }

        internal CoreException(string m, Exception? e) : base(m, e)
        {
        }
    }
}
