/*
 * Kinds of device document, the storage folder prefix for each kind, and the link from one
 * document id to its device. GetBlobFolder maps each kind to a folder prefix that ends in a slash,
 * ready to be put in front of a name.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public enum DeviceDocumentType
    {
        CalibrationCertificate,
        CalibrationFile,
        CharacterisationCertificate,
        TestReport,
        License
    }

    public static class DeviceDocumentTypeExtensions
    {
        public static string GetBlobFolder(this DeviceDocumentType documentType)
        {
            switch (documentType)
            {
                case DeviceDocumentType.CalibrationCertificate:
                    return "calibrationCertificates/";

                case DeviceDocumentType.CalibrationFile:
                    return "calibrationFiles/";

                case DeviceDocumentType.CharacterisationCertificate:
                    return "characterisationCertificates/";

                case DeviceDocumentType.TestReport:
                    return "testReports/";

                case DeviceDocumentType.License:
                    return "licenses/";

                // Reached only for values outside the five named members, such as an integer cast
                // to the enum; the exception carries the offending value.
                default:
                    throw new ArgumentOutOfRangeException(nameof(documentType), documentType, "Unsupported document type");
            }
        }
    }

    public class DeviceDocument
    {
        public DeviceDocumentType DocumentType { get; set; }
        public string DocumentId { get; set; } = null!;

        public int DeviceId { get; set; }

        public Device Device { get; set; } = null!;
    }
}
