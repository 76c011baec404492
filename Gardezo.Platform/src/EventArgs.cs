/*
 * Generic event arguments carrying one value of type TValue, which handlers can read or replace.
 */
namespace Gardezo.Platform;

using System;

public class EventArgs<TValue> : EventArgs
{
    private TValue value;

    public EventArgs(TValue value)
    {
        this.value = value;
    }

    public TValue Value
    {
        get { return value; }
        set { this.value = value; }
    }
}
