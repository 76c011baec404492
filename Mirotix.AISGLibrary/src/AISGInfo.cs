/*
 * Holds a device's product number, serial number, hardware version and software version. The
 * constructor sets them once, and read-only properties expose them.
 */
namespace Mirotix.AISG.Library {
	public class AISGInfo {
		private string m_productNumber;
		private string m_serialNumber;
		private string m_hardwareVersion;
		private string m_softwareVersion;
		public AISGInfo(string productNumber, string serialNumber, string hardwareVersion, string softwareVersion) {
			m_productNumber = productNumber;
			m_serialNumber = serialNumber;
			m_hardwareVersion = hardwareVersion;
			m_softwareVersion = softwareVersion;
		}
        public string ProductNumber { get { return m_productNumber; } }
        public string SerialNumber { get { return m_serialNumber; } }
        public string HardwareVersion { get { return m_hardwareVersion; } }
        public string SoftwareVersion { get { return m_softwareVersion; } }

        public override string ToString() {
            // Values are inserted as given. A null field appears as empty text between its quotes,
            // e.g. ProductNumber=''.
            return string.Format("AISGInfo[ProductNumber='{0}', SerialNumber='{1}', HardwareVersion='{2}', SoftwareVersion='{3}']",
                m_productNumber, m_serialNumber, m_hardwareVersion, m_softwareVersion);
        }

    }
}
