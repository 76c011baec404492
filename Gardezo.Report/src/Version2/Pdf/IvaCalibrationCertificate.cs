/*
 * Produces a calibration certificate PDF by filling the form fields of a PDF template with the
 * values set on the properties. The one-stream overload loads the template from an embedded
 * resource and passes it on to the two-stream overload. That overload checks both streams and
 * every required property before writing, and reports a missing one as a CertificateStatus. After
 * filling, each field is marked read-only and the form is flattened, so the output is no longer an
 * editable form.
 */
using System;
using System.IO;
using System.Reflection;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
    public class IvaCalibrationCertificate
    {
        public string Model { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public string LowRlStandardSerial { get; set; }
        public string HighRlStandardSerial { get; set; }
        public string CalibrationDate { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }


        /// <summary>
        /// Success is 0; each other value names the first missing input found.
        /// </summary>
        public enum CertificateStatus : int
        {
            Success,
            InputFileError,
            OutputFileError,
            ModelError,
            DescriptionError,
            SerialNumberError,
            LowRlStandardSerialError,
            HighRlStandardSerialError,
            CalibrationDateError,
            NameError,
            CompanyError,
        }

        public CertificateStatus Create(Stream pdfOutput)
        {
            var assembly = Assembly.GetAssembly(typeof(IvaCalibrationCertificate));
            var resourceName = "Gardezo.Report.Resources.IvaCalibrationCertificate.pdf";
            // Returns null when no resource has this name, which the overload below reports as
            // InputFileError.
            var pdfTemplate = assembly.GetManifestResourceStream(resourceName);
            return Create(pdfTemplate, pdfOutput);
        }

        public CertificateStatus Create(Stream pdfTemplate, Stream pdfOutput)
        {
            if (pdfTemplate == null)
            {
                return CertificateStatus.InputFileError;
            }
            if (pdfOutput == null)
            {
                return CertificateStatus.OutputFileError;
            }

            // Properties are checked in the order of VerifyFields, so when several are null only
            // the first is reported; nothing has been written to pdfOutput before this point.
            var status = VerifyFields();
            if (status != CertificateStatus.Success)
            {
                return status;
            }

            // Errors from reading the template or stamping are not caught here and reach the
            // caller as exceptions, not as a status.
            var pdfReader = new PdfReader(pdfTemplate);
            var pdfStamper = new PdfStamper(pdfReader, pdfOutput);

            // Set the form fields of the PDF template
            AcroFields pdfFormFields = pdfStamper.AcroFields;
            // Makes the stamper build visible appearances for the new values, which the flattening
            // below turns into page content.
            pdfFormFields.GenerateAppearances = true;
            pdfFormFields.SetField("Model", Model);
            pdfFormFields.SetField("Description", Description);
            pdfFormFields.SetField("Serial", SerialNumber);
            // The certificate number is the local time down to the minute as twelve digits (year,
            // month, day, hour, minute), followed by the serial number.
            pdfFormFields.SetField("CertificateNumber", DateTime.Now.ToString("yyyyMMddHHmm") + SerialNumber);
            pdfFormFields.SetField("CalDate", CalibrationDate ?? "");
            pdfFormFields.SetField("LowRlStandardSerial", LowRlStandardSerial);
            pdfFormFields.SetField("HighRlStandardSerial", HighRlStandardSerial);
            pdfFormFields.SetField("Name", Name);
            pdfFormFields.SetField("Company", Company);
            // The month name comes from the current culture, since no culture is passed to
            // ToString.
            pdfFormFields.SetField("GeneratedOn", "Document Generated on " + DateTime.Today.ToString("MMMM dd, yyyy"));

            // Field names are copied into an array so each one can be addressed by index while its
            // flags are set.
            string[] fieldKeys = new string[pdfStamper.AcroFields.Fields.Count];
            pdfStamper.AcroFields.Fields.Keys.CopyTo(fieldKeys, 0);

            for (int i = 0; i <= pdfStamper.AcroFields.Fields.Count - 1; i++)
            {
                pdfStamper.AcroFields.SetFieldProperty(fieldKeys[i], "setfflags", PdfFormField.FF_READ_ONLY, null);
            }

            // Flattening merges the field values into the page, so the output carries no fillable
            // fields.
            pdfStamper.FormFlattening = true;

            // Closing the stamper writes the finished document to pdfOutput; the reader it draws
            // from is closed afterwards.
            pdfStamper.Close();
            pdfReader.Close();
            return CertificateStatus.Success;
        }

        private CertificateStatus VerifyFields()
        {
            if (Model == null) return CertificateStatus.ModelError;
            if (Description == null) return CertificateStatus.DescriptionError;
            if (SerialNumber == null) return CertificateStatus.SerialNumberError;
            if (LowRlStandardSerial == null) return CertificateStatus.LowRlStandardSerialError;
            if (HighRlStandardSerial == null) return CertificateStatus.HighRlStandardSerialError;
            if (Name == null) return CertificateStatus.NameError;
            if (Company == null) return CertificateStatus.CompanyError;
            // CalibrationDate is checked last, after Company, although its status comes earlier in
            // the enum.
            if (CalibrationDate == null) return CertificateStatus.CalibrationDateError;
            return CertificateStatus.Success;
        }
    }
}
