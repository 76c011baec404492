namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the protocol versions an AISG node can use.
    /// </summary>
    public enum AISGProtocolVersion
    {
        /// <summary>
        /// Raw serial protocol.
        /// </summary>
        RAW = 0,

        /// <summary>
        /// Plain HDLC protocol.
        /// </summary>
        HDLC = 1,

        /// <summary>
        /// AISG 1.1 protocol.
        /// </summary>
        AISG11 = 2,

        /// <summary>
        /// AISG 2.0 protocol.
        /// </summary>
        AISG20 = 3,

        /// <summary>
        /// No protocol version defined.
        /// </summary>
        NotDefined = 4
    }
}
