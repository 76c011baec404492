/*
 * Signals a report file whose version number exceeds what the software supports; it keeps both
 * numbers, and Message names them and says an update is needed.
 */
using System;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Version1 = Gardezo.Report.Version1;

namespace Gardezo.Report.Version2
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

        public override string Message => $"A version {FileVersion} report was encountered. The software only supports up to version {SoftwareVersion}. An update is required.";
    }
}
