/*
 * Writes test results into a worksheet of an EPPlus package, one row per test in a report bundle.
 * The constructor either creates the sheet with a three-row header over columns A to S or reuses
 * an existing sheet. AddTestResults then appends rows under the last used row, so repeated calls
 * keep adding. Header labels and cell values both come from the shared StringFormatter, and each
 * row's column order must match the header's.
 */
using System.Drawing;
using System;
using Mirotix.Shared.Report.Version2.PDF;
using Mirotix.Shared.Report.Version2;
using Mirotix.Shared.Report;
using System.Linq;
using OfficeOpenXml.Style;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.SpreadSheet
{
    class ProductionDetailSheet
    {
        /// <summary>
        /// Owned by the caller; this class only adds or reads a worksheet and writes cells, and
        /// never saves the package.
        /// </summary>
        private OfficeOpenXml.ExcelPackage m_reportsPackage;
        /// <summary>
        /// Set once by CreateNew or Open in the constructor and used by every AddTestResults call.
        /// </summary>
        private OfficeOpenXml.ExcelWorksheet m_detailsSheet;
        private StringFormatter m_stringFormatter;

        public ProductionDetailSheet(OfficeOpenXml.ExcelPackage reportsPackage, string testName, StringFormatter stringFormatter)
        {
            this.m_reportsPackage = reportsPackage;
            this.m_stringFormatter = stringFormatter;
            // Fewer than two worksheets means the results sheet is created here; otherwise the
            // existing sheet is reused as is and no header is written.
            if (this.m_reportsPackage.Workbook.Worksheets.Count < 2)
            {
                this.CreateNew(testName);
            }
            else
            {
                this.Open();
            }
        }

        private void CreateNew(string testName)
        {
            this.m_detailsSheet = this.m_reportsPackage.Workbook.Worksheets.Add(this.m_stringFormatter.T("Report_TestResults"));
            // Row 1 is one merged title cell across all 19 columns, reading the Report_TestResults
            // text, a dash and the test name.
            this.m_detailsSheet.Cells["A1:S1"].Merge = true;
            this.m_detailsSheet.Cells["A1"].Value = string.Format("{0} - {1}", this.m_stringFormatter.T("Report_TestResults"), testName);

            this.m_detailsSheet.Cells["A2"].Value = this.m_stringFormatter.T("SerialNumber");
            // Single-value columns merge rows 2 and 3 so the label spans the two-row header; B to
            // H and O to S repeat this.
            this.m_detailsSheet.Cells["A2:A3"].Merge = true;

            this.m_detailsSheet.Cells["B2"].Value = this.m_stringFormatter.T("Time");
            this.m_detailsSheet.Cells["B2:B3"].Merge = true;

            this.m_detailsSheet.Cells["C2"].Value = this.m_stringFormatter.T("ModelNumber");
            this.m_detailsSheet.Cells["C2:C3"].Merge = true;

            this.m_detailsSheet.Cells["D2"].Value = this.m_stringFormatter.T("Step");
            this.m_detailsSheet.Cells["D2:D3"].Merge = true;

            this.m_detailsSheet.Cells["E2"].Value = this.m_stringFormatter.T("Description");
            this.m_detailsSheet.Cells["E2:E3"].Merge = true;

            this.m_detailsSheet.Cells["F2"].Value = this.m_stringFormatter.T("Stimulus");
            this.m_detailsSheet.Cells["F2:F3"].Merge = true;

            this.m_detailsSheet.Cells["G2"].Value = this.m_stringFormatter.T("Response");
            this.m_detailsSheet.Cells["G2:G3"].Merge = true;

            this.m_detailsSheet.Cells["H2"].Value = this.m_stringFormatter.T("Band");
            this.m_detailsSheet.Cells["H2:H3"].Merge = true;

            this.m_detailsSheet.Cells["I2"].Value = this.m_stringFormatter.T("ToneFrequencies");
            this.m_detailsSheet.Cells["I2:J2"].Merge = true;
            this.m_detailsSheet.Cells["I2:J2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            this.m_detailsSheet.Cells["I3"].Value = this.m_stringFormatter.T("Transmitter1");
            this.m_detailsSheet.Cells["J3"].Value = this.m_stringFormatter.T("Transmitter2");

            this.m_detailsSheet.Cells["K2"].Value = this.m_stringFormatter.T("PowerSetpoints");
            this.m_detailsSheet.Cells["K2:L2"].Merge = true;
            this.m_detailsSheet.Cells["K2:L2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            this.m_detailsSheet.Cells["K3"].Value = this.m_stringFormatter.T("Transmitter1");
            this.m_detailsSheet.Cells["L3"].Value = this.m_stringFormatter.T("Transmitter2");

            this.m_detailsSheet.Cells["M2"].Value = this.m_stringFormatter.T("Power");
            this.m_detailsSheet.Cells["M2:N2"].Merge = true;
            this.m_detailsSheet.Cells["M2:N2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            this.m_detailsSheet.Cells["M3"].Value = this.m_stringFormatter.T("Transmitter1");
            this.m_detailsSheet.Cells["N3"].Value = this.m_stringFormatter.T("Transmitter2");

            this.m_detailsSheet.Cells["O2"].Value = this.m_stringFormatter.T("Product");
            this.m_detailsSheet.Cells["O2:O3"].Merge = true;

            this.m_detailsSheet.Cells["P2"].Value = this.m_stringFormatter.T("IMFrequency", "");
            this.m_detailsSheet.Cells["P2:P3"].Merge = true;

            this.m_detailsSheet.Cells["Q2"].Value = this.m_stringFormatter.T("PeakPIM");
            this.m_detailsSheet.Cells["Q2:Q3"].Merge = true;

            this.m_detailsSheet.Cells["R2"].Value = this.m_stringFormatter.T("Threshold");
            this.m_detailsSheet.Cells["R2:R3"].Merge = true;

            this.m_detailsSheet.Cells["S2"].Value = this.m_stringFormatter.T("Result");
            this.m_detailsSheet.Cells["S2:S3"].Merge = true;

            // Bold and medium borders mark the header block; data rows later get thin borders.
            this.m_detailsSheet.Cells["A1:S3"].Style.Font.Bold = true;
            this.m_detailsSheet.Cells["A1:S3"].Style.Border.Top.Style = ExcelBorderStyle.Medium;
            this.m_detailsSheet.Cells["A1:S3"].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
            this.m_detailsSheet.Cells["A1:S3"].Style.Border.Left.Style = ExcelBorderStyle.Medium;
            this.m_detailsSheet.Cells["A1:S3"].Style.Border.Right.Style = ExcelBorderStyle.Medium;
        }

        private void Open()
        {
            // Takes the sheet at index 2 untouched; nothing checks that it holds the header
            // CreateNew writes.
            this.m_detailsSheet = this.m_reportsPackage.Workbook.Worksheets[2];
        }

        public void AddTestResults(Bundle reportBundle, Unit pimUnits)
        {
            // Dimension is the used range, so on a freshly created sheet the header ends at row 3
            // and the first test lands on row 4; a later call starts after the previous call's
            // rows.
            var rowIndex = this.m_detailsSheet.Dimension.End.Row + 1;
            foreach (var item in reportBundle.Report.Items)
            {
                if (item is Test)
                {
                    var test = item as Test;
                    var state = reportBundle.FindState(test.StateId);
                    // Only the first result is written; First throws InvalidOperationException on
                    // a test without results, as Limits.First does below.
                    var result = test.Results.First();
                    // The step is the last space-separated word before the first colon: 'Step 12:
                    // Tx check' gives 'Step 12', then '12', which Convert.ToInt32 turns into 12,
                    // while a non-numeric word makes it throw FormatException.
                    var step = test.Comment.Split(':')[0];
                    step = step.Substring(step.LastIndexOf(' ') + 1);
                    var description = "";
                    // The description starts two characters past the colon, skipping it and a
                    // space; the length check leaves it empty when nothing follows, so 'Step 12:
                    // Tx check' gives 'Tx check' and 'Step 12:' gives ''.
                    if (test.Comment.Contains(':') && test.Comment.Length > test.Comment.IndexOf(':') + 2)
                    {
                        description = test.Comment.Substring(test.Comment.IndexOf(':') + 2);
                    }

                    this.m_detailsSheet.Cells[rowIndex, 1].Value = reportBundle.Report.DUTSerialNumber;
                    // An undated report is stamped with the current time. ToLocalTime keeps a
                    // Local value and converts Utc or Unspecified values as if they were UTC.
                    var date = reportBundle.Report.Date.HasValue ? reportBundle.Report.Date.Value : DateTime.Now;
                    this.m_detailsSheet.Cells[rowIndex, 2].Value = date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    this.m_detailsSheet.Cells[rowIndex, 3].Value = reportBundle.Report.DUTModel;
                    this.m_detailsSheet.Cells[rowIndex, 4].Value = Convert.ToInt32(step);
                    this.m_detailsSheet.Cells[rowIndex, 5].Value = description;
                    this.m_detailsSheet.Cells[rowIndex, 6].Value = state.TxPort;
                    this.m_detailsSheet.Cells[rowIndex, 7].Value = state.RxPort;
                    this.m_detailsSheet.Cells[rowIndex, 8].Value = state.Band;
                    // Only the first tone frequency per transmitter is shown; an empty list yields
                    // the element type's default.
                    this.m_detailsSheet.Cells[rowIndex, 9].Value = this.m_stringFormatter.FormatFrequency(state.F1_kHz.FirstOrDefault());
                    this.m_detailsSheet.Cells[rowIndex, 10].Value = this.m_stringFormatter.FormatFrequency(state.F2_kHz.FirstOrDefault());
                    // K and L show the state's setpoints, M and N the powers measured in the
                    // result, all in dBm.
                    this.m_detailsSheet.Cells[rowIndex, 11].Value = this.m_stringFormatter.FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    this.m_detailsSheet.Cells[rowIndex, 12].Value = this.m_stringFormatter.FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    this.m_detailsSheet.Cells[rowIndex, 13].Value = this.m_stringFormatter.FormatPower(result.P1_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    this.m_detailsSheet.Cells[rowIndex, 14].Value = this.m_stringFormatter.FormatPower(result.P2_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    this.m_detailsSheet.Cells[rowIndex, 15].Value = state.Product.Name;
                    this.m_detailsSheet.Cells[rowIndex, 16].Value = this.m_stringFormatter.FormatRxFrequency(null, state, ", ");
                    // Peak and threshold both use the state's first limit; the threshold is shown
                    // in pimUnits.
                    this.m_detailsSheet.Cells[rowIndex, 17].Value = this.m_stringFormatter.FormatPimResult(state, state.Limits.First(), result);
                    this.m_detailsSheet.Cells[rowIndex, 18].Value = this.m_stringFormatter.FormatPimThreshold(state, state.Limits.First(), pimUnits);
                    this.m_detailsSheet.Cells[rowIndex, 19].Value = this.m_stringFormatter.FormatPassFailString(result, false);
                    this.m_detailsSheet.Cells[rowIndex, 19].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    // Light green only when Pass is true; false or no verdict both give red.
                    this.m_detailsSheet.Cells[rowIndex, 19].Style.Fill.BackgroundColor.SetColor(result.Pass.HasValue ? (result.Pass.Value ? Color.LightGreen : Color.Red) : Color.Red);

                    // After CreateNew the used range spans A to S, so each data row gets thin
                    // borders across the full table width.
                    this.m_detailsSheet.Cells[rowIndex, this.m_detailsSheet.Dimension.Start.Column, rowIndex, this.m_detailsSheet.Dimension.End.Column].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    this.m_detailsSheet.Cells[rowIndex, this.m_detailsSheet.Dimension.Start.Column, rowIndex, this.m_detailsSheet.Dimension.End.Column].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    this.m_detailsSheet.Cells[rowIndex, this.m_detailsSheet.Dimension.Start.Column, rowIndex, this.m_detailsSheet.Dimension.End.Column].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

                    // Columns are refitted over the whole used range after every row, then each
                    // width gets 2 more as padding.
                    this.m_detailsSheet.Cells[this.m_detailsSheet.Dimension.Start.Row, this.m_detailsSheet.Dimension.Start.Column, this.m_detailsSheet.Dimension.End.Row, this.m_detailsSheet.Dimension.End.Column].AutoFitColumns();
                    for (var columnIndex = this.m_detailsSheet.Dimension.Start.Column; columnIndex < this.m_detailsSheet.Dimension.End.Column + 1; columnIndex++)
                    {
                        this.m_detailsSheet.Column(columnIndex).Width = this.m_detailsSheet.Column(columnIndex).Width + 2;
                    }

                    // Only Test items advance the row, so skipped items leave no blank rows.
                    rowIndex++;
                }
            }
        }
    }
}
