namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the feature set available on an RETMA node.
    /// </summary>
    public interface IRETMANode : IBaseNode
    {
        /// <summary>
        /// Gets the number of antennas the RET is controlling.
        /// </summary>
        /// <returns>Number of antennas</returns>
        ushort GetNumberOfAntennas();

        /// <summary>
        /// Set the electrical tilt of the antenna in degrees.
        /// </summary>
        /// <param name="antenna">Index of antenna subunit to adjust.</param>
        /// <param name="tilt_deg">The desired electrical tilt (in degrees).</param>
        void SetTilt(byte antenna, double tilt_deg);

        /// <summary>
        /// Get the antenna electrical tilt in degrees.
        /// </summary>
        /// <param name="antenna">Index of antenna subunit to adjust.</param>
        /// <returns>The antenna electrical tilt (in degrees).</returns>
        double GetTilt(byte antenna);

        /// <summary>
        /// Write data to the antenna's active storage (EEPROM).
        /// </summary>
        /// <param name="antenna">Index of antenna subunit to adjust.</param>
        /// <param name="field">The storage field to write.</param>
        /// <param name="data">The data.</param>
        void SetDeviceData(byte antenna, AISGDeviceDataField field, byte[] data);

        /// <summary>
        /// Read data from the antenna's active storage (EEPROM).
        /// </summary>
        /// <param name="antenna">Index of antenna subunit to adjust.</param>
        /// <param name="field">The storage field to read.</param>
        /// <returns>The data in the specified field.</returns>
        byte[] GetDeviceData(byte antenna, AISGDeviceDataField field);
    }
}
