/*
 * Maintains the second worksheet of the production workbook, a per-test detail table with a
 * three-row header in columns A to S. The constructor either builds that header or reopens the
 * existing sheet, depending on how many worksheets the package already holds, so it must run after
 * the summary sheet has been created or opened. AddTestResults then appends one row per Test item
 * in a bundle. Each row reads the test's state, its first result and the state's first limit, and
 * formats values through the shared StringFormatter before borders and column widths are restyled.
 */
using System.Drawing;
using System.Linq;
using Gardezo.Report.Version2.Pdf;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Unit = Gardezo.Platform.Units.Unit;

namespace Gardezo.Report.Version2.SpreadSheet
{
    internal class ProductionDetailSheet
    {
        private ExcelPackage m_reportsPackage;
        private ExcelWorksheet m_detailsSheet;
        private StringFormatter m_stringFormatter;

        /// <summary>
        /// The worksheet count decides the path. ProductionXlsxReport uses 1-based indexing and
        /// builds the summary sheet first, so a new file has one sheet here and the detail sheet is
        /// added as sheet 2, while a file that already has both sheets is reopened.
        /// </summary>
        public ProductionDetailSheet(ExcelPackage reportsPackage, string testName,StringFormatter stringFormatter)
        {
            m_reportsPackage = reportsPackage;
            m_stringFormatter = stringFormatter;
            if (m_reportsPackage.Workbook.Worksheets.Count < 2)
            {
                // create details worksheet
                CreateNew(testName);
            }
            else
            {
                // Open existing details worksheet
                Open();
            }
        }

