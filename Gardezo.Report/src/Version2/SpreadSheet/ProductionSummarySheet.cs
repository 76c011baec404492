/*
 * Maintains the first worksheet of the production workbook, a summary with one row per report:
 * serial number, time, model, peak PIM, pass/fail and a link to the report file. The constructor
 * creates the sheet with a two-row header when the package has no worksheets, and otherwise
 * reopens worksheet 1. AddTestResults then appends a single row below the last used one and styles
 * it.
 */
using System;
using System.Drawing;
using System.IO;
using Gardezo.Report.Version2.Pdf;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Gardezo.Report.Version2.SpreadSheet
{
    internal class ProductionSummarySheet
    {
        private ExcelPackage m_reportsPackage;
        private ExcelWorksheet m_summarySheet;
        private StringFormatter m_stringFormatter;

        /// <summary>
        /// ProductionXlsxReport constructs this before ProductionDetailSheet, so a new workbook
        /// gets the summary as its first sheet.
        /// </summary>
        public ProductionSummarySheet(ExcelPackage reportsPackage, string testName,StringFormatter stringFormatter)
        {
            m_reportsPackage = reportsPackage;
            m_stringFormatter = stringFormatter;
            if (m_reportsPackage.Workbook.Worksheets.Count < 1)
            {
                // create summary worksheet
                CreateNew(testName);
            }
            else
            {
                // Open existing summary worksheet
                Open();
            }
        }
        /// <summary>
        /// The header occupies rows 1 and 2, which keeps the sheet's used range non-empty and puts
        /// the first appended report in row 3.
        /// </summary>
        private void CreateNew(string testName)
        {
            m_summarySheet = m_reportsPackage.Workbook.Worksheets.Add(m_stringFormatter.T("Report_TestSummary"));
            m_summarySheet.Cells["A1:F1"].Merge = true;
            m_summarySheet.Cells["A1"].Value = $"{m_stringFormatter.T("Report_TestSummary")} - {testName}";
            m_summarySheet.Cells["A2"].Value = m_stringFormatter.T("SerialNumber");
            m_summarySheet.Cells["B2"].Value = m_stringFormatter.T("Time");
            m_summarySheet.Cells["C2"].Value = m_stringFormatter.T("ModelNumber");
            m_summarySheet.Cells["D2"].Value = m_stringFormatter.T("PeakPIM");
            m_summarySheet.Cells["E2"].Value = m_stringFormatter.T("Result");
            m_summarySheet.Cells["F2"].Value = $"{m_stringFormatter.T("Report_noun")} {m_stringFormatter.T("File")}";
            // set headers to be bold and have borders
            m_summarySheet.Cells["A1:F2"].Style.Font.Bold = true;
            m_summarySheet.Cells["A1:F2"].Style.Border.Top.Style = ExcelBorderStyle.Medium;
            m_summarySheet.Cells["A1:F2"].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
            m_summarySheet.Cells["A1:F2"].Style.Border.Left.Style = ExcelBorderStyle.Medium;
            m_summarySheet.Cells["A1:F2"].Style.Border.Right.Style = ExcelBorderStyle.Medium;
        }

        private void Open()
        {
            m_summarySheet = m_reportsPackage.Workbook.Worksheets[1];
        }

        public void AddTestResults(Bundle reportBundle, string reportFileName,Gardezo.Platform.Units.Unit pimUnits)
        {
            // Add the report data from the bundle to the summary sheet, add to the end
            int rowNum = m_summarySheet.Dimension.End.Row + 1;
            // Serial Number
            m_summarySheet.Cells[rowNum, 1].Value = reportBundle.Report.DUTSerialNumber;
            // Time
            m_summarySheet.Cells[rowNum, 2].Value = (reportBundle.Report.Date.HasValue ? reportBundle.Report.Date.Value : System.DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            // Model Number
            m_summarySheet.Cells[rowNum, 3].Value = reportBundle.Report.DUTModel;
            // Peak Pim
            double pimNumber = reportBundle.Report.PeakPim_dBm;
            // PIM in dBc is relative to the power setpoint: a -150 dBm peak with a 43 dBm setpoint
            // becomes -193 dBc. For any other unit the dBm value is kept unchanged, but the label
            // printed is still pimUnits.
            if (pimUnits == Gardezo.Platform.Units.Unit.dBc)
            {
                pimNumber -= reportBundle.Report.PeakPimPowerSetPoint_dBm;
            }
            // The 0.## format drops trailing zeros and keeps at most two decimals, so -152.456
            // prints as "-152.46" and -193 as "-193".
            m_summarySheet.Cells[rowNum, 4].Value = $"{pimNumber:0.##} {pimUnits}";
            // Result
            m_summarySheet.Cells[rowNum, 5].Value = reportBundle.Report.TestPassed ? m_stringFormatter.T("Pass") : m_stringFormatter.T("Fail");
            // A solid fill colours the result cell green for a passed test and red otherwise.
            m_summarySheet.Cells[rowNum, 5].Style.Fill.PatternType = ExcelFillStyle.Solid;
            m_summarySheet.Cells[rowNum, 5].Style.Fill.BackgroundColor.SetColor(reportBundle.Report.TestPassed ? Color.LightGreen : Color.Red);
            // Report File
            string destFolder = Path.GetDirectoryName(reportFileName);
            string fileName = Path.GetFileName(reportFileName);
            // The path is split and recombined so the link targets the full file path while the
            // cell shows only the file name. new Uri throws for a relative path, so reportFileName
            // needs to be absolute.
            m_summarySheet.Cells[rowNum, 6].Hyperlink = new Uri(Path.Combine(destFolder, fileName));
            m_summarySheet.Cells[rowNum, 6].Value = fileName;
            m_summarySheet.Cells[rowNum, 6].Style.Font.UnderLine = true;
            m_summarySheet.Cells[rowNum, 6].Style.Font.Color.SetColor(Color.Blue);
            // Add borders
            m_summarySheet.Cells[rowNum, 1, rowNum, 6].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            m_summarySheet.Cells[rowNum, 1, rowNum, 6].Style.Border.Right.Style = ExcelBorderStyle.Thin;
            m_summarySheet.Cells[rowNum, 1, rowNum, 6].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            // autosize columns
            m_summarySheet.Cells[m_summarySheet.Dimension.Start.Row,m_summarySheet.Dimension.Start.Column,m_summarySheet.Dimension.End.Row,m_summarySheet.Dimension.End.Column].AutoFitColumns();
            // Columns 1 to 6 are A to F, the summary's fixed width, and each is autofitted above
            // and then widened by 2.
            for (int i = 1; i < 7; i++)
            {
                m_summarySheet.Column(i).Width = m_summarySheet.Column(i).Width + 2;
            }
        }
    }
}
