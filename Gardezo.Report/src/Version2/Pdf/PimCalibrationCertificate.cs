/*
 * Fills a PDF form template with calibration certificate details and writes a flattened copy to an
 * output stream. Callers set the string properties and then call Create. The template comes either
 * from an embedded resource or from a stream the caller supplies. Create checks both streams and
 * that every property is non-null, returning a status code for those cases instead of throwing.
 * Only then does it stamp the form fields, mark them read-only and flatten them.
 */
using System;
using System.IO;
using System.Reflection;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
    public class PimCalibrationCertificate
    {
        /// <summary>
        /// Result of Create: either Success or the first check that failed, in the order in which
        /// Create and VerifyFields run their checks.
        /// </summary>
        public enum CertificateStatus
        {
            Success,
            InputFileError,
            OutputFileError,
            ModelError,
            DescriptionError,
            SerialNumberError,
            ACE2000ASerial1Error,
            ACE2000ASerial2Error,
            ACE3000ASerial1Error,
            ACE3000ASerial2Error,
            CalibrationDateError,
            NameError,
            CompanyError
        };

        /// <summary>
        /// Every property must be non-null before Create is called; an empty string passes the
        /// check and is written as it is.
        /// </summary>
        public String Model
        {
            get;
            set;
        }

        public String Description
        {
            get;
            set;
        }

        public String SerialNumber
        {
            get;
            set;
        }

        public String ACE2000ASerial1
        {
            get;
            set;
        }

        public String ACE2000ASerial2
        {
            get;
            set;
        }

        public String ACE3000ASerial1
        {
            get;
            set;
        }

        public String ACE3000ASerial2
        {
            get;
            set;
        }

        public String CalibrationDate
        {
            get;
            set;
        }

        public String Name
        {
            get;
            set;
        }

        public String Company
        {
            get;
            set;
        }

        public PimCalibrationCertificate() { }

        /// <summary>
        /// Reads the template embedded in this assembly. If the resource is not found, the stream
        /// is null and the overload below returns InputFileError.
        /// </summary>
        public CertificateStatus Create(Stream pdfOutput)
        {
            Assembly reportAssembly = Assembly.GetAssembly(typeof(PimCalibrationCertificate));
            string templateName = "Gardezo.Report.Resources.PimCalibrationCertificate.pdf";
            Stream pdfTemplate = reportAssembly.GetManifestResourceStream(templateName);
            
            return Create(pdfTemplate, pdfOutput);
        }

        public CertificateStatus Create(Stream pdfTemplate, Stream pdfOutput)
        {
            // The stream checks run before the field checks, so a missing template is reported
            // even when some properties are also unset.
            if (pdfTemplate == null)
                return CertificateStatus.InputFileError;
            if (pdfOutput == null)
                return CertificateStatus.OutputFileError;

            CertificateStatus status = VerifyFields();
            if (status != CertificateStatus.Success)
                return status;

            PdfReader pdfReader = new PdfReader(pdfTemplate);
            PdfStamper pdfStamper = new PdfStamper(pdfReader, pdfOutput);
            AcroFields acroFields = pdfStamper.AcroFields;

            acroFields.GenerateAppearances = true; //add this line to handle forms that don't flatten correctly

            // Some template field names differ from the property names: SerialNumber goes to
            // "Serial" and CalibrationDate goes to "CalDate".
            acroFields.SetField("Model", Model);
            acroFields.SetField("Description", Description);
            acroFields.SetField("Serial", SerialNumber);
            // The certificate number is the local time to the minute as twelve digits (year,
            // month, day, hour, minute), followed directly by the serial number.
            acroFields.SetField("CertificateNumber", ": " + DateTime.Now.ToString("yyyyMMddHHmm") + SerialNumber);
            acroFields.SetField("CalDate", ": " + CalibrationDate);
            acroFields.SetField("ACE2000ASerial1", ACE2000ASerial1);
            acroFields.SetField("ACE2000ASerial2", ACE2000ASerial2);
            acroFields.SetField("ACE3000ASerial1", ACE3000ASerial1);
            acroFields.SetField("ACE3000ASerial2", ACE3000ASerial2);
            acroFields.SetField("Name", Name);
            acroFields.SetField("Company", Company);
            acroFields.SetField("GeneratedOn", "Document Generated on " + DateTime.Today.ToString("MMMM dd, yyyy"));


            // Field names are copied into an array so the loop below can visit each one by index
            // and set the read-only flag on it.
            string[] fieldKeys = new string[pdfStamper.AcroFields.Fields.Count];
            pdfStamper.AcroFields.Fields.Keys.CopyTo(fieldKeys, 0);

            // Set all fields read-only
            for (int i = 0; i <= pdfStamper.AcroFields.Fields.Count - 1; i++)
                pdfStamper.AcroFields.SetFieldProperty(fieldKeys[i], "setfflags", PdfFormField.FF_READ_ONLY, null);

            // With flattening on, closing the stamper writes the filled values into the page
            // content and removes the interactive fields from the output.
            pdfStamper.FormFlattening = true;

            // The stamper is closed before the reader, because closing it writes the output and it
            // still reads from the template while doing so.
            pdfStamper.Close();
            pdfReader.Close();

            return CertificateStatus.Success;
        }

        /// <summary>
        /// Returns the error for the first null property in a fixed order; CalibrationDate is
        /// checked last, even though its status comes earlier in the enum.
        /// </summary>
        private CertificateStatus VerifyFields()
        {
            if (Model == null)
                return CertificateStatus.ModelError;
            if (Description == null)
                return CertificateStatus.DescriptionError;
            if (SerialNumber == null)
                return CertificateStatus.SerialNumberError;
            if (ACE2000ASerial1 == null)
                return CertificateStatus.ACE2000ASerial1Error;
            if (ACE2000ASerial2 == null)
                return CertificateStatus.ACE2000ASerial2Error;
            if (ACE3000ASerial1 == null)
                return CertificateStatus.ACE3000ASerial1Error;
            if (ACE3000ASerial2 == null)
                return CertificateStatus.ACE3000ASerial2Error;
            if (Name == null)
                return CertificateStatus.NameError;
            if (Company == null)
                return CertificateStatus.CompanyError;
            if (CalibrationDate == null)
                return CertificateStatus.CalibrationDateError;

            return CertificateStatus.Success;
        }
    }
}
