/*
 * Event arguments carrying an exception; Empty is a shared instance whose Exception is null.
 */
namespace Gardezo.Platform;

using System;

public class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(Exception e)
    {
        Exception = e;
    }

    public Exception Exception { get; private set; }

    public static readonly ExceptionEventArgs Empty = new ExceptionEventArgs(null);
}
