/*
 * Exception type for AISG errors, carrying only a message.
 */
using System;

namespace Mirotix.AISG.Library
{
    public class AISGException: Exception
    {
        public AISGException(string message):base(message)
        {
        }
    }
}
