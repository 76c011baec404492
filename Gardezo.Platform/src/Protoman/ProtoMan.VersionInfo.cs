/*
 * Holds version fields parsed from semicolon-separated text and decides whether two peers can
 * talk. A match needs equal core version, protocol name and protocol version; the software version
 * is ignored. VersionException carries a version byte, which is zero when none is given.
 */
using System;

namespace Gardezo.Platform.ProtoMan
{
    public class VersionException : Exception
    {
        public VersionException(string message) : this(message, 0)
        {
        }

        public VersionException(string message, byte version) : base(message)
        {
            Version = version;
        }

        public byte Version { get; private set; }
    }

    public class VersionInfo
    {
        public VersionInfo(string versionInfoString)
        {
            // Null or empty text leaves the defaults: zero versions and null names. Fewer than
            // four segments throws IndexOutOfRangeException, and non-numeric versions throw
            // FormatException. Extra segments are ignored. For example, "1;abc;3;4.5" gives core
            // 1, name "abc", protocol 3 and software "4.5".
            if (!string.IsNullOrEmpty(versionInfoString))
            {
                string[] splitString = versionInfoString.Split(';');
                // Version Info Format: "coreVersion;protocolName;protocolVersion;softwareVersion"  Where coreVersion and protocolVersion are ints.
                CoreVersion = Convert.ToInt32(splitString[0]);
                ProtocolName = splitString[1];
                ProtocolVersion = Convert.ToInt32(splitString[2]);
                SoftwareVersion = splitString[3];
            }
        }

        public int CoreVersion { get; set; }
        public string ProtocolName { get; set; }
        public int ProtocolVersion { get; set; }
        public string SoftwareVersion { get; set; }

        public bool IsCompatibleWith(VersionInfo versionInfo) 
        {
            // The name comparison is ordinal and case-sensitive.
            return versionInfo != null &&
                   this.CoreVersion == versionInfo.CoreVersion &&
                   this.ProtocolName.Equals(versionInfo.ProtocolName) &&
                   this.ProtocolVersion == versionInfo.ProtocolVersion;
        }

        public override string ToString()
        {
            return string.Format("{0};{1};{2};{3}", CoreVersion, ProtocolName, ProtocolVersion, SoftwareVersion);
        }
    }
}
