/*
 * Builds the RL sections of a report as header titles and cell values for the renderer base class.
 * Each header method has a matching data method that must yield cells in the same order: state
 * header and data, portrait test header and data, and landscape test header and data. The layout
 * is chosen by whether the state has limits. With none, rows show band, sweep range and one peak
 * result. With limits, each limit is paired with the result at the same index, and a pass/fail
 * verdict over all results is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace Gardezo.Report.Version2.Pdf
{
	public class RlRenderer : AbstractTestRenderer
	{
		public RlRenderer() : base()
		{
		}

		protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
		{
			return sf.T(Report.TestTypeName[ TestType.RL ] ).ToUpper( sf.Culture );
		}

		protected override Tuple<object[],float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
		{
			// Holds header titles, not widths; the second item of the returned tuple is null.
			List<object> widths = new List<object>();

			if (state.Limits.Count == 0)
			{
				if (ShowBandColumn( state ))
					widths.Add(sf.T("Band") );
				widths.Add(sf.T("SweepRange"));
				if (ShowThresholdsColumn(state))
					widths.Add(sf.T("Threshold"));
			}
			else
			{
				if (ShowBandColumn( state ))
					widths.Add(sf.T("Limit"));
				// Limits are sorted into three kinds: a Range with zero span is a single
				// frequency, a positive span is a range, and a null Range has none. A null Range
				// makes both span tests false, so it lands only in noRangeCount.
				int idfCount = state.Limits.Where(l => l.Range?.Span == 0).Count();
				int rangeCount = state.Limits.Where(l => l.Range?.Span > 0).Count();
				int noRangeCount = state.Limits.Where(l => l.Range == null).Count();
				// Any two kinds present give a combined header; for example one zero-span limit
				// and one limit without a range give idfCount 1 and noRangeCount 1.
				if (idfCount > 0 && rangeCount > 0 || idfCount > 0 && noRangeCount > 0 || noRangeCount > 0 && rangeCount > 0)
				{
					widths.Add(sf.T("Frequency_Plural") + " / " + sf.T("Range_Plural"));
				}
				else if (idfCount > 0)
				{
					if (idfCount > 1)
						widths.Add(sf.T("Frequency_Plural"));
					else
						widths.Add(sf.T("Frequency"));
				}
				else if (rangeCount > 0)
				{
					if (rangeCount > 1)
						widths.Add(sf.T("Range_Plural"));
					else
						widths.Add(sf.T("Range"));
				}
				else if (noRangeCount > 1)
				{
					widths.Add(sf.T("Range_Plural"));
				}
				else
				{
					widths.Add(sf.T("Range"));
				}
				if (ShowThresholdsColumn(state))
					widths.Add(sf.T("Threshold"));
			}
			return new Tuple<object[], float[]>(widths.ToArray(), null);
		}

		protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
		{
			List<object> values = new List<object>();

			if (state.Limits.Count == 0)
			{
				// With no limits the band is written when the header gets a band column, then the
				// sweep range.
				if (ShowBandColumn( state ))
					values.Add(state.Band);
				values.Add(sf.FormatRxFrequency(null, state, null));
			}
			else
			{
				if(ShowBandColumn( state ))
					values.Add(limit.Name);
				values.Add(sf.FormatRxFrequency(limit, state, " "));
				values.Add(sf.FormatRefCoThreshold(limit, limitUnits, state.TestType));
			}

			return values.ToArray();
		}

		protected override Tuple<object[],float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
		{
			// The Result column exists only with limits, and the four relative widths below match
			// those four columns; the wide third column holds the nested per-limit table.
			List<object> widths = new List<object> { sf.T("Time"), sf.T("Points"), sf.FormatResultsTitle(state.UniqueLimitTypes) };
			if (state.Limits.Count > 0)
				widths.Add(sf.T("Result"));

			float[] tableColumnWidths = state.Limits.Count > 0 ? new float[] { .5f, .3f, 1.5f, .5f } : null;

			return new Tuple<object[], float[]>(widths.ToArray(), tableColumnWidths);
		}

		protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
			List<object> values = new List<object>{ sf.FormatDateTime(test.Time, " "), state.Points };
			if (state.Limits.Count == 0)
			{
				// A test without results gets a placeholder RL result with null values, so the
				// cell is still built.
				TestResult result = test.Results.FirstOrDefault() ?? new TestResult( Unit.RL, null, null, null, null, null, null, null, null );
				// The upper part is the formatted maximum and the lower part its position, as a
				// time or a frequency depending on IsTimeMode; each is split at line breaks.
				values.Add(style.CreateSuperSub(sf.FormatRefCo(result.Maximum, result.Unit, state.TestType, result.Unit, true).Split('\n'), (IsTimeMode(state) ? sf.FormatTime(result.Maximum) : sf.FormatFrequency(result.Maximum)).Split('\n')));
			}
			else
			{
				// Nested two-column table: the limit label on the left, its result on the right.
				var table = style.CreateTable(new float[] { 2f, 1.5f });
				
				// test.Results and state.Limits are index-aligned; a result without a limit is left
				// out.
				for (int i = 0; i < state.Limits.Count && i < test.Results.Count; ++i)
				{
					Limit limit = state.Limits[i];
					TestResult result = test.Results[i];
					// A limit with a blank name is labelled by its formatted range.
					PdfPCell cell = style.CreateCell(!String.IsNullOrWhiteSpace(limit.Name) ? limit.Name : sf.FormatFrequency(limit.Range));
					// Removing the outer top border of the first row and the bottom border of the
					// last keeps the nested table's edges from doubling those of the cell that
					// holds it.
					if (i == 0 )
						cell.DisableBorderSide(Rectangle.TOP_BORDER);
					if (i == state.Limits.Count - 1)
						cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
					table.AddCell(cell);
					cell = style.CreateCell(style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), (IsTimeMode(state) ? sf.FormatTime(limit, result) : sf.FormatFrequency(limit, result)).Split('\n')));
					if (i == 0 )
						cell.DisableBorderSide(Rectangle.TOP_BORDER);
					if (i == state.Limits.Count - 1)
						cell.DisableBorderSide(Rectangle.BOTTOM_BORDER);
					table.AddCell(cell);
				}

				values.Add(table);
				// The verdict is computed from all results of the test, not per limit.
				values.Add(new Phrase(sf.FormatPassFailString(test.Results, true), style.H1));
			}

			return values.ToArray();
		}

		private bool ShowThresholdsColumn(State state)
		{
			return state.Limits.Count > 0;
		}

		private bool ShowBandColumn(State state)
		{
			// The band column appears when any limit has a non-blank name or the state has a band,
			// so the portrait and landscape methods all decide alike.
			return state.Limits.Find(limit => !String.IsNullOrWhiteSpace(limit.Name)) != null || !String.IsNullOrWhiteSpace(state.Band);
		}

		private bool ShowResultsColumn( State state )
		{
			return state.Limits.Count > 0;
		}

		/// <summary>
		/// Unlike the portrait header, this also carries the state's band, range and threshold,
		/// giving one flat table per test.
		/// </summary>
		protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
		{
			List<object> widths = new List<object>();
			List<float> columnWidths = new List<float>();
			{
				widths.Add(sf.T("Time"));
				columnWidths.Add(.8f);
				widths.Add(sf.T("Points"));
				columnWidths.Add(.8f);
				if (state.Limits.Count == 0)
				{
					if (ShowBandColumn( state ))
					{
						widths.Add(sf.T("Band"));
						columnWidths.Add(1.3f);
					}
					widths.Add(sf.T("SweepRange"));
					columnWidths.Add(1.3f);
				}
				else
				{
					if (ShowBandColumn( state ))
					{
						widths.Add(sf.T("Limit"));
						columnWidths.Add(1.3f);
					}
					widths.Add(sf.T("Range"));
					columnWidths.Add(1.3f);
				}
				if (ShowThresholdsColumn(state))
				{
					widths.Add(sf.T("Threshold"));
					columnWidths.Add(1.3f);
				}
				widths.Add(sf.FormatResultsTitle(state.UniqueLimitTypes));
				columnWidths.Add(.8f);
				if( ShowResultsColumn( state ) )
				{
					widths.Add(sf.T("Result"));
					columnWidths.Add(.8f);
				}
			}
			return new Tuple<object[], float[]>(widths.ToArray(), columnWidths.ToArray());
		}

		protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
			// One row per limit that has a result, and at least one row, even when there are no limits.
			int rows = Math.Max( Math.Min( state.Limits.Count, test.Results.Count ), 1 );
			// With limits the columns are time, points, range, threshold, results and verdict (6);
			// without limits they are time, points, sweep range and result (4); a band column adds
			// one. This count must equal the header built by GetTestColumns_Landscape.
			int cols = state.Limits.Count > 0 ? 6 : 4;
			if (ShowBandColumn( state ))
				++cols;

			object[,] values = new object[rows, cols];
			int row = 0, col = 0;
			
			{
				// Time and points fill only the first row; later limit rows leave those cells
				// null.
				values[row, col++] = sf.FormatDateTime(test.Time, " ");
				values[row, col++] = state.Points;
				if (state.Limits.Count == 0)
				{
					if (ShowBandColumn( state ))
						values[row, col++] = state.Band;
					values[row, col++] = sf.FormatRxFrequency(null, state, null);
					TestResult result = test.Results.FirstOrDefault() ?? new TestResult( Unit.RL, null, null, null, null, null, null, null, null );
					values[row, col++] = style.CreateSuperSub( sf.FormatRefCo(result.Maximum, result.Unit, state.TestType, result.Unit, true).Split('\n'), (IsTimeMode(state) ? sf.FormatTime(result.Maximum) : sf.FormatFrequency(result.Maximum)).Split('\n'));
				}
				else
				{
					// Each limit row restarts at the column after time and points.
					int startCol = col;
					for (; row < state.Limits.Count && row < test.Results.Count; ++row)
					{
						col = startCol;
						Limit limit = state.Limits[row];
						TestResult result = test.Results[row];
						if (ShowBandColumn( state ))
						{
							values[row, col++] = limit.Name;
						}
						values[row, col++] = sf.FormatFrequency(limit.Range);
						values[row, col++] = sf.FormatRefCoThreshold(limit, state.TestType, limit.Unit);
						values[row, col++] = style.CreateSuperSub(sf.FormatRefCoResult(limit, result, state.TestType).Split('\n'), (IsTimeMode(state) ? sf.FormatTime(limit, result) : sf.FormatFrequency(limit, result)).Split('\n'));
					}
					// The verdict goes in the final column of the first row.
					values[0, cols - 1] = new Phrase(sf.FormatPassFailString(test.Results, true), style.H1);
				}
			}
			return values;
		}
	}
}
