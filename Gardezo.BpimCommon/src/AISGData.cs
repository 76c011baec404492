namespace Gardezo.BpimCommon
{
    //-----------------------------------------------------------------------------------------------
    /// <summary>
    /// AisgInfo
    /// </summary>
    /// <remarks>
    /// Data returned from pimd when getaisg is is issued.
    /// </remarks>
    public class AISGData
    {
        #region Private Data Members
        /// <summary>
        /// Fields are assigned only in the constructor and exposed read-only, so an instance never
        /// changes after construction.
        /// </summary>
        private string m_productNumber;
        private string m_serialNumber;
        private string m_hardwareVersion;
        private string m_softwareVersion;
        #endregion

        #region Public Properties
        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Product number.
        /// </summary>
        public string ProductNumber
        {
            // Returns the value exactly as passed to the constructor; null is possible because
            // nothing is checked.
            get { return m_productNumber; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Serial number.
        /// </summary>
        public string SerialNumber
        {
            get { return m_serialNumber; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Hardware version.  May be empty.
        /// </summary>
        public string HardwareVersion
        {
            // Empty and null are both passed through unchanged, so callers should test with
            // string.IsNullOrEmpty.
            get { return m_hardwareVersion; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Software version.  May be empty.
        /// </summary>
        public string SoftwareVersion
        {
            // Same as HardwareVersion: no normalisation, so empty and null stay distinct.
            get { return m_softwareVersion; }
        }
        #endregion

        #region Public Methods
        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructs a string representation of this class
        /// </summary>
        /// <returns>A string representation of this class</returns>
        public override string ToString()
        {
            // The prefix reads AISGInfo rather than the class name; log parsers matching this text
            // depend on that prefix.
            return $"AISGInfo[ProductNumber='{m_productNumber}', SerialNumber='{m_serialNumber}', HardwareVersion='{m_hardwareVersion}', SoftwareVersion='{m_softwareVersion}']";
        }
        #endregion

        #region Constructors
        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="productNumber">productNumber</param>
        /// <param name="serialNumber">serialNumber</param>
        /// <param name="hardwareVersion">hardware version</param>
        /// <param name="softwareVersion">software version</param>
        /// <remarks>
        /// Note that productNumber, serialNumber, and hardwareVersion are not checked/verified.
        /// </remarks>
        public AISGData(string productNumber, string serialNumber, string hardwareVersion, string softwareVersion)
        {
            // No argument is validated or copied beyond the reference; any value, including null,
            // is accepted.
            m_productNumber = productNumber;
            m_serialNumber = serialNumber;
            m_hardwareVersion = hardwareVersion;
            m_softwareVersion = softwareVersion;
        }
        #endregion
    }
}
