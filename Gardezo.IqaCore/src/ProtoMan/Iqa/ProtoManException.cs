/*
 * An exception tagged with one category from a fixed set, whose message is built from that
 * category's name and which callers read back through Type.
 */
using System;

namespace Gardezo.IqaCore.ProtoMan.Iqa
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

        /// <summary>
        /// For example, OperationTimedOut gives the message "ProtoManException of type
        /// OperationTimedOut was thrown."
        /// </summary>
        public ProtoManException(ExceptionType type) : base(string.Format("ProtoManException of type {0} was thrown.", type))
        {
            m_type = type;
        }

        public ExceptionType Type
        {
            get { return m_type; }
        }

        public override string ToString()
        {
            // StackTrace stays null until the exception is thrown, so an unthrown instance yields
            // the message plus a trailing newline.
            return Message + "\n" + StackTrace;
        }
    }
}
