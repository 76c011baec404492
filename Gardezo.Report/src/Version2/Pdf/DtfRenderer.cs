/*
 * Lays out the distance-to-fault section of a PDF report with iTextSharp, filling the hooks of
 * AbstractTestRenderer that supply column headers and cell contents for state and test tables.
 * Render first makes sure enough of the page is left. In portrait it then writes an optional
 * limits table and a sweep-settings table before handing off to RenderTestPoints. Portrait test
 * rows put the per-limit results into a nested table in one cell, while the landscape variants
 * spread the sweep settings and each limit over extra columns and rows. Optional columns such as
 * limit name and cable loss are dropped from headers, widths and data in step, so the three must
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
    public class DtfRenderer : AbstractTestRenderer
    {
        public DtfRenderer()
        {
        }

        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.DTF]).ToUpper(sf.Culture);
        }

        public override void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, Bundle bundle, State state, List<TestPoint> testPoints, string assetPath, List<HashSet<Unit>> limitUnits)
        {
            // GetVerticalPosition reports the current y position, so a section that would begin in
            // the bottom third of the page starts on a fresh one instead; on a page 842 points
            // high that means less than about 281 points left.
            if (writer.GetVerticalPosition(true) < (document.PageSize.Height / 3))
            {
                document.NewPage();
            }

            // State tables are drawn only when the page is taller than wide; in landscape the
            // sweep settings and limits appear as columns of each test row, through
            // GetTestColumns_Landscape and GetTestData_Landscape.
            if (state != null && document.PageSize.Height > document.PageSize.Width)
            {
                var hasLimits = state.Limits.Count > 0;
                if (hasLimits)
                {
                    RenderState(document, style, sf, state, testPoints, limitUnits);
                }

                // The settings table gets its own title only when no limits table was drawn above
                // it.
                RenderSecondStateTable(writer, document, style, sf, state, testPoints, !hasLimits);
            }

            RenderTestPoints(writer, document, style, sf, bundle, state, testPoints, assetPath);
        }

        protected override System.Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
        {
            var columns = new List<object>
            {
                sf.T("Limit"),
                sf.T("Range"),
                sf.T("Threshold")
            };

            // GetStateData checks the same condition and drops the same leading entry, so headers
            // and values stay aligned; changing one without the other shifts every value under the
            // wrong header.
            if (!LimitsHaveNames(state))
            {
                columns.RemoveAt(0);
            }

            return new System.Tuple<object[], float[]>(columns.ToArray(), null);
        }

        protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
        {
            var data = new List<object>()
            {
                limit.Name,
                sf.FormatDistance(limit.Range),
                sf.FormatRefCoThreshold(limit, limitUnits, state.TestType)
            };

            if (!LimitsHaveNames(state))
            {
                data.RemoveAt(0);
            }

            return data.ToArray();
        }

        protected override System.Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
        {
            if (state.Limits.Count > 0)
            {
                // The middle column holds the nested per-limit results table built in GetTestData,
                // so it gets the widest share, three times that of the Time column.
                return new System.Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Result") }, new float[] { 0.5f, 1.5f, 0.4f });
            }
            // Without limits a test row is just its time and its peak, matching the else branch of
            // GetTestData.
            return new System.Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("Peak") }, null);
        }

        protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            List<object> data = null;
            if (state.Limits.Count > 0)
            {
                data = new List<object>();

                // time
                data.Add(sf.FormatDateTime(test.Time));

                // results
                var results = style.CreateTable(new float[] { 2, 1.5f });

                // Limits and results are paired by index; a result without a limit is left out.
                for (var i = 0; i < state.Limits.Count && i < test.Results.Count; i++)
                {
                    var limit = state.Limits[i];
                    var result = test.Results[i];
                    // The left cell labels the limit by its name, or by its formatted range when
                    // the name is null, empty or whitespace.
                    var cell = style.CreateCell(!string.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatDistance(limit.Range));
                    // Removing the top border of the first row and the bottom border of the row at
                    // the last limit index leaves only the dividers between rows inside the nested
                    // table.
                    if (i == 0) { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1) { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }

                    results.AddCell(cell);
                    // The formatters may return several lines joined by '\n'; splitting turns them
                    // into separate entries for CreateSuperSub, which pairs the result text with
                    // its distance text.
                    cell = style.CreateCell(style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), sf.FormatDistance(limit, result).Split('\n')));
                    if (i == 0) { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1) { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }
                    results.AddCell(cell);                    
                }
                // The whole nested table becomes one cell between the time and the pass/fail
                // phrase, matching the three headers from GetTestColumns.
                data.Add(results);

                // pass/fail
                data.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }
            else
            {
                // When Results is empty, a new TestResult is used so the peak cell can still be
                // formatted; otherwise only the first result is read as the peak.
                var maximumResult = test.Results.FirstOrDefault() ?? new TestResult(Unit.Z);
                data = new List<object>()
                {
                    sf.FormatDateTime(test.Time),
                    style.CreateSuperSub(sf.FormatRefCo(maximumResult.Maximum, maximumResult.Unit, state.TestType, maximumResult.Unit, true).Split('\n'), sf.FormatDistance(maximumResult.Maximum).Split('\n'))
                };
            }
            return data.ToArray();
        }

        private void RenderSecondStateTable(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, bool showTitle)
        {
            var title = showTitle ? sf.T("DistanceToFault").ToUpper(sf.Culture) : null;

            var columns = new List<object>
            {
                sf.T("SweepRange"),
                sf.T("CableLoss"),
                sf.T("VelocityFactor"),
                sf.T("Range")
            };
            var widths = new List<float> { 1.3f, 1f, 1f, 1f };

            // Without a cable-loss value, the column and width at index 1 are removed, leaving
            // three columns with widths 1.3, 1 and 1; the data list below is trimmed at the same
            // index after FormatCableLoss has already run.
            if (!state.CableLoss_dB_per_m.HasValue)
            {
                columns.RemoveAt(1);
                widths.RemoveAt(1);
            }

            var table = style.CreateTable(title, columns.ToArray(), widths.ToArray());

            var data = new List<object>
            {
                sf.FormatRxFrequency(null, state),
                sf.FormatCableLoss(state),
                sf.FormatVelocityFactor(state.VF),
                sf.FormatDistance(state)
            };

            if (!state.CableLoss_dB_per_m.HasValue)
            {
                data.RemoveAt(1);
            }

            // The sweep settings form the single data row of this table.
            style.AddTableRow(table, data.ToArray());

            document.Add(table);
        }

        protected override System.Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
        {
            List<object> columns = null;
            List<float> widths = null;
            if (state.Limits.Count > 0)
            {
                columns = new List<object>
                {
                    sf.T("Time"),
                    sf.T("SweepRange"),
                    sf.T("CableLoss"),
                    sf.T("VF"),
                    sf.T("Name"),
                    sf.T("Range"),
                    sf.T("Threshold"),
                    sf.FormatResultsTitle(state.UniqueLimitTypes),
                    sf.T("Result")
                };
                // Nine relative widths, one for each header above and in the same order.
                widths = new List<float> { 1.0f, 1.2f, 0.8f, 0.6f, 1.3f, 1.1f, 1.2f, 1.0f, 0.9f };

                // Name (index 4) is removed before CableLoss (index 2) so the second removal still
                // hits the right entry; the other way round, Name would have shifted to index 3
                // and removing index 4 would take away Range.
                if (!LimitsHaveNames(state))
                {
                    columns.RemoveAt(4);
                    widths.RemoveAt(4);
                }
                if (!state.CableLoss_dB_per_m.HasValue)
                {
                    columns.RemoveAt(2);
                    widths.RemoveAt(2);
                }
            }
            else
            {
                columns = new List<object>
                {
                    sf.T("Time"),
                    sf.T("SweepRange"),
                    sf.T("CableLoss"),
                    sf.T("VF"),
                    sf.T("Range"),
                    sf.T("Peak")
                };
                widths = new List<float> { 0.8f, 1.2f, 0.8f, 0.8f, 0.8f, 0.8f };

                if (!state.CableLoss_dB_per_m.HasValue)
                {
                    columns.RemoveAt(2);
                    widths.RemoveAt(2);
                }
            }
            return new System.Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // There is one row per limit that has a matching result, but at least one, so the
            // shared columns have somewhere to go: 3 limits and 2 results give 2 rows, and no
            // limits give 1.
            var rows = Math.Max(1, Math.Min(state.Limits.Count, test.Results.Count));
            // The column count must match GetTestColumns_Landscape. With limits, the base 7 are
            // Time, SweepRange, VF, Range, Threshold, results and Result, and cable loss and limit
            // names each add one, up to 9. Without limits, the base 5 are Time, SweepRange, VF,
            // Range and Peak.
            var cols = state.Limits.Count > 0 ? 7 : 5;
            if (state.CableLoss_dB_per_m.HasValue) { cols++; }

            if (LimitsHaveNames(state)) { cols++; }

            var data = new object[rows, cols];
            var row = 0;
            var col = 0;
            // Falls back to a new TestResult when Results is empty, so the peak branch below still
            // has values to format.
            var result = test.Results.FirstOrDefault() ?? new TestResult(Unit.Z);
            // Time and the sweep settings fill row 0 only; in later rows the cells before the
            // limit columns stay null.
            data[row, col++] = sf.FormatDateTime(test.Time);
            data[row, col++] = sf.FormatRxFrequency(null, state);
            if (state.CableLoss_dB_per_m.HasValue)
            {
                data[row, col++] = sf.FormatCableLoss(state);
            }
            data[row, col++] = sf.FormatVelocityFactor(state.VF);
            if (state.Limits.Count == 0)
            {
                data[row, col++] = sf.FormatDistance(state);
                data[row, col++] = style.CreateSuperSub(sf.FormatRefCo(result.Maximum, result.Unit, state.TestType, result.Unit, true), sf.FormatDistance(result.Maximum));
            }
            else
            {
                // Each limit row restarts at the first per-limit column and writes the name (when
                // names are shown), range, threshold and the result with its distance.
                var startCol = col;
                for (row = 0; row < state.Limits.Count && row < test.Results.Count; row++)
                {
                    col = startCol;
                    var limit = state.Limits[row];
                    result = test.Results[row];
                    if (LimitsHaveNames(state))
                    {
                        data[row, col++] = limit.Name;
                    }
                    data[row, col++] = sf.FormatDistance(limit.Range);
                    // Unlike GetStateData, which passes the set of limit units, the landscape
                    // threshold is formatted with the limit's own unit.
                    data[row, col++] = sf.FormatRefCoThreshold(limit, state.TestType, limit.Unit);
                    data[row, col++] = style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), sf.FormatDistance(limit, result).Split('\n'));
                }
                // The pass/fail phrase goes only into the last column of row 0, covering all
                // results of the test.
                data[0, cols - 1] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
            }

            return data;
        }
    }
}
