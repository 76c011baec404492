namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the different log event types.
    /// </summary>
    public enum LogEventType
    {
        /// <summary>
        /// A raw byte array received directly from AISG.
        /// </summary>
        RawRx,

        /// <summary>
        /// A byte array sent out by the AISG HDLC Library.
        /// </summary>
        HDLCTx,

        /// <summary>
        /// A byte array received by the AISG HDLC Library.
        /// </summary>
        HDLCRx,

        /// <summary>
        /// A byte array sent out by the ISG AISG Library.
        /// </summary>
        AISGTx,

        /// <summary>
        /// A byte array received by the ISG AISG Library.
        /// </summary>
        AISGRx,

        /// <summary>
        /// Information event. Shows high level messages.
        /// </summary>
        Info
    }
}
