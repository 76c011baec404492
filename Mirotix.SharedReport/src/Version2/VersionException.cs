/*
 * Exception for a report file whose version exceeds what the software supports, keeping both
 * version numbers.
 */
using System;

namespace Mirotix.Shared.Report.Version2
{
    public class VersionException : Exception
    {
        public readonly int FileVersion;
        public readonly int SoftwareVersion;

        public VersionException(int fileVersion, int softwareVersion)
        {
            FileVersion = fileVersion;
            SoftwareVersion = softwareVersion;
        }

        public override string Message
        {
            // Built on every read from the two readonly fields; the base constructor gets no
            // message.
            get { return string.Format("A version {0} report was encountered. The software only supports up to version {1}. An update is required.", FileVersion, SoftwareVersion); }
        }
    }
}
