/*
 * Builds the Rx test's sections of a PDF report with iTextSharp by supplying column headers,
 * relative column widths and cell values to the base renderer. Each header method pairs with a
 * data method, and both test the same conditions in the same order so that every value lands under
 * its header: limits present, band, limit names, tones, step and points. Test results come in two
 * layouts: a portrait row that nests per-limit results in an inner table, and a landscape grid
 * with one row per limit. HasTones, HasStep and HasPoints only check nullable fields on State.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
    public class RxRenderer : AbstractTestRenderer
    {
        public RxRenderer()
            : base()
        { }

        /// <summary>
        /// The title is the translated Rx test type name, upper-cased with the formatter's culture.
        /// </summary>
        protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        { return sf.T(Report.TestTypeName[TestType.Rx]).ToUpper(sf.Culture); }

        /// <summary>
        /// Picks one leading column group, then adds Threshold when limits exist and the tone
        /// columns when setpoints exist. With no limits, a band gives Band plus SweepRange. Named
        /// limits give Limit plus a frequency/range header. Every other case, including limits
        /// without names, gives SweepRange alone.
        /// </summary>
        protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
        {
            List<object> columns = new List<object>();
            // True whenever any limit exists, named or not; names are checked separately by
            // LimitsHaveNames.
            bool hasLimitNames = state.Limits.Count > 0;
            List<float> widths = new List<float>();

            if (hasLimitNames == false && StateHasBand(state))
            {
                columns.Add(sf.T("Band"));
                widths.Add(0.8f);
                columns.Add(sf.T("SweepRange"));
                widths.Add(1.3f);
            }
            else if (hasLimitNames == true && LimitsHaveNames(state))
            {
                columns.Add(sf.T("Limit"));
                widths.Add(0.8f);
                // Span 0 counts as a single frequency and a positive span as a range. A null Range
                // makes both lifted comparisons false, so such limits count only as legacy.
                // Example: spans 0, 0 and 5 give numFreq 2 and numRange 1.
                int numFreq = state.Limits.Where(l => l.Range?.Span == 0).Count();
                int numRange = state.Limits.Where(l => l.Range?.Span > 0).Count();
                int numLegacy = state.Limits.Where(l => l.Range == null).Count();
                if (numLegacy > 0)
                {
                    // Legacy limits have no range of their own, so the Rx_kHz entries are
                    // classified instead. Zeroing numLegacy keeps them from forcing the combined
                    // header. Example: one legacy limit and two zero-span tones give numFreq 2 and
                    // the header Frequency_Plural.
                    int numFreqTones = state.Rx_kHz.Count(r => r.Span == 0);
                    int numRangeTones = state.Rx_kHz.Count(r => r.Span > 0);
                    if (numFreqTones > 0 || numRangeTones > 0)
                    {
                        // Handle legacy/in-development rx tones specified with filter match (disregarding limits when generating this column)
                        numFreq += numFreqTones;
                        numRange += numRangeTones;
                        numLegacy = 0;
                    }
                }
                // && binds tighter than ||, so any two non-zero kinds produce the combined
                // "Frequencies / Ranges" header.
                if (numFreq > 0 && numRange > 0
                    || numFreq > 0 && numLegacy > 0
                    || numLegacy > 0 && numRange > 0)
                { columns.Add(sf.T("Frequency_Plural") + " / " + sf.T("Range_Plural")); }
                else if (numFreq > 0)
                {
                    // Plural only when more than one limit is a single frequency.
                    if (numFreq > 1)
                    { columns.Add(sf.T("Frequency_Plural")); }
                    else
                    { columns.Add(sf.T("Frequency")); }
                }
                else if (numRange > 0)
                {
                    if (numRange > 1)
                    { columns.Add(sf.T("Range_Plural")); }
                    else
                    { columns.Add(sf.T("Range")); }
                }
                else if (numLegacy > 1)
                { columns.Add(sf.T("Range_Plural")); }
                else
                { columns.Add(sf.T("Range")); }
                // A single width is added for whichever frequency/range header was chosen above.
                widths.Add(1.3f);
            }
            else
            {
                columns.Add(sf.T("SweepRange"));
                widths.Add(1.3f);
            }

            if (state.Limits.Count > 0)
            {
                columns.Add(sf.T("Threshold"));
                widths.Add(0.8f);
            }

            if (HasTones(state))
            {
                columns.Add(sf.T("ToneFrequencies"));
                widths.Add(1.3f);
                columns.Add(sf.T("PowerSetpoints"));
                widths.Add(0.8f);
            }

            return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        /// <summary>
        /// Fills a state row in the same order as GetStateColumns. The band goes only into a row
        /// without a limit, and the name only into a row with a limit when names exist. The
        /// frequency cell is always added, with "\n" between values.
        /// </summary>
        protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
        {
            List<object> data = new List<object>();

            if (limit == null && StateHasBand(state))
            { data.Add(state.Band); }

            if (limit != null && LimitsHaveNames(state))
            { data.Add(limit.Name); }

            data.Add(sf.FormatRxFrequency(limit, state, "\n"));
            // The threshold cell exists only for a limit, matching the Threshold header that
            // appears only when limits exist.
            if (limit != null)
            { data.Add(sf.FormatPimThreshold(state, limit, limitUnits, " ")); }

            if (HasTones(state))
            {
                // Copies the limit units so the caller's set stays unchanged. Frequency is swapped
                // for Power, because setpoints are powers. Remove returns true only when Frequency
                // was present, so Power is added only in that case.
                HashSet<Unit> tonePowerUnits = new HashSet<Unit>(limitUnits);
                if (tonePowerUnits.Remove(Unit.Frequency))
                { tonePowerUnits.Add(Unit.Power); }

                data.Add(sf.FormatToneFrequencies(state, "\n"));
                data.Add(sf.FormatPowerSetpoints(state, tonePowerUnits, "\n", "/"));
            }

            return data.ToArray();
        }

        /// <summary>
        /// The header names the Type of the first measurement, and FirstOrDefault cannot return
        /// null here because the count is positive. When there are no measurements, no columns and
        /// no widths are returned.
        /// </summary>
        protected override Tuple<object[], float[]> GetPowerMeasurementColumns(State state, PdfStyle style, StringFormatter sf)
        {
            List<object> columns = new List<object>();
            bool hasPowerMeasurements = state.PowerMeasurements.Count > 0;
            List<float> widths = new List<float>();

            if (hasPowerMeasurements)
            {
                columns.Add(sf.T("ChannelPower") + ": " + state.PowerMeasurements.FirstOrDefault().Type.ToString());
                widths.Add(1.1f);


                columns.Add(sf.T("Range"));
                widths.Add(1.3f);
            }

            return new Tuple<object[], float[]>(columns.ToArray(), widths.ToArray());
        }

        protected override object[] GetPowerMeasurementData(State state, PdfStyle style, StringFormatter sf, PowerMeasurement powerMeasurement, int index, object[] columns)
        {
            List<object> data = new List<object>();

            if (powerMeasurement != null)
            {
                // Converts the zero-based index to a 1-based row number under the channel power
                // header, so index 0 shows 1.
                data.Add(index + 1);
                data.Add(sf.FormatRxFrequency(state, powerMeasurement.Range, "\n"));
            }

            return data.ToArray();
        }

        /// <summary>
        /// Time is always present, and the results column is the widest. When there are no limits
        /// and at most three columns, the widths come back as null. Example: Time, Step and results
        /// give three widths and null, while adding Points gives four and keeps the widths.
        /// </summary>
        protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
        {
            List<object> columns = new List<object>();
            List<float> widths = new List<float>();

            // Always show time
            columns.Add(sf.T("Time"));
            widths.Add(0.7f);

            // In Rx test only show step and points columns
            // if they were set. Otherwise skip to save space.
            if (HasStep(state))
            {
                columns.Add(sf.T("Step"));
                widths.Add(0.6f);
            }

            if (HasPoints(state))
            {
                columns.Add(sf.T("Points"));
                widths.Add(0.4f);
            }

            // The header is built from the distinct limit types of the state.
            columns.Add(sf.FormatResultsTitle(state.UniqueLimitTypes));
            widths.Add(2.0f);
            
            if (state.Limits.Count > 0)
            {
                columns.Add(sf.T("Result"));
                widths.Add(0.6f);
            }
           

            return new Tuple<object[], float[]>(columns.ToArray(),
                (widths.Count > 3 || state.Limits.Count > 0) ? widths.ToArray() : null);
        }

        protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            List<object> data = new List<object>();

            // Always show time
            data.Add(sf.FormatDateTime(test.Time, "\n"));

            if (HasStep(state))
            {
                // Step is shown in kHz for every test row, because it is a state value, not a
                // per-test value.
                data.Add(sf.FormatFrequencyPretty(state.Step_kHz, Unit.kHz));
            }

            if (HasPoints(state))
            {
                // Safe to unwrap, because HasPoints already checked Points for null.
                data.Add(state.Points.Value);
            }

            if (state.Limits.Count == 0)
            {
                // When no limits, each Test should produce a single PimResult showing the Max PIM
                TestResult result = test.Results.FirstOrDefault() ?? new TestResult(Unit.Power, null, null, null, null, null, null, null, null);
                // The upper line of the pair is the formatted maximum PIM. The lower line is the
                // time or the frequency at which it occurred, depending on IsTimeMode.
                data.Add(style.CreateSuperSub(
                    sf.FormatPim(result.Maximum, result.Unit, state, result.Unit, true, result).Split('\n'),
                    (IsTimeMode(state) ? sf.FormatTime(result.Maximum) : sf.FormatFrequency(result.Maximum)).Split('\n')
                ));
            }
            else
            {
                // Inner two-column table, with widths in the ratio 2 to 1.7: the limit label on
                // the left and its result on the right.
                PdfPTable table = style.CreateTable(new float[] { 2, 1.7f });

                // Results and limits are matched by index; a result without a limit is left out.
                for (int i = 0; i < state.Limits.Count && i < test.Results.Count; i++)
                {
                    Limit limit = state.Limits[i];
                    TestResult result = test.Results[i];

                    // An unnamed limit falls back to its formatted range.
                    PdfPCell cell = style.CreateCell(!string.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatFrequency(limit.Range));

                    // The outer borders of the first and last rows are dropped. The bottom check
                    // uses the limit count, so when there are fewer results than limits, the last
                    // drawn row keeps its bottom border.
                    if (i == 0)
                    { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1)
                    { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }
                    table.AddCell(cell);

                    cell = style.CreateCell(style.CreateSuperSub(
                        sf.FormatPimResult(state, limit, result).Split('\n'),
                        (IsTimeMode(state) ? sf.FormatTime(limit, result) : sf.FormatFrequency(limit, result)).Split('\n')
                    ));

                    if (i == 0)
                    { cell.DisableBorderSide(Rectangle.TOP_BORDER); }
                    if (i == state.Limits.Count - 1)
                    { cell.DisableBorderSide(Rectangle.BOTTOM_BORDER); }

                    table.AddCell(cell);

                }

                data.Add(table);
                // One pass/fail phrase covers all of the test's results and is set in the H1
                // style.
                data.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }

            return data.ToArray();
        }

        /// <summary>
        /// Tones count as present when either tone setpoint is set.
        /// </summary>
        private bool HasTones(State state)
        { return state.P1SP_dBm != null || state.P2SP_dBm != null; }

        private bool HasStep(State state)
        { return state.Step_kHz != null; }

        private bool HasPoints(State state)
        { return state.Points != null; }

        /// <summary>
        /// In landscape, range and threshold move into per-limit columns, and with no limits Band,
        /// SweepRange and Peak stand in for them. With fewer than four columns every width becomes
        /// 1.0. Example: Time, SweepRange and Peak give [1, 1, 1].
        /// </summary>
        protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
        {
            List<object> columns = new List<object>();
            List<float> widths = new List<float>();

            // Always show time
            columns.Add(sf.T("Time"));
            widths.Add(0.8f);

            if (state.Limits.Count == 0)
            {
                if (StateHasBand(state))
                {
                    columns.Add(sf.T("Band"));
                    widths.Add(0.8f);
                }
                columns.Add(sf.T("SweepRange"));
                widths.Add(1.2f);
            }

            if (HasTones(state))
            {
                columns.Add(sf.T("ToneFrequencies"));
                widths.Add(1.1f);
                columns.Add(sf.T("PowerSetpoints"));
                widths.Add(0.8f);
            }

            if (HasStep(state))
            {
                columns.Add(sf.T("Step"));
                widths.Add(0.7f);
            }

            if (HasPoints(state))
            {
                columns.Add(sf.T("Points"));
                widths.Add(0.9f);
            }

            if (state.Limits.Count == 0)
            {
                columns.Add(sf.T("Peak"));
                widths.Add(0.8f);
            }
            else
            {
                if (LimitsHaveNames(state))
                {
                    columns.Add(sf.T("Limit"));
                    widths.Add(1.3f);
                }
                columns.Add(sf.T("Range"));
                widths.Add(1.3f);
                columns.Add(sf.T("Threshold"));
                widths.Add(1.3f);
                columns.Add(sf.FormatResultsTitle(state.UniqueLimitTypes));
                widths.Add(1.3f);
                columns.Add(sf.T("Results"));
                widths.Add(0.8f);
            }


            return new Tuple<object[], float[]>(columns.ToArray(),
                (widths.Count < 4) ? widths.Select(w => 1.0f).ToArray() : widths.ToArray());
        }

        protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
        {
            // One row per limit that has a result, with at least one row; shared values such as
            // time and tones fill only row 0.
            int rows = Math.Max(1, Math.Min(state.Limits.Count, test.Results.Count));
            // This column count must equal the header count from GetTestColumns_Landscape. Without
            // limits the block adds SweepRange and Peak, plus Band when there is one. With limits
            // it adds Range, Threshold, results and Results, plus Limit when names exist.
            int cols = 1;
            if (HasTones(state)) cols += 2;
            if (HasStep(state)) cols++;
            if (HasPoints(state)) cols++;
            if (state.Limits.Count == 0)
            {
                
                if (StateHasBand(state))
                { cols += 3; }
                else
                { cols += 2; }
            }
            else
            {
                if (LimitsHaveNames(state)) cols++;
                cols += 4;
            }

            object[,] data = new object[rows, cols];

            int i = 0;
            int col = 0;
            // If the test has no results, a placeholder in Unit.Power with null values lets the
            // no-limit cell and the setpoint unit still be formatted.
            TestResult result = test.Results.FirstOrDefault() ?? new TestResult(Unit.Power, null, null, null, null, null, null, null, null);

            // Always show time
            data[i, col++] = sf.FormatDateTime(test.Time, "\n");

            // When no limits, each Test should produce a single PimResult showing the Max PIM
            if (state.Limits.Count == 0)
            {
                if (StateHasBand(state))
                {
                    data[i, col++] = state.Band;
                }

                // With no limit passed, the frequencies are joined with ", " to fit on one
                // landscape line.
                data[i, col++] = sf.FormatRxFrequency(null, state, ", ");
            }

            if (HasTones(state))
            {
                data[i, col++] = sf.FormatToneFrequencies(state, "\n");
                // Here the setpoints take the first result's unit directly, unlike the portrait
                // layout, which converts the limit units.
                data[i, col++] = sf.FormatPowerSetpoints(state, result.Unit, "\n");
            }

            if (HasStep(state))
            {
                data[i, col++] = sf.FormatFrequencyPretty(state.Step_kHz, Unit.kHz);
            }

            if (HasPoints(state))
            {
                data[i, col++] = state.Points.Value;
            }
            

            if (state.Limits.Count == 0)
            {
                data[i, col++] = style.CreateSuperSub(
                    sf.FormatPim(result.Maximum, result.Unit, state, result.Unit, true, result).Split('\n'),
                    (IsTimeMode(state) ? sf.FormatTime(result.Maximum) : sf.FormatFrequency(result.Maximum)).Split('\n')
                );
            }
            else
            {
                // Each limit row restarts at this column. Cells to the left in rows after 0 stay
                // null, so shared values show only once.
                int firstCol = col;
                // i continues from 0, so the first limit shares row 0 with time, tones, step and
                // points.
                for (; i < state.Limits.Count && i < test.Results.Count; i++)
                {
                    col = firstCol;
                    Limit limit = state.Limits[i];
                    result = test.Results[i];

                    if (LimitsHaveNames(state))
                    { data[i, col++] = limit.Name; }
                    data[i, col++] = sf.FormatRxFrequency(limit, state, "\n");
                    // The threshold uses the unit of the matching result.
                    data[i, col++] = sf.FormatPimThreshold(state, limit, result.Unit);
                    data[i, col++] = style.CreateSuperSub(
                        sf.FormatPimResult(state, limit, result).Split('\n'),
                        (IsTimeMode(state) ? sf.FormatTime(limit, result) : sf.FormatFrequency(limit, result)).Split('\n')
                    );
                }

                // Pass/fail goes in the last column, in row 0 only.
                data[0, cols - 1] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
            }

            return data;
        }
    }
}
