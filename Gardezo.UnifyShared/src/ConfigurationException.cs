/*
 * Exception carrying a message and an optional inner cause.
 */
using System;

namespace Gardezo.UnifyShared
{
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message, Exception e = null) : base(message, e)
        {
        }
    }
}
