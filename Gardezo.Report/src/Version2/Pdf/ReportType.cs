/*
 * Three report kinds, including site and production test reports.
 */
namespace Gardezo.Report.Version2.Pdf
{
    public enum ReportType
    {
        SiteTestReport,
        ProductionTestReport,
        Cert,
    }
}
