namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the direction of a communication.
    /// </summary>
    public enum CommunicationDirection
    {
        /// <summary>
        /// The direction is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Data sent to the device.
        /// </summary>
        Transmit = 1,

        /// <summary>
        /// Data received from the device.
        /// </summary>
        Receive = 2
    }
}
