/*
 * Lays out one state's test results in a PDF with iTextSharp. First comes an optional summary
 * table of the state and its limits, then an optional power measurement table, then the test
 * points. Render sets that order, and the page shape picks the layout. On a portrait page (height
 * greater than width) every test point goes into one shared table, each as a nested sub-table. On
 * a landscape page each test, image or plot gets a page of its own. Subclasses supply headers,
 * widths and cell contents through the abstract Get methods, and the static helpers decide which
 * optional lines appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform.Units;

namespace Gardezo.Report.Version2.Pdf
{
	/// <summary>
	/// Abstract class for rendering tests in the PDF reports.
	/// </summary>
	public abstract class AbstractTestRenderer : IContentRenderer
	{
		/// <summary>
		/// Supplies the title of the state summary table, and in landscape also the title of every
		/// per-test table.
		/// </summary>
		protected abstract string GetStateTitle(State state, PdfStyle style, StringFormatter sf);

		/// <summary>
		/// Item1 holds the header cells and Item2 the relative widths. RenderState and
		/// RenderPowerMeasurements use Item2 only when it has at least four entries; otherwise
		/// every header gets width 1.
		/// </summary>
		protected abstract Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf);

		/// <summary>
		/// Called once per limit, with that limit's unit set. When the state has no limits it is
		/// called once with a null limit and an empty set. Returning null leaves the row out.
		/// </summary>
		protected abstract object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns);

		/// <summary>
		/// Covers only the data columns. RenderTestPoints puts the TestPoint location column in
		/// front of them itself.
		/// </summary>
		protected abstract Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints);

		// Only Rx tests carry power measurements; the other renderers have no columns for them.
		protected virtual Tuple<object[], float[]> GetPowerMeasurementColumns(State state, PdfStyle style, StringFormatter sf) => Tuple.Create(new object[0], new float[0]);

		/// <summary>
		/// The index is the measurement's position in state.PowerMeasurements. Returning null
		/// leaves the row out.
		/// </summary>
		protected virtual object[] GetPowerMeasurementData(State state, PdfStyle style, StringFormatter sf, PowerMeasurement powerMeaseurement, int index, object[] columns) => new object[0];

		/// <summary>
		/// Must return cells in the same order as the columns passed in. The caller puts the
		/// location cell in front.
		/// </summary>
		protected abstract object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns);

		/// <summary>
		/// Asked once per test, because each landscape test gets its own page and table.
		/// </summary>
		protected abstract Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test);

		/// <summary>
		/// Returns a grid of rows by data columns. The caller shifts it one column to the right and
		/// fills in the location only at position [0, 0].
		/// </summary>
		protected abstract object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns);

		public virtual void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, Bundle bundle, State state, List<TestPoint> testPoints, string assetPath, List<HashSet<Unit>> limitUnits)
		{
			// GetVerticalPosition(true) measures the current line from the bottom of the page. If
			// less than a third of the height is left, a new page starts so the tables do not
			// begin near the bottom edge. On an 842 pt tall page the threshold is about 281 pt.
			if (writer.GetVerticalPosition(true) < document.PageSize.Height / 3)
			{
				document.NewPage();
			}
			// The state summary is drawn only in portrait. Landscape pages carry the state title
			// on each test table instead.
			if (state != null && document.PageSize.Height > document.PageSize.Width)
			{
				RenderState(document, style, sf, state, testPoints, limitUnits);
			}
			// A null state skips both state tables, but its test points are still rendered.
			if (state != null && state.PowerMeasurements.Count > 0)
			{
				RenderPowerMeasurements(document, style, sf, state);
			}
			RenderTestPoints(writer, document, style, sf, bundle, state, testPoints, assetPath);
		}

		protected virtual void RenderState(Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, List<HashSet<Unit>> limitUnits)
		{
			var stateColumns = GetStateColumns(state, style, sf);
			// Example: three headers with widths {2, 1, 1} fail the four-entry check and become
			// {1, 1, 1}.
			var stateColumn_widths = stateColumns.Item2 != null && stateColumns.Item2.Length >= 4 ? stateColumns.Item2 : stateColumns.Item1.Select(i => 1f).ToArray();
			var stateTable = style.CreateTable(GetStateTitle(state, style, sf), stateColumns.Item1, stateColumn_widths);
			// Even with no limits the table gets one row, so the state's own data still shows.
			if (state.Limits.Count == 0)
			{
				style.AddTableRow(stateTable, GetStateData(state, style, sf, null, new HashSet<Unit>(), stateColumns.Item1));
			}
			else
			{
				for (var i = 0; i < state.Limits.Count; i++)
				{
					var limit = state.Limits[i];
					// limitUnits runs parallel to state.Limits, so it needs at least as many
					// entries as there are limits.
					var units = limitUnits[i];
					var row = GetStateData(state, style, sf, limit, units, stateColumns.Item1);
					if (row != null)
					{
						style.AddTableRow(stateTable, row);
					}
				}
			}
			document.Add(stateTable);
		}

		protected virtual void RenderPowerMeasurements(Document document, PdfStyle style, StringFormatter sf, State state)
		{
			var powerMeasurementsColumns = GetPowerMeasurementColumns(state, style, sf);
			var powerMeasurements_column_widths = powerMeasurementsColumns.Item2 != null && powerMeasurementsColumns.Item2.Length >= 4 ? powerMeasurementsColumns.Item2 : powerMeasurementsColumns.Item1.Select(i => 1f).ToArray();
			var powerMeasurementsTable = style.CreateTable(powerMeasurementsColumns.Item1, powerMeasurements_column_widths);
			// With no measurements the method returns before anything is added to the document.
			if (state.PowerMeasurements.Count == 0)
			{
				return;
			}
			for (var i = 0; i < state.PowerMeasurements.Count; i++)
			{
				var powerMeasurement = state.PowerMeasurements[i];
				var row = GetPowerMeasurementData(state, style, sf, powerMeasurement, i, powerMeasurementsColumns.Item1);
				if (row != null)
				{
					style.AddTableRow(powerMeasurementsTable, row);
				}
			}
			document.Add(powerMeasurementsTable);
		}

		protected virtual void RenderTestPoints(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, Bundle bundle, State state, List<TestPoint> testPoints, string assetPath)
		{
			// Portrait layout: one table for all test points, with one nested sub-table per point.
			if (document.PageSize.Height > document.PageSize.Width)
			{
				var columns_portrait = GetTestColumns(state, style, sf, testPoints);
				// The translated TestPoint header goes first, so there is always one more header
				// than there are data columns.
				var tcArray_portrait = new List<object> { sf.T("TestPoint") };
				tcArray_portrait.AddRange(columns_portrait.Item1);
				var tc_array_portrait = tcArray_portrait.ToArray();
				// The first width is the location column. It has width 0 in non-certificate
				// reports, so that column is hidden there, unless it is the only column (a group
				// with no test, such as photos).
				var test_column_widths_portrait = new float[tc_array_portrait.Length];

				if (style.TestReportType == ReportType.Cert || tc_array_portrait.Length == 1)
				{
					test_column_widths_portrait[0] = 1f;
				}
				else
				{
					test_column_widths_portrait[0] = 0f;
				}

				// Missing widths become equal widths. The data widths are then scaled to add up to
				// 3, so a location column of width 1 takes a quarter of the table. Example: {1, 2,
				// 1} sums to 4, the scale is 0.75, and the widths become {0.75, 1.5, 0.75}.
				var orig_test_col_widths = columns_portrait.Item2 ?? columns_portrait.Item1.Select(col => 1f).ToArray();
				var testDataTable_Width = 3f;
				var widthScale = testDataTable_Width / orig_test_col_widths.Sum();

				// Data widths are stored from index 1 on, because index 0 belongs to the location
				// column.
				for (var i = 0; i < orig_test_col_widths.Length; i++)
				{
					test_column_widths_portrait[i + 1] = orig_test_col_widths[i] * widthScale;
				}

				var testsTable = style.CreateTable(tc_array_portrait, test_column_widths_portrait);
				foreach (var testPoint in testPoints)
				{
					Test tp;
					Image tpImage;
					if ((tp = testPoint as Test) != null)
					{
						var data_cols = style.CreateTable(test_column_widths_portrait);
						// The location cell spans one row for the data, one more for the plot or
						// calibration row, and one more for the comment. A test with a plot and a
						// comment spans 3 rows.
						var rowspan = 1;
						// A plot counts only if the Plot asset key exists, its value is non-empty
						// and the file exists under assetPath.
						var hasPlot = testPoint.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(testPoint.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, testPoint.Assets["Plot"]));
						var calibrated = ShowCalibrated(bundle, state, tp);
						if (hasPlot || calibrated)
						{
							rowspan++;
						}
						var hasComment = !String.IsNullOrWhiteSpace(testPoint.Comment);
						if (hasComment)
						{
							rowspan++;
						}
						// The tags are joined with ", " into the location phrase. Only this first
						// cell gets the computed rowspan; every data cell spans 1.
						var trow_content_list = new List<object> {style.CreateLocationPhrase(string.Join(", ", testPoint.Tags),testPoint.Location)};
						var trow_span_list = new List<int> { rowspan };
						trow_content_list.AddRange(GetTestData(state, style, sf, tp, columns_portrait.Item1));
						for (var i = 1; i < trow_content_list.Count; i++)
						{
							trow_span_list.Add(1);
						}
						style.AddTableRow(data_cols, trow_content_list.ToArray(), null, trow_span_list.ToArray());
						// An Offset_dB with a value of zero still opens this row, even though it
						// adds no helper text.
						if (hasPlot || calibrated || tp.Offset_dB.HasValue || tp.PowerMeasurementResults.Count > 0)
						{
							var phrase = new Paragraph();
							phrase.Font = style.P;
							if (hasPlot)
							{
								var img = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, testPoint.Assets["Plot"]));
								// Plots in certificate reports are fitted to 310 pt wide instead
								// of 400 pt. Both are capped at 800 pt high.
								if (style.TestReportType == ReportType.Cert)
								{
									img.ScaleToFit(310f, 800f);
								}
								else
								{
									img.ScaleToFit(400f, 800f);
								}
								// When a Data asset file also exists, the image goes through
								// EmbedAndAnnotateImage together with that file's path. Otherwise
								// it is placed as a plain inline chunk.
								if (testPoint.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, testPoint.Assets["Data"])))
								{
									phrase.Add(style.EmbedAndAnnotateImage(img, writer, Path.Combine(assetPath, testPoint.Assets["Data"])));
								} else {
									phrase.Add(new Chunk(img, 0f, 0f, true));
								}
								phrase.Add(Chunk.Newline);
							}
							// The helper notes are joined with a comma and three spaces into one
							// line under the plot.
							var helpers = new List<string>();
							if (!String.IsNullOrWhiteSpace(tp.TraceMath))
							{
								helpers.Add(sf.FormatTraceMath(tp));
							}
							if (calibrated)
							{
								helpers.Add(sf.FormatLastCalibrated(tp));
							}
							if (tp.Offset_dB.HasValue && tp.Offset_dB.Value != 0)
							{
								helpers.Add(sf.FormatOffset(tp));
							}
							if (tp.PowerMeasurementResults.Count > 0)
							{
								helpers.Add(sf.FormatPowerMeasurementResult(tp));
							}
							if (helpers.Count > 0)
							{
								phrase.Add(new Phrase(String.Join(",   ", helpers), style.P));
							}
							// The row spans every column except the first, which the location cell
							// already covers through its rowspan.
							style.AddTableRow(data_cols, new object[] { style.CreateCell(phrase) }, new [] { tc_array_portrait.Length - 1 });
						}
						if (hasComment)
						{
							var celltable = style.CreateCommentCell(testPoint.Comment);
							celltable.Colspan = tc_array_portrait.Length - 1;
							data_cols.AddCell(celltable);
						}
						// The whole sub-table is added as one cell that spans every header of the
						// outer table.
						style.AddTableRow(testsTable, new object[] { data_cols }, new[] { tc_array_portrait.Length });
					}
					else if ((tpImage = testPoint as Image) != null)
					{
						var data_cols = style.CreateTable(test_column_widths_portrait);
						// An image always needs two rows, one for the picture and one for the time
						// caption, plus one for a comment.
						var rowspan = 2;
						var hasComment = !String.IsNullOrWhiteSpace(testPoint.Comment);
						if (hasComment)
						{
							rowspan++;
						}
						var locationCell = style.CreateCell(style.CreateLocationPhrase(string.Join(", ", testPoint.Tags), testPoint.Location));
						// With only the location column there are no columns beside it, so no
						// rowspan is set.
						if (tc_array_portrait.Length > 1)
						{
							locationCell.Rowspan = rowspan;
						}
						data_cols.AddCell(locationCell);
						var imgpath = Path.Combine(assetPath, tpImage.FileName);
						if (File.Exists(imgpath))
						{
							var maxWidth = 600;
							var maxHeight = 800;
							var maxRatio = 1.5;
							// GetReduced is given 600 by 800 as its bounds. The cell then holds
							// the reduced image in place of the location phrase built above.
							var reducedImage = Image.GetReduced(imgpath, maxWidth, maxHeight);
							locationCell = style.CreateCell(reducedImage);
							// For images taller than 1.5 times their width, side padding narrows
							// the cell to the width a 1.5-ratio box would have. Example: a 100 by
							// 400 image gives scaleRatio = min(6, 2) = 2. The padding is 800 / 1.5
							// - 200 ≈ 333.3, so about 166.7 pt goes on each side.
							if ((reducedImage.Height / reducedImage.Width) > maxRatio)
							{
								var scaleRatio = Math.Min(maxWidth / reducedImage.Width, maxHeight / reducedImage.Height);
								// Adjust padding
								var paddingCandidate = reducedImage.Height * scaleRatio / maxRatio - reducedImage.Width * scaleRatio; // w' = h' / ratio
								locationCell.PaddingLeft = (float)(paddingCandidate / 2);
								locationCell.PaddingRight = (float)(paddingCandidate / 2);
							}
						}
						else
						{
							locationCell = style.CreateCell(sf.T("ImageUnavailable"));
						}

						locationCell.Border = PdfPCell.NO_BORDER;
						locationCell.Colspan = tc_array_portrait.Length;
						data_cols.AddCell(locationCell);
						// The caption holds the image time and is centred under the image.
						var timeCaption = new PdfPCell(new Phrase(sf.FormatDateTime(tpImage.Time, " "), style.Subscript)) { Border = PdfPCell.NO_BORDER, Colspan = tc_array_portrait.Length - 1, HorizontalAlignment = Element.ALIGN_CENTER, Padding = 0f, PaddingBottom = 3f };
						data_cols.AddCell(timeCaption);
						if(hasComment)
						{
							var celltable = style.CreateCommentCell(testPoint.Comment);
							celltable.Colspan = tc_array_portrait.Length - 1;
							data_cols.AddCell(celltable);
						}
						style.AddTableRow(testsTable, new object[] { data_cols }, new[] { tc_array_portrait.Length });
					}
					else if (testPoint is Plot tpPlot)
					{
						var data_cols = style.CreateTable(test_column_widths_portrait);
						var rowspan = 1;
						var hasComment = !String.IsNullOrWhiteSpace(testPoint.Comment);
						if (hasComment)
						{
							rowspan++;
						}
						var locationCell = style.CreateCell(style.CreateLocationPhrase(string.Join(", ", testPoint.Tags), testPoint.Location));
						locationCell.Rowspan = rowspan;
						data_cols.AddCell(locationCell);
						var phrase = new Paragraph();
						phrase.Font = style.P;
						var img = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, testPoint.Assets["Plot"]));
						// Plot test points always use the 310 pt width, whatever the report type.
						img.ScaleToFit(310f, 800f);
						if (testPoint.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, testPoint.Assets["Data"])))
						{
							phrase.Add(style.EmbedAndAnnotateImage(img, writer, Path.Combine(assetPath, testPoint.Assets["Data"])));
						} else {
							phrase.Add(new Chunk(img, 0f, 0f, true));
						}
						style.AddTableRow(data_cols, new object[] { style.CreateCell(phrase) }, new[] { tc_array_portrait.Length - 1 });
						var timeCaption = new PdfPCell(new Phrase(sf.FormatDateTime(tpPlot.Time, " "), style.Subscript)) { Border = PdfPCell.NO_BORDER, Colspan = tc_array_portrait.Length - 1, HorizontalAlignment = Element.ALIGN_CENTER, Padding = 0f, PaddingBottom = 3f };
						data_cols.AddCell(timeCaption);
						if (hasComment)
						{
							var celltable = style.CreateCommentCell(testPoint.Comment);
							celltable.Colspan = tc_array_portrait.Length - 1;
							data_cols.AddCell(celltable);
						}
						style.AddTableRow(testsTable, new object[] { data_cols }, new[] { tc_array_portrait.Length });
					}
				}
				document.Add(testsTable);
			}
			else
			{
				// Landscape layout: each test point that is drawn starts its own page.
				foreach (var testPoint in testPoints)
				{
					Test tp;
					Image tpImage;
					if ((tp = testPoint as Test) != null)
					{
						document.NewPage();
						var columns_landscape = GetTestColumns_Landscape(state, style, sf, tp);
						object[] tc_array_landscape = null;
						var tcArrayLandscape = new List<object> {sf.T("TestPoint")};
						tcArrayLandscape.AddRange(columns_landscape.Item1);
						tc_array_landscape = tcArrayLandscape.ToArray();
						var test_column_widths_landscape = new float[tc_array_landscape.Length];
						// The location column gets width 1 and the data columns are scaled to add
						// up to 6. The location therefore takes a seventh of the table width.
						test_column_widths_landscape[0] = 1f;
						// Unlike the state table, supplied widths are used here only when there
						// are more than four headers. With four or fewer, all data columns are
						// equal.
						var orig_test_col_widths = columns_landscape.Item2 != null && columns_landscape.Item1.Length > 4 ? columns_landscape.Item2 : columns_landscape.Item1.Select(col => 1f).ToArray();
						var testDataTable_Width = 6f;
						var widthScale = testDataTable_Width / orig_test_col_widths.Sum();

						for (var i = 0; i < orig_test_col_widths.Length; i++)
						{
							test_column_widths_landscape[i + 1] = orig_test_col_widths[i] * widthScale;
						}

						var testData = GetTestData_Landscape(state, style, sf, tp, columns_landscape.Item1);
						// The grid is copied one column to the right. Only the first row gets the
						// location, and the first cell of the other rows stays null.
						var testDataWithLocation = new object[testData.GetLength(0), testData.GetLength(1) + 1];
						testDataWithLocation[0, 0] = style.CreateLocationPhrase(string.Join(", ", testPoint.Tags), testPoint.Location);
						for (var i = 0; i < testData.GetLength(0); i++)
						{
							for (var j = 0; j < testData.GetLength(1); j++)
							{
								testDataWithLocation[i, j + 1] = testData[i, j];
							}
						}
						testData = null;
						var testTable = style.CreateTable(GetStateTitle(state, style, sf), tc_array_landscape, test_column_widths_landscape);
						style.AddTableRow(testTable, testDataWithLocation);
						document.Add(testTable);
						// Add potential test comment
						if (!String.IsNullOrWhiteSpace(testPoint.Comment))
						{
							document.Add(style.CreateComment(testPoint.Comment));
						}

						// Same helper notes as in portrait, but they are collected before the plot
						// so its height can leave room for them.
						var helpers = new List<string>();
						if (!String.IsNullOrWhiteSpace(tp.TraceMath))
						{
							helpers.Add(sf.FormatTraceMath(tp));
						}
						if (ShowCalibrated(bundle, state, tp))
						{
							helpers.Add(sf.FormatLastCalibrated(tp));
						}
						if (tp.Offset_dB.HasValue && tp.Offset_dB.Value != 0)
						{
							helpers.Add(sf.FormatOffset(tp));
						}
						if (tp.PowerMeasurementResults.Count > 0)
						{
							helpers.Add(sf.FormatPowerMeasurementResult(tp));
						}
						// Add the plot
						if (testPoint.Assets.ContainsKey("Plot") && !String.IsNullOrEmpty(testPoint.Assets["Plot"]) && File.Exists(Path.Combine(assetPath, testPoint.Assets["Plot"])))
						{
							var verticalChunkPadding = 5f;
							// The plot is fitted into the space left on the page: the current
							// position minus the bottom margin and 5 pt of padding. Another 40 pt
							// is kept free when helper notes follow. Example: position 700 with a
							// 36 pt margin leaves 659 pt, or 619 pt with notes.
							var currentVertPosition = writer.GetVerticalPosition(true);
							var width = document.PageSize.Width - 2 * style.Margin;
							var height = currentVertPosition - style.MarginBottom - verticalChunkPadding; // Avoid being stuck to the table above
							if (helpers.Any())
							{
								height -= 40;
							}
							var img = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, testPoint.Assets["Plot"]));
							img.ScaleToFit(width, height);
							Paragraph phrase;
							if (testPoint.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, testPoint.Assets["Data"])))
							{
								phrase = new Paragraph(style.EmbedAndAnnotateImage(img, writer, Path.Combine(assetPath, testPoint.Assets["Data"])));
							} else {
								phrase = new Paragraph(new Chunk(img, 0f, 0f, true) { Font = style.P });
							}
							phrase.SpacingBefore = verticalChunkPadding;
							phrase.Alignment = Element.ALIGN_CENTER;
							document.Add(phrase);
						}
						if (helpers.Any())
						{
							var hints = new Paragraph();
							hints.Add(new Phrase(String.Join(",   ", helpers), style.P));
							hints.Alignment = Element.ALIGN_CENTER;
							document.Add(hints);
						}
					}
					else if ((tpImage = testPoint as Image) != null && File.Exists(Path.Combine(assetPath, tpImage.FileName)))
					{
						document.NewPage();
						// The 3 pt leading keeps the location and comment lines close together.
						var imgParagraph = new Paragraph(3f) { Font = style.P, Alignment = Element.ALIGN_CENTER };
						imgParagraph.Add(style.CreateLocationPhrase(string.Join(", ", testPoint.Tags), testPoint.Location));
						if (!String.IsNullOrWhiteSpace(testPoint.Comment))
						{
							// Five line breaks separate the location phrase from the comment.
							for (var i = 0; i < 5; i++)
							{
								imgParagraph.Add(new Chunk("\n", style.P));
							}
							imgParagraph.Add(style.CreateComment(testPoint.Comment));
						}
						document.Add(imgParagraph);
						var imgChunkPadding = 5f;
						var timeChunkHeight = 8f;
						var dateChunkHeight = 3f;
						var breakChunkHeight = 5f;
						var currentVertPosition = writer.GetVerticalPosition(true);
						var width = document.PageSize.Width - 2 * style.Margin;
						// The caption space is kept free below the image: 5 + 8 + 3 + 5 = 21 pt.
						// Example: position 700 with a 36 pt bottom margin leaves 643 pt for the
						// image.
						var height = currentVertPosition - style.MarginBottom - imgChunkPadding - timeChunkHeight - dateChunkHeight - breakChunkHeight;
						// The image is requested at twice the box size and then scaled down to the
						// box for display.
						var img = Image.GetReduced(Path.Combine(assetPath, tpImage.FileName), (int)width * 2, (int)height * 2);
						img.ScaleToFit(width, height);
						imgParagraph = new Paragraph(dateChunkHeight) { Font = style.P, Alignment = Element.ALIGN_CENTER };
						imgParagraph.SpacingBefore = imgChunkPadding;
						imgParagraph.Add(new Chunk(img, 0f, 0f, true) { Font = style.P });
#pragma warning disable CS0618 // Type or member is obsolete
                        imgParagraph.Add(new Chunk("\n", style.P));
                        imgParagraph.Add(new Chunk("\n", style.P));
                        imgParagraph.Add(new Chunk("\n", style.P));
#pragma warning restore CS0618 // Type or member is obsolete
                        // The timestamp is set in the style's base font at 8 pt, with the 3 pt
                        // leading.
                        imgParagraph.Add(new Phrase(dateChunkHeight, sf.FormatDateTime(testPoint.Time, " "), new Font(style.BaseFont, timeChunkHeight)));
						document.Add(imgParagraph);
					}
					else if (testPoint is Plot tpPlot && tpPlot.Assets.ContainsKey("Plot") && File.Exists(Path.Combine(assetPath, tpPlot.Assets["Plot"])))
					{
						document.NewPage();
						if (!String.IsNullOrWhiteSpace(testPoint.Comment))
						{
							document.Add(style.CreateComment(testPoint.Comment));
						}
						var chunkPadding = 5f;
						var timeChunkHeight = 8f;
						var dateChunkHeight = 3f;
						var breakChunkHeight = 5f;
						var currentVertPosition = writer.GetVerticalPosition(true);
						var width = document.PageSize.Width - 2 * style.Margin;
						var height = currentVertPosition - style.MarginBottom - chunkPadding - timeChunkHeight - dateChunkHeight - breakChunkHeight;
						var img = iTextSharp.text.Image.GetInstance(Path.Combine(assetPath, tpPlot.Assets["Plot"]));
						img.ScaleToFit(width, height);
						var imgParagraph = new Paragraph(dateChunkHeight) { Font = style.P, Alignment = Element.ALIGN_CENTER };
						imgParagraph.SpacingBefore = chunkPadding;
						if (testPoint.Assets.ContainsKey("Data") && File.Exists(Path.Combine(assetPath, testPoint.Assets["Data"])))
						{
							imgParagraph.Add(style.EmbedAndAnnotateImage(img, writer, Path.Combine(assetPath, testPoint.Assets["Data"])));
						} else {
							imgParagraph.Add(new Chunk(img, 0f, 0f, true) { Font = style.P });
						}
#pragma warning disable CS0618 // Type or member is obsolete
                        imgParagraph.Add(new Chunk("\n", style.P));
                        imgParagraph.Add(new Chunk("\n", style.P));
                        imgParagraph.Add(new Chunk("\n", style.P));
#pragma warning restore CS0618 // Type or member is obsolete
                        imgParagraph.Add(new Phrase(dateChunkHeight, sf.FormatDateTime(testPoint.Time, " "), new Font(style.BaseFont, timeChunkHeight)));
						document.Add(imgParagraph);
					}
				}
			}
		}

		protected static bool StateHasBand(State state)
		{
			// True for any band that is not null, empty or whitespace.
			return !String.IsNullOrWhiteSpace(state.Band);
		}

		protected static bool LimitsHaveNames(State state)
		{
			// True when at least one limit has a name that is not blank.
			return state.Limits.Find(limit => !String.IsNullOrWhiteSpace(limit.Name)) != null;
		}

		protected static bool ShowCalibrated(Bundle bundle, State state, Test test)
		{
			// DTF tests show calibration only when the model of the device for their first device
			// id starts with "iVA". First() throws if DeviceIds is empty. RL, Tx and cable loss
			// always show it, and every other type never does.
			switch (state.TestType)
			{
				case TestType.DTF:
					return bundle.FindDevice(test.DeviceIds.First()).Item1.Model.StartsWith("iVA");
				case TestType.RL:
				case TestType.Tx:
				case TestType.CableLoss:
					return true;
				default:
					return false;
			}
		}

		protected static bool IsTimeMode(State state)
		{
			// Time mode means the first Rx range starts and ends at the same frequency. With no
			// ranges the result is false.
			var rxRange = state.Rx_kHz.FirstOrDefault();
			return rxRange != null && rxRange.Start == rxRange.End;
		}
	}
}
