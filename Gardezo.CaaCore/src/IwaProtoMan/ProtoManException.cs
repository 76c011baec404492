using System;

namespace  Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// Describes the exception thrown by the protoman
    /// </summary>
    public class ProtoManException : Exception
    {
        /// <summary>
        /// Creates Protoman exception
        /// </summary>
        /// <param name="type">type of exception</param>
        public ProtoManException(ExceptionType type)
            : base(string.Format("ProtoManException of type {0} was thrown.", type))
        {
            // Only the constructor assigns the type, so it stays fixed for the life of the
            // exception. The message is built from the enum name, for example "ProtoManException
            // of type OperationTimedOut was thrown."; a value outside the enum shows as its
            // number.
            m_type = type;
        }

        /// <summary>
        /// Describes the type of the exception
        /// </summary>
        public ExceptionType Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Implement toString method to extract information about exception, including stack trace
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Joined with a bare "\n" rather than Environment.NewLine. Unlike Exception.ToString,
            // this leaves out the exception type name and any inner exception. StackTrace is null
            // until the exception has been thrown, so an exception that was never thrown gives the
            // message followed by an empty line.
            return Message + "\n" + StackTrace;
        }

        /// <summary>
        /// "Describes the possible values of the ProtoManException enumeration.
        /// </summary>
        public enum ExceptionType
        {
            /// <summary>
            /// A memory access operation has failed
            /// </summary>
            MemoryAccessFailed = 4,

            /// <summary>
            /// The operation never finished, or finished too late
            /// </summary>
            OperationTimedOut = 6,

            /// <summary>
            /// An invalid argument (other than the caches above) was specified.
            /// </summary>
            InvalidArgument = 1,

            /// <summary>
            /// A function is called when in an invalid state.
            /// </summary>
            InvalidOperation = 3,

            /// <summary>
            /// A more generic failure of some kind has occurred
            /// </summary>
            OperationFailed = 5,

            /// <summary>
            /// An invalid value for an enumeration parameter was specified.
            /// </summary>
            InvalidEnumValue = 2,

            /// <summary>
            /// A parameter set by the user is to large
            /// </summary>
            SizeExceeded = 7,

            /// <summary>
            /// A parameter passed to the function is out off range
            /// </summary>
            ArgumentOutOfRange = 0
        }

        /// <summary>
        /// Holds the exception type
        /// </summary>
        private ExceptionType m_type;
    }

}  // namespace Gardezo.CaaCore.IwaProtoMan
