/*
 * Supplies the PIM-specific cells and column layouts to the AbstractTestRenderer hooks. Each state
 * gets a row for band, tones, power and receive frequency, and each test gets either a portrait
 * row or a landscape grid of results. Two facts about the state steer every layout. Whether it has
 * any limits adds threshold and pass/fail columns, and whether any limit has a name adds a
 * limit-name column or a nested name table. Each data method returns its cells in the same order
 * as its matching columns method.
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

	public class PimRenderer : AbstractTestRenderer
	{
		#region StateRenderer

		protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
		{
            return sf.T(Report.TestTypeName[TestType.PIM]);
		}

		/// <summary>
		/// Four fixed columns, plus Threshold when the state has limits, matching the cells
		/// GetStateData returns. The widths are relative, so only their ratios matter.
		/// </summary>
		protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
		{
			var cells = new List<object>() { sf.T("Band"),  
                sf.T("ToneFrequencies"), 
                sf.T("PowerSetpoints"), sf.FormatIMxFrequencyString(state )};
            var widths = new List<float>() { 0.8f, 1.3f,  1.0f, 1.1f};

            if (state.Limits.Count > 0)
            {
                cells.Add(sf.T("Threshold"));
                widths.Add(0.8f);
            }

			return Tuple.Create(cells.ToArray(), widths.ToArray());
		}

		protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
		{

            // Power setpoints use the limit units with dBc swapped for dBm, while the threshold
            // keeps the original units. Example: limit units {dBc} show setpoints in dBm. Working
            // on a copy leaves the caller's set unchanged.
            var units = new HashSet<Unit>(limitUnits);
            if (units.Remove(Unit.dBc))
                units.Add(Unit.dBm);

            var cells = new List<object>() { state.Band, 
                sf.FormatToneFrequencies(state, "\n"),  
                sf.FormatPowerSetpoints(state,units, "\n", "/"),
                sf.FormatRxFrequency(limit, state, "\n")};

            // When the state has limits, a row whose limit is null gets an empty threshold cell,
            // so the cell count still matches the columns.
            if (state.Limits.Count > 0)
                cells.Add(limit != null ? sf.FormatPimThreshold(state, limit, limitUnits, " ") : "");

			return cells.ToArray();
		}
		#endregion

		#region TestRenderer

		protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
		{
            // Without a state there are no columns and no widths.
            if (state == null)
                return Tuple.Create(new object[0], (float[])null);

            var columns = new List<object>() { sf.T("Time"), sf.FormatResultsTitle(state.UniqueLimitTypes),};
            if (state.Limits.Count > 0)
                columns.Add(sf.T("Result"));
            // Fixed widths are given only when some limit is named. In that case the state has
            // limits, so there are exactly three columns for the three widths; otherwise the
            // widths are null.
            float[] widths =  state.Limits.Any(l => !String.IsNullOrEmpty(l.Name)) ? new float[] { 0.5f, 1.8f, 0.5f } : null;
            return Tuple.Create(columns.ToArray(), widths);
		}

		protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
            var cells = new List<object>() { sf.FormatDateTime(test.Time, " ") };
            // With no limits there are only the Time and Results columns. The cell shows the first
            // result's maximum, or "---" when the test has no results.
            if(state.Limits.Count == 0)
            {
                TestResult tr = test.Results.FirstOrDefault();
                cells.Add((tr == null) ? "---" : sf.FormatPim(tr.Maximum, tr.Unit, state, tr.Unit, true, tr));
            }
            else if(state.Limits.Any(l => !String.IsNullOrEmpty(l.Name)))
            {
               // Named limits produce a nested two-column table of limit name and result inside
               // one cell, followed by a pass/fail cell in the large H1 font.
               var resultTable = style.CreateTable(new float[] { 2f, 1.5f });
                // Limits and results are paired by index; a result without a limit is left out.
                // Border removal uses the limit count, so the bottom border is removed only when
                // the two counts match.
                for(int i = 0; i < state.Limits.Count && i < test.Results.Count; ++i)
                {
                    Limit l = state.Limits[i];
                    TestResult r = test.Results[i];

                    PdfPCell cell = style.CreateCell(l.Name);
                    // Removing the outer edges of the nested cells leaves the enclosing cell's
                    // border as the only frame. CreateCell gives nested tables zero padding, so
                    // the inner grid meets that border.
                    if(i == 0) cell.DisableBorderSide(Rectangle.TOP_BORDER);
                    if(i == state.Limits.Count - 1) cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
                    resultTable.AddCell(cell);

                    cell = style.CreateCell(sf.FormatPimResult(state, l, r));
                    if(i == 0) cell.DisableBorderSide(Rectangle.TOP_BORDER);
                    if(i == state.Limits.Count - 1) cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
                    resultTable.AddCell(cell);
                }

                cells.Add(resultTable);
                cells.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }
            else
            {
                // Unnamed limits use the same nested layout, but with only the result column.
                var resultTable = style.CreateTable(new float[] { 1f });
                for (int i = 0; i < state.Limits.Count && i < test.Results.Count; ++i)
                {
                    Limit l = state.Limits[i];
                    TestResult r = test.Results[i];

                    PdfPCell cell = style.CreateCell(sf.FormatPimResult(state, l, r));
                    if (i == 0) cell.DisableBorderSide(Rectangle.TOP_BORDER);
                    if (i == state.Limits.Count - 1) cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
                    resultTable.AddCell(cell);
                }

                cells.Add(resultTable);
                cells.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
            }
			return cells.ToArray();
		}
		#endregion

		#region LandscapeRenderer
		/// <summary>
		/// Columns run Time, Band, ToneFrequencies, PowerSetpoints and IMx frequency, then Limit
		/// when any limit is named and Threshold when there are limits. Results follows, then
		/// Result when there are limits. That gives 6 columns without limits, 8 with unnamed limits
		/// and 9 with named ones.
		/// </summary>
		protected override Tuple<object[], float[]> GetTestColumns_Landscape(
			State state, PdfStyle style, StringFormatter sf, Test test)
		{
			var cells = new List<object>();
			var widths = new List<float>();

            cells.Add(sf.T("Time")); widths.Add(0.66f);
            cells.Add(sf.T("Band")); widths.Add(0.6f);
            cells.Add(sf.T("ToneFrequencies")); widths.Add(1.0f);
            cells.Add(sf.T("PowerSetpoints")); widths.Add(0.7f);
			cells.Add(sf.FormatIMxFrequencyString(state)); widths.Add(0.66f);
            if (state.Limits.Any())
            {
                if (state.Limits.Any(l => !String.IsNullOrEmpty(l.Name)))
                {
                    cells.Add(sf.T("Limit")); widths.Add(1.3f);
                }
                cells.Add(sf.T("Threshold")); widths.Add(0.66f);
                
            }
            cells.Add(sf.FormatResultsTitle(state.UniqueLimitTypes)); widths.Add(0.66f);
            if (state.Limits.Any())
            {
                cells.Add(sf.T("Result")); widths.Add(0.5f);
            }

			return Tuple.Create(cells.ToArray(), widths.ToArray());
		}

		protected override object[,] GetTestData_Landscape(
			State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
            var hasLimitNames = state.Limits.Any(l => !String.IsNullOrEmpty(l.Name));
            var hasResults = test.Results.Any();

			// There is one grid row per limit that has a result, and cells left null below row 0
			// become row spans in AddTableRow.
			int rows = Math.Max(1, Math.Min(state.Limits.Count, test.Results.Count));
            // When results exist, the column count follows GetTestColumns_Landscape; with no
            // results, only the five descriptive cells are filled.
            int cols = hasResults ? (state.Limits.Count > 0 ? (hasLimitNames? 9 : 8) : 6) : 5;

			// Example: 3 limits and 2 results give a 2-row grid. The five descriptive cells and
			// the pass/fail cell exist only in row 0, so each of them spans both rows when the
			// grid is added.
			var cells = new object[rows, cols];

			int r = 0, c= 0;

			cells[r, c++] = sf.FormatDateTime(test.Time, " ");
			cells[r, c++] = state.Band;
			cells[r, c++] = sf.FormatToneFrequencies(state, "\n");
			cells[r, c++] = sf.FormatPowerSetpoints(state, default(Unit?), "\n");
			cells[r, c++] = sf.FormatRxFrequency(null, state, "\n");

            if(hasResults)
            {
    			// Without limits, the first result fills the sixth and last column; hasResults
    			// guarantees that index 0 exists.
    			if(state.Limits.Count == 0)
    			{
    				var result = test.Results[0];
    				cells[r, c++] = sf.FormatPim(result.Maximum, result.Unit, state, result.Unit, true, result);
    			}
    			else
    			{
    			    // Each limit row restarts at the first column after the five shared cells and
    			    // fills in the name (when limits are named), the threshold and the result.
    			    int fixedColumns = c;
        			for(; r < state.Limits.Count && r < test.Results.Count; ++r)
        			{
        			    c = fixedColumns;
        				var limit = state.Limits[r];
        				// Results are read by limit index; a limit without a result is left out.
        				var result = test.Results[r];
                        if(hasLimitNames)
                            cells[r, c++] = limit.Name;
        				cells[r, c++] = sf.FormatPimThreshold(state, limit, limit.Unit);
        				cells[r, c++] = sf.FormatPimResult(state, limit, result);
        			}
    				// After the loop, c is the index just past the result column, which is the
    				// last column (7 or 8). The pass/fail cell sits there in row 0 and spans down
    				// through the null cells below it.
    				cells[0, c] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
    			}
    		}

            return cells;
		}
		#endregion
    }
}
