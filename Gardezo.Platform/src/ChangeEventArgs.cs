/*
 * Event data holding the value before and after a change, both set in the constructor and
 * read-only to callers.
 */
using System;

namespace Gardezo.Platform
{
    public class ChangeEventArgs<TValue> : EventArgs
    {
        public ChangeEventArgs(TValue from, TValue to)
        {
            From = from;
            To = to;
        }

        public TValue From { get; private set; }

        public TValue To { get; private set; }
    }
}