        /// <summary>
        /// Writes a title row merged over A1:S1 and a two-row column header. Single-value columns
        /// merge vertically over rows 2 and 3. The three transmitter pairs (tone frequencies, power
        /// setpoints, measured power) each put a centred group label over two columns in row 2 and
        /// Transmitter1/Transmitter2 labels in row 3. AddTestResults relies on the header filling
        /// rows 1 to 3.
        /// </summary>
        private void CreateNew(string testName)
        {
            m_detailsSheet = m_reportsPackage.Workbook.Worksheets.Add(m_stringFormatter.T("Report_TestResults"));
            m_detailsSheet.Cells["A1:S1"].Merge = true;
            m_detailsSheet.Cells["A1"].Value = $"{m_stringFormatter.T("Report_TestResults")} - {testName}";
            m_detailsSheet.Cells["A2"].Value = m_stringFormatter.T("SerialNumber");
            m_detailsSheet.Cells["A2:A3"].Merge = true;
            m_detailsSheet.Cells["B2"].Value = m_stringFormatter.T("Time");
            m_detailsSheet.Cells["B2:B3"].Merge = true;
            m_detailsSheet.Cells["C2"].Value = m_stringFormatter.T("ModelNumber");
            m_detailsSheet.Cells["C2:C3"].Merge = true;
            m_detailsSheet.Cells["D2"].Value = m_stringFormatter.T("Step");
            m_detailsSheet.Cells["D2:D3"].Merge = true;
            m_detailsSheet.Cells["E2"].Value = m_stringFormatter.T("Description");
            m_detailsSheet.Cells["E2:E3"].Merge = true;
            m_detailsSheet.Cells["F2"].Value = m_stringFormatter.T("Stimulus");
            m_detailsSheet.Cells["F2:F3"].Merge = true;
            m_detailsSheet.Cells["G2"].Value = m_stringFormatter.T("Response");
            m_detailsSheet.Cells["G2:G3"].Merge = true;
            m_detailsSheet.Cells["H2"].Value = m_stringFormatter.T("Band");
            m_detailsSheet.Cells["H2:H3"].Merge = true;
            m_detailsSheet.Cells["I2"].Value = m_stringFormatter.T("ToneFrequencies");
            m_detailsSheet.Cells["I2:J2"].Merge = true;
            m_detailsSheet.Cells["I2:J2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            m_detailsSheet.Cells["I3"].Value = m_stringFormatter.T("Transmitter1");
            m_detailsSheet.Cells["J3"].Value = m_stringFormatter.T("Transmitter2");
            m_detailsSheet.Cells["K2"].Value = m_stringFormatter.T("PowerSetpoints");
            m_detailsSheet.Cells["K2:L2"].Merge = true;
            m_detailsSheet.Cells["K2:L2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            m_detailsSheet.Cells["K3"].Value = m_stringFormatter.T("Transmitter1");
            m_detailsSheet.Cells["L3"].Value = m_stringFormatter.T("Transmitter2");
            m_detailsSheet.Cells["M2"].Value = m_stringFormatter.T("Power");
            m_detailsSheet.Cells["M2:N2"].Merge = true;
            m_detailsSheet.Cells["M2:N2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            m_detailsSheet.Cells["M3"].Value = m_stringFormatter.T("Transmitter1");
            m_detailsSheet.Cells["N3"].Value = m_stringFormatter.T("Transmitter2");
            m_detailsSheet.Cells["O2"].Value = m_stringFormatter.T("Product");
            m_detailsSheet.Cells["O2:O3"].Merge = true;
            m_detailsSheet.Cells["P2"].Value = m_stringFormatter.T("IMFrequency", "");
            m_detailsSheet.Cells["P2:P3"].Merge = true;
            m_detailsSheet.Cells["Q2"].Value = m_stringFormatter.T("PeakPIM");
            m_detailsSheet.Cells["Q2:Q3"].Merge = true;
            m_detailsSheet.Cells["R2"].Value = m_stringFormatter.T("Threshold");
            m_detailsSheet.Cells["R2:R3"].Merge = true;
            m_detailsSheet.Cells["S2"].Value = m_stringFormatter.T("Result");
            m_detailsSheet.Cells["S2:S3"].Merge = true;
            // set headers to be bold and have borders
            m_detailsSheet.Cells["A1:S3"].Style.Font.Bold = true;
            // Medium borders on every side of each cell in A1:S3 box the title and header cells.
            m_detailsSheet.Cells["A1:S3"].Style.Border.Top.Style = ExcelBorderStyle.Medium;
            m_detailsSheet.Cells["A1:S3"].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
            m_detailsSheet.Cells["A1:S3"].Style.Border.Left.Style = ExcelBorderStyle.Medium;
            m_detailsSheet.Cells["A1:S3"].Style.Border.Right.Style = ExcelBorderStyle.Medium;
        }

        private void Open()
        {
            // Index 2 is the second worksheet because ProductionXlsxReport sets
            // IsWorksheets1Based, and this sheet is expected to hold the table CreateNew writes.
            m_detailsSheet = m_reportsPackage.Workbook.Worksheets[2];
        }

        /// <summary>
        /// Appends rows below whatever the sheet already holds, so repeated calls on the same
        /// workbook accumulate rows. Each Test needs a state that FindState can find, at least one
        /// result, and a state with at least one limit, since First() is taken on both.
        /// </summary>
        public void AddTestResults(Bundle reportBundle,Unit pimUnits)
        {
            // Add the report data from the bundle to the details sheet, add to the end
            int rowNum = m_detailsSheet.Dimension.End.Row + 1;
            // rowNum starts one below the last used row, so on a freshly created sheet the first
            // test lands in row 4. It advances only for Test items, so other item types leave no
            // gaps.
            foreach (var item in reportBundle.Report.Items)
            {
                if (item is Test)
                {
                    Test test = item as Test;
                    State state = reportBundle.FindState(test.StateId);
                    TestResult result = test.Results.First();

                    // The comment is read as a step label, a colon, one separator character and a
                    // description. For "Step 12: Low band" the text before the first colon is
                    // "Step 12", and the token after its last space is "12". That token later goes
                    // through Convert.ToInt32, so it must be an integer. Without a colon the whole
                    // comment serves as the step text.
                    string[] comSplit = test.Comment.Split(':');
                    string step = comSplit[0];
                    step = step.Substring(step.LastIndexOf(' ') + 1);
                    string description = "";
                    // IndexOf(':') + 2 skips the colon and the character after it. The length
                    // check keeps the description empty when nothing follows, e.g. "Step 3:"
                    // (length 7, colon at 6) or "Step 3: " (length 8).
                    if (test.Comment.Contains(':') && test.Comment.Length > test.Comment.IndexOf(':') + 2)
                    {
                        description = test.Comment.Substring(test.Comment.IndexOf(':') + 2);
                    }

                    // Serial Number
                    m_detailsSheet.Cells[rowNum, 1].Value = reportBundle.Report.DUTSerialNumber;
                    // Time
                    m_detailsSheet.Cells[rowNum, 2].Value = (reportBundle.Report.Date.HasValue ? reportBundle.Report.Date.Value : System.DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    // Model Number
                    m_detailsSheet.Cells[rowNum, 3].Value = reportBundle.Report.DUTModel;
                    // Step
                    m_detailsSheet.Cells[rowNum, 4].Value = System.Convert.ToInt32(step);
                    // Description
                    m_detailsSheet.Cells[rowNum, 5].Value = description;
                    // Stimulus
                    m_detailsSheet.Cells[rowNum, 6].Value = state.TxPort;
                    // Response
                    m_detailsSheet.Cells[rowNum, 7].Value = state.RxPort;
                    // Band
                    m_detailsSheet.Cells[rowNum, 8].Value = state.Band;
                    // Freq Transmitter1
                    m_detailsSheet.Cells[rowNum, 9].Value = m_stringFormatter.FormatFrequency(state.F1_kHz.FirstOrDefault(), Unit.kHz);
                    // Freq Transmitter2
                    m_detailsSheet.Cells[rowNum, 10].Value = m_stringFormatter.FormatFrequency(state.F2_kHz.FirstOrDefault(), Unit.kHz);
                    // Power Setpoint Transmitter1
                    m_detailsSheet.Cells[rowNum, 11].Value = m_stringFormatter.FormatPower(state.P1SP_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    // Power Setpoint Transmitter2
                    m_detailsSheet.Cells[rowNum, 12].Value = m_stringFormatter.FormatPower(state.P2SP_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    // Captured Power Transmitter1
                    m_detailsSheet.Cells[rowNum, 13].Value = m_stringFormatter.FormatPower(result.P1_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    // Captured Power Transmitter2
                    m_detailsSheet.Cells[rowNum, 14].Value = m_stringFormatter.FormatPower(result.P2_dBm, Unit.dBm, state.TestType, Unit.dBm, false);
                    // Product
                    m_detailsSheet.Cells[rowNum, 15].Value = state.Product.Name;
                    // IM frequency
                    m_detailsSheet.Cells[rowNum, 16].Value = m_stringFormatter.FormatRxFrequency(null, state, ", ");
                    // Peak PIM
                    m_detailsSheet.Cells[rowNum, 17].Value = m_stringFormatter.FormatPimResult(state, state.Limits.First(), result);
                    // Threshold
                    m_detailsSheet.Cells[rowNum, 18].Value = m_stringFormatter.FormatPimThreshold(state, state.Limits.First(), pimUnits);
                    // Result Pass/Fail
                    m_detailsSheet.Cells[rowNum, 19].Value = m_stringFormatter.FormatPassFailString(result, false);
                    // Column 19 (S) gets a solid fill so the pass/fail cell is coloured, and a
                    // null Pass counts as a fail and turns red.
                    m_detailsSheet.Cells[rowNum, 19].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    m_detailsSheet.Cells[rowNum, 19].Style.Fill.BackgroundColor.SetColor(result.Pass??false?Color.LightGreen:Color.Red);

                    // Add borders
                    m_detailsSheet.Cells[rowNum, m_detailsSheet.Dimension.Start.Column, rowNum, m_detailsSheet.Dimension.End.Column].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    m_detailsSheet.Cells[rowNum, m_detailsSheet.Dimension.Start.Column, rowNum, m_detailsSheet.Dimension.End.Column].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    m_detailsSheet.Cells[rowNum, m_detailsSheet.Dimension.Start.Column, rowNum, m_detailsSheet.Dimension.End.Column].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    // autosize columns
                    m_detailsSheet.Cells[m_detailsSheet.Dimension.Start.Row,m_detailsSheet.Dimension.Start.Column,m_detailsSheet.Dimension.End.Row,m_detailsSheet.Dimension.End.Column].AutoFitColumns();
                    // After each appended row, every column in the used range is refitted and then
                    // widened by 2, so the final widths reflect all rows written so far.
                    for (int i = m_detailsSheet.Dimension.Start.Column; i < m_detailsSheet.Dimension.End.Column+1; i++) 
					{
						m_detailsSheet.Column(i).Width = m_detailsSheet.Column(i).Width + 2;
					}

                    rowNum += 1;
                }
            }
        }
    }
}
