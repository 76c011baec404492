/*
 * Holds a version as four ';'-separated fields (core version, protocol name, protocol version and
 * software version), parsed by the constructor and rebuilt by ToString.
 */
using System.Globalization;

namespace Gardezo.Platform.Protoman;

public class VersionInfo
{
	#region Constructors

	public VersionInfo(string versionInfoString)
	{
		// A null or empty string leaves the defaults 0 and null. Otherwise at least four fields
		// are required, as in '2;Name;5;1.0': fewer throw IndexOutOfRangeException, and
		// non-numeric number fields throw FormatException.
		if (!string.IsNullOrEmpty(versionInfoString))
		{
			string[] values = versionInfoString.Split(';');

			this.CoreVersion = Convert.ToInt32(values[0], CultureInfo.InvariantCulture);
			this.ProtocolName = values[1];
			this.ProtocolVersion = Convert.ToInt32(values[2], CultureInfo.InvariantCulture);
			this.SoftwareVersion = values[3];
		}
	}

	#endregion

	#region Properties

	public int CoreVersion { get; set; }
	public string? ProtocolName { get; set; }
	public int ProtocolVersion { get; set; }
	public string? SoftwareVersion { get; set; }

	#endregion

	#region Public Methods

	public bool IsCompatibleWith(VersionInfo versionInfo)
	{
		// The software version is ignored, so '2;A;5;1.0' and '2;A;5;3.1' are compatible. Protocol
		// names compare case-sensitively.
		return versionInfo != null
			&& this.CoreVersion == versionInfo.CoreVersion
			&& this.ProtocolName!.Equals(versionInfo.ProtocolName)
			&& this.ProtocolVersion == versionInfo.ProtocolVersion;
	}

	public override string ToString()
	{
		return string.Join(';', this.CoreVersion.ToString(CultureInfo.InvariantCulture),
			this.ProtocolName,
			this.ProtocolVersion.ToString(CultureInfo.InvariantCulture),
			this.SoftwareVersion);
	}

	#endregion
}
