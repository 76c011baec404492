namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the different states available during connection procedures.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Nothing is connected.
        /// </summary>
        Unavailable, // modem not physically connected

        /// <summary>
        /// All hardware is present but currently disconnected.
        /// </summary>
        NotConnected,

        /// <summary>
        /// A modem is physically connected to the software but not communication on the RF.
        /// </summary>
        Connected,

        /// <summary>
        /// The software is scanning the communication path for available RETs or TMA's.
        /// </summary>
        Scanning,

        /// <summary>
        /// The software is connected to a specific RET or TMA.
        /// </summary>
        NodeConnected
    }
}
