namespace Mirotix.AISG.Library
{
    /// <summary>
    /// The type of communication port with which a node communicates with a device.
    /// </summary>
    public enum DevicePortType
    {
        /// <summary>
        /// Serial port connection.
        /// </summary>
        Serial,

        /// <summary>
        /// USB connection.
        /// </summary>
        USB,

        /// <summary>
        /// No device port connection.
        /// </summary>
        None
    }
}
