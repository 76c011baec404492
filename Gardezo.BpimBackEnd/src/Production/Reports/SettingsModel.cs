/*
 * Holds report output settings. Each optional output (zip, PDF, xlsx) and the custom logo is
 * switched on just by giving its path a non-empty value.
 */
using Gardezo.Platform.Units;

namespace Gardezo.BpimBackEnd.Production.Reports;

public class SettingsModel
{
    public string Language { get; set; }
    public Unit PimUnit { get; set; }
    public string ReportPath { get; set; }
    public string PdfPath { get; set; }
    /// <summary>
    /// A whitespace-only path still counts as set, since only null and empty values are excluded.
    /// </summary>
    public bool GeneratePdf => !string.IsNullOrEmpty(this.PdfPath);
    public string ZipPath { get; set; }
    public bool GenerateZip => !string.IsNullOrEmpty(this.ZipPath);
    public string XlsxPath { get; set; }
    public bool GenerateXlsx => !string.IsNullOrEmpty(this.XlsxPath);
    public string ContractorLogoPath { get; set; }
    public bool UsingCustomLogo => !string.IsNullOrEmpty(this.ContractorLogoPath);
}
