/*
 * Exception type the analyzer core uses to report errors: FireError and unhandled event-queue
 * exceptions wrap the cause in it before passing it to Error handlers.
 */
namespace Gardezo.CaaCore
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class CaaException : Exception, ISerializable
    {
        #region Constructors

        public CaaException()
            : base()
        { }

        public CaaException(string message)
            : base(message)
        { }

        public CaaException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization constructor that restores the base Exception state from the serialized
        /// data.
        /// </summary>
        protected CaaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        #endregion // Constructors
    }
}
