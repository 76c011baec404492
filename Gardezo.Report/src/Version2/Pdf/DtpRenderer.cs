/*
 * Lays out the distance-to-PIM section of a PDF report with iTextSharp, supplying the headers and
 * cell contents that AbstractTestRenderer asks for. Render makes sure enough of the page is left.
 * In portrait it then draws an optional limits table and a table of band, tone, power and range
 * settings before RenderTestPoints writes the tests. A portrait test row holds the time, either a
 * peak or a nested per-limit results table, and a pass/fail phrase when limits exist. The
 * landscape row is built from that same portrait data, with the settings inserted between the time
 * and the results, so both layouts share one source of cell contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
    internal class DtpRenderer : AbstractTestRenderer
    {
        public DtpRenderer()
        {
        }

        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.DTP]).ToUpper(sf.Culture);
        }

        public override void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, Bundle bundle, State state, List<TestPoint> testPoints, string assetPath, List<HashSet<Unit>> limitUnits)
        {
            // Starts a new page when less than a third of the page height remains below the
            // current position.
            if (writer.GetVerticalPosition(true) < (document.PageSize.Height / 3))
            {
                document.NewPage();
            }

            // These tables are drawn only in portrait; landscape rows carry the same settings as
            // columns.
            if (state != null && document.PageSize.Height > document.PageSize.Width)
            {
                var hasLimits = state.Limits.Count > 0;
                if (hasLimits)
                {
                    RenderState(document, style, sf, state, testPoints, limitUnits);
                }

                // The settings table is titled only when no limits table was drawn above it.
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

            // GetStateData drops the same leading entry under the same check, keeping values under
            // their headers.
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
                // The middle column receives the nested results table from GetTestData, so it gets
                // the widest share.
                return new System.Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.FormatResultsTitle(state.UniqueLimitTypes), sf.T("Result") }, new float[] { 0.5f, 1.5f, 0.4f });
            }
            return new System.Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakPIM") }, null);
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

                // Limits and results are paired by index; a limit without a result is left out.
                for (var i = 0; i < state.Limits.Count && i < test.Results.Count; i++)
                {
                    var limit = state.Limits[i];
                    var result = test.Results[i];
                    // Falls back to the formatted range as the label when the limit name is null,
                    // empty or whitespace.
                    var cell = style.CreateCell(!string.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatDistance(limit.Range));
                    // Trimming the outer top and bottom borders leaves only dividers between the
                    // nested rows.
                    if (i == 0) { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1) { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }

                    results.AddCell(cell);
                    // Multi-line formatter output is split on '\n' so CreateSuperSub gets each
                    // line separately, pairing the result with its distance.
                    cell = style.CreateCell(style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), sf.FormatDistance(limit, result).Split('\n')));
                    if (i == 0) { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1) { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }
                    results.AddCell(cell);
                }
                data.Add(results);

                // pass/fail
                data.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }
            else
            {
                // When Results is empty, a new TestResult in dBm is used so the peak cell still
                // formats.
                var maximumResult = test.Results.FirstOrDefault() ?? new TestResult(Unit.dBm);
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
            var title = showTitle ? sf.T("DistanceToPIM").ToUpper(sf.Culture) : null;

            var columns = new List<object>
            {
                sf.T("Band"),
                sf.T("ToneFrequencies"),
                sf.T("PowerSetpoints"),
                sf.FormatIMxFrequencyString(state),
                sf.T("VelocityFactor"),
                sf.T("Range")
            };

            // Six relative widths, one per header in order; unlike the distance-to-fault table,
            // none of these columns is optional.
            var widths = new List<float> { 0.9f, 1.3f, 0.9f, 1.3f, 0.8f, 0.8f };
            var table = style.CreateTable(title, columns.ToArray(), widths.ToArray());

            // The power setpoints here always use dBm, while the landscape row takes the unit of
            // the test's power result.
            var data = new List<object>
            {
                state.Band,
                sf.FormatToneFrequencies(state),
                sf.FormatPowerSetpoints(state, new HashSet<Unit>{ Unit.dBm }),
                sf.FormatRxFrequency(null, state),
                sf.FormatVelocityFactor(state.VF),
                sf.FormatDistance(state)
            };

            style.AddTableRow(table, data.ToArray());

            document.Add(table);
        }

        protected override System.Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
        {
            var columns = new List<object>
            {
                sf.T("Time"),
                sf.T("Band"),
                sf.T("ToneFrequencies"),
                sf.T("PowerSetpoints"),
                sf.FormatIMxFrequencyString(state),
                sf.T("VelocityFactor"),
                sf.T("Range"),
                sf.T("PeakPIM")
            };

            // Eight widths for the eight fixed headers; a ninth Result column and width are added
            // only when limits exist, matching the pass/fail entry that GetTestData adds in that
            // case.
            var widths = new List<float> { 0.66f, 0.66f, 1.0f, 0.73f, 0.66f, 0.53f, 0.50f, 1.2f };
            if (state.Limits.Count > 0)
            {
                columns.Add(sf.T("Result"));
                widths.Add(0.66f);
            }
            return new System.Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // The first result whose measurement type is Power supplies the unit for the
            // setpoints; without one, a new dBm TestResult is used.
            var power = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power) ?? new TestResult(Unit.dBm);
            // Reuses the portrait cells. Index 0 is the time. Index 1 is the peak or, with limits,
            // the nested results table, which therefore lands under the PeakPIM header. Index 2 is
            // the pass/fail phrase.
            var data = GetTestData(state, style, sf, test, columns);
            var rowData = new List<object>
            {
                data[0],
                state.Band,
                sf.FormatToneFrequencies(state),
                sf.FormatPowerSetpoints(state, power.Unit),
                sf.FormatRxFrequency(null, state),
                sf.FormatVelocityFactor(state.VF),
                sf.FormatDistance(state),
                data[1]
            };

            // A third entry exists only when limits exist, so the row length matches the header
            // count from GetTestColumns_Landscape: 8 without limits, 9 with them.
            if (data.Length > 2)
            {
                rowData.Add(data[2]);
            }

            // The result is always a single row, copied into the two-dimensional shape this
            // override returns.
            var retval = new object[1, rowData.Count];
            for (var i = 0; i < rowData.Count; i++)
            {
                retval[0, i] = rowData[i];
            }
            return retval;
        }
    }
}
