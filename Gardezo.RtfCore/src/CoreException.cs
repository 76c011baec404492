/*
 * Exception type for this library, carrying a message and an optional inner exception.
 */
using System;

namespace Gardezo.RtfCore
{
    class CoreException : Exception
    {
        internal CoreException(string m) : this(m, null)
        {
        }
        internal CoreException(string m, Exception e) : base(m, e)
        {

        }
    }
}
