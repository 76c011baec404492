/*
 * Exception carrying one failure kind from a fixed set, chosen at construction, readable through
 * Type and named in the message.
 */
using System;

namespace Gardezo.CaaCore.IvaProtoMan
{    
    public class ProtoManException : Exception
    {
        public enum ExceptionType
        {
            ArgumentOutOfRange,
            InvalidArgument,
            InvalidEnumValue,
            InvalidOperation,
            MemoryAccessFailed,
            OperationFailed,
            OperationTimedOut,
            SizeExceeded
        }

        private ExceptionType m_type;

        public ProtoManException(ExceptionType type) : base(String.Format("ProtoManException of type {0} was thrown.", type))
        {
            this.m_type = type;
        }

        public ExceptionType Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Gives message plus stack trace, omitting the class name the base ToString prepends;
        /// before throwing, StackTrace is null and concatenates as empty.
        /// </summary>
        public override string ToString()
        {
            return Message + "\n" + StackTrace;
        }
    }
}
