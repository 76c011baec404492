namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the feature set available on an RET node.
    /// </summary>
    public interface IRETNode : IBaseNode
    {
        /// <summary>
        /// Set the electrical tilt of the antenna in degrees.
        /// </summary>
        /// <param name="tilt_deg">The desired electrical tilt (in degrees).</param>
        void SetTilt(double tilt_deg);

        /// <summary>
        /// Get the antenna electrical tilt in degrees.
        /// </summary>
        /// <returns>The antenna electrical tilt (in degrees).</returns>
        double GetTilt();

        /// <summary>
        /// Write data to the antenna's active storage (EEPROM).
        /// </summary>
        /// <param name="field">The storage field to write.</param>
        /// <param name="data">The data.</param>
        void SetDeviceData(AISGDeviceDataField field, byte[] data);

        /// <summary>
        /// Read data from the antenna's active storage (EEPROM).
        /// </summary>
        /// <param name="field">The storage field to read.</param>
        /// <returns>The data in the specified field.</returns>
        byte[] GetDeviceData(AISGDeviceDataField field);

        /// <summary>
        /// Performs self-test on the AISG node.
        /// </summary>
        byte[] PerformSelfTest();

        /// <summary>
        /// Calibrates the RET.
        /// </summary>
        void Calibrate();
    }
}
