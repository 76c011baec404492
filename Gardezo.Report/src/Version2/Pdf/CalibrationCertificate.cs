/*
 * Fills a PDF calibration certificate form from the string properties and writes the flattened
 * result to a caller's stream. CreateCalibrationCertificate first checks that all ten properties
 * are non-null. It then loads the template, either from the file path given to the constructor or
 * from an embedded resource through ReadPdf. It stamps each value into its named form field, marks
 * every field read-only and flattens the form. The returned status names the first missing value,
 * reports a null stream, or reports success.
 */
using System;
using System.IO;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
    public class CalibrationCertificate
    {
        public string Model { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public string ACE2000ASerial1 { get; set; }
        public string ACE2000ASerial2 { get; set; }
        public string ACE3000ASerial1 { get; set; }
        public string ACE3000ASerial2 { get; set; }
        public string CalibrationDate { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }

        /// <summary>
        /// Result of CreateCalibrationCertificate: OutputFileError means the output stream was
        /// null, and each other error names the first null property VerifyFields found.
        /// </summary>
        public enum CertificateStatus
        {
            Success,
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
        }

        private const string RESOURCES_TEMPLATE_NAME = "CTK-F14-03 Certificate of Calibration (ACE)-Rev-1-Template.pdf";

        /// <summary>
        /// Passing null, the default, makes CreateCalibrationCertificate load the embedded template
        /// instead of reading a file.
        /// </summary>
        public CalibrationCertificate(string templateFileName = null)
        {
            this.m_templateFileName = templateFileName;
        }

        public CertificateStatus CreateCalibrationCertificate(Stream output)
        {
            if (output != null)
            {
                CertificateStatus status = this.VerifyFields();
                if (status == CertificateStatus.Success)
                {
                    // A template path from the constructor wins; otherwise the template bundled
                    // into this assembly is used.
                    PdfReader reader = this.m_templateFileName != null ? new PdfReader(this.m_templateFileName) : this.ReadPdf(RESOURCES_TEMPLATE_NAME);
                    PdfStamper stamper = new PdfStamper(reader, output);
                    AcroFields form = stamper.AcroFields;
                    // Makes the stamped values get drawn appearances, which the flattening step
                    // below turns into page content.
                    form.GenerateAppearances = true;
                    form.SetField("Model", this.Model);
                    form.SetField("Description", this.Description);
                    form.SetField("Serial", this.SerialNumber);
                    // The "yyyyMMddHHmm" format gives twelve digits, so a serial of "A1" yields ":
                    // " followed by twelve digits and then "A1".
                    form.SetField("CertificateNumber", ": " + DateTime.Now.ToString("yyyyMMddHHmm") + this.SerialNumber);
                    form.SetField("CalDate", ": " + this.CalibrationDate);
                    form.SetField("ACE2000ASerial1", this.ACE2000ASerial1);
                    form.SetField("ACE2000ASerial2", this.ACE2000ASerial2);
                    form.SetField("ACE3000ASerial1", this.ACE3000ASerial1);
                    form.SetField("ACE3000ASerial2", this.ACE3000ASerial2);
                    form.SetField("Name", this.Name);
                    form.SetField("Company", this.Company);
                    form.SetField("GeneratedOn", "Document Generated on " + DateTime.Today.ToString("MMMM dd, yyyy"));

                    //disable all fields, so that they can't be changed
                    String[] keys = new String[stamper.AcroFields.Fields.Count];
                    // Field names are copied into an array so each one can be passed to
                    // SetFieldProperty by name.
                    stamper.AcroFields.Fields.Keys.CopyTo(keys, 0);
                    for (int i = 0; i <= stamper.AcroFields.Fields.Count - 1; i++)
                    {
                        stamper.AcroFields.SetFieldProperty(keys[i], "setfflags", PdfFormField.FF_READ_ONLY, null);
                    }

                    // Flattening replaces the form fields with static page content in the output.
                    stamper.FormFlattening = true;
                    // Closing the stamper writes the finished PDF to the output stream, and the
                    // reader is closed only after that.
                    stamper.Close();
                    reader.Close();
                    return CertificateStatus.Success;
                }
                return status;
            }
            return CertificateStatus.OutputFileError;
        }

        public PdfReader ReadPdf(string name)
        {
            // Manifest resource names are the assembly's resource prefix plus the file name, so
            // the name must match the embedded file exactly.
            string key = "Gardezo.Report.Resources." + name;
            using (Stream input = Assembly.GetAssembly(typeof(CalibrationCertificate)).GetManifestResourceStream(key))
            {
                return new PdfReader(input);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and return at the first null, with CalibrationDate checked
        /// last. Empty strings pass, since only null is rejected.
        /// </summary>
        private CertificateStatus VerifyFields()
        {
            if (this.Model == null)
            {
                return CertificateStatus.ModelError;
            }
            if (this.Description == null)
            {
                return CertificateStatus.DescriptionError;
            }
            else if (this.SerialNumber == null)
            {
                return CertificateStatus.SerialNumberError;
            }
            else if (this.ACE2000ASerial1 == null)
            {
                return CertificateStatus.ACE2000ASerial1Error;
            }
            else if (this.ACE2000ASerial2 == null)
            {
                return CertificateStatus.ACE2000ASerial2Error;
            }
            else if (this.ACE3000ASerial1 == null)
            {
                return CertificateStatus.ACE3000ASerial1Error;
            }
            else if (this.ACE3000ASerial2 == null)
            {
                return CertificateStatus.ACE3000ASerial2Error;
            }
            else if (this.Name == null)
            {
                return CertificateStatus.NameError;
            }
            else if (this.Company == null)
            {
                return CertificateStatus.CompanyError;
            }
            else if (this.CalibrationDate == null)
            {
                return CertificateStatus.CalibrationDateError;
            }
            return CertificateStatus.Success;
        }
        /// <summary>
        /// Template file path from the constructor; null selects the embedded resource in ReadPdf.
        /// </summary>
        private string m_templateFileName;
    }
}
