/*
 * Fills the PIM and cable-analyser calibration certificate templates and checks the PDFs they
 * produce. The PIM certificate must come out flattened, with no form fields left. The analyser
 * certificate must refuse a missing serial with its own status and write nothing.
 */
using Gardezo.Report.Version2.Pdf;
using iTextSharp.text.pdf;

namespace Report.Tests;

public class CertificateTests
{
    [Fact]
    public void PimCalibrationCertificate_FillsAndFlattensTemplate()
    {
        using var dir = new TempDir();
        var cert = new PimCalibrationCertificate
        {
            Model = "iQA-1900", Description = "PIM analyser", SerialNumber = "Q12345",
            ACE2000ASerial1 = "A2-1", ACE2000ASerial2 = "A2-2", ACE3000ASerial1 = "A3-1", ACE3000ASerial2 = "A3-2",
            CalibrationDate = "2025-03-04", Name = "C. Alibrator", Company = "Cal Lab Ltd"
        };
        using (var output = File.Create(dir["pim.pdf"]))
            Assert.Equal(PimCalibrationCertificate.CertificateStatus.Success, cert.Create(output));

        var reader = new PdfReader(dir["pim.pdf"]);
        // With no AcroFields left, the form was flattened, so the filled values are plain page
        // text.
        Assert.Empty(reader.AcroFields.Fields);
        reader.Close();
        string text = Fixtures.PdfText(dir["pim.pdf"]);
        Assert.Contains("Q12345", text);
        Assert.Contains("A3-2", text);
        Assert.Contains("Cal Lab Ltd", text);
    }

    [Fact]
    public void IvaCalibrationCertificate_FillsTemplate_AndRefusesMissingValue()
    {
        using var dir = new TempDir();
        var cert = new IvaCalibrationCertificate
        {
            Model = "iVA-4000", Description = "Cable and antenna analyser", SerialNumber = "V777",
            LowRlStandardSerial = "LRL-1", HighRlStandardSerial = "HRL-2",
            CalibrationDate = "2025-03-04", Name = "C. Alibrator", Company = "Cal Lab Ltd"
        };
        using (var output = File.Create(dir["iva.pdf"]))
            Assert.Equal(IvaCalibrationCertificate.CertificateStatus.Success, cert.Create(output));
        string text = Fixtures.PdfText(dir["iva.pdf"]);
        Assert.Contains("V777", text);
        Assert.Contains("HRL-2", text);

        cert.HighRlStandardSerial = null;
        var empty = new MemoryStream();
        Assert.Equal(IvaCalibrationCertificate.CertificateStatus.HighRlStandardSerialError, cert.Create(empty));
        // A refused certificate leaves the stream empty, so the check runs before any byte is
        // written.
        Assert.Equal(0, empty.Length);
    }
}
