/*
 * Renders a report model into a PDF file in two passes. First the body is laid out into an
 * in-memory document: title, company, site table, remarks, and for each test a parameters table
 * and a results table. That document is then read back, and every page is stamped with a logo,
 * page numbers, a footer rule and an instrument table. The second pass is needed because the total
 * page count is only known once the body is closed. Small helpers pick how many return-loss
 * columns a test needs, load embedded images and format PIM values in dBm or dBc.
 */
using System;
using System.Globalization;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using NodaTime;

namespace Gardezo.Report.Original
{
	/// <summary>
	/// All members are static and keep no state between calls.
	/// </summary>
	public class ReportPDFGenerator
	{
		/// <summary>
		/// Returns 2 when the first result has both RL values, 1 when it has only RL1, and 0
		/// otherwise, including when there are no results. Only the first result is checked, so it
		/// fixes the RL columns for the whole results table. A first result with RL2 but no RL1
		/// gives 0.
		/// </summary>
		private static int GetRLCount(Test test)
		{
			if (test.Results != null && test.Results.Count > 0)
			{
				Result result = test.Results[0];
				if (result.RL1_dB != null)
				{
					if (result.RL2_dB != null)
					{
						return 2;
					}
				}
				if (result.RL1_dB != null)
				{
					return 1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Loads an image embedded as a manifest resource in this class's assembly, adding a fixed
		/// namespace prefix to the given name. The stream is disposed as soon as GetInstance
		/// returns.
		/// </summary>
		public static iTextSharp.text.Image GetImage(string name)
		{
			string resourceName = "Mirotix.Shared.Resources." + name;
			using (Stream imageStream = typeof(ReportPDFGenerator).Assembly.GetManifestResourceStream(resourceName))
			{
				return iTextSharp.text.Image.GetInstance(imageStream);
			}
		}

		private static string FormatPIM(int decimalPlaces, string pimUnits, double pim_dBm, double p1_dBm, double p2_dBm, bool tx1Enabled, bool tx2Enabled)
		{
			// Uses dBm whenever either tone is disabled, because the dBc conversion takes both
			// tone powers. For example, decimalPlaces 1 with -110.26 in dBm gives the format
			// "{0:N1} {1}" and the text "-110.3 dBm". The number is formatted in the current
			// thread culture.
			bool units_dBm = "dBm".Equals(pimUnits) || !tx1Enabled || !tx2Enabled;
			return string.Format("{0:N" + decimalPlaces.ToString() + "} {1}", (units_dBm) ? pim_dBm : PimUnitConverter.ToDBc(pim_dBm, p1_dBm, p2_dBm), (units_dBm) ? "dBm" : "dBc");
		}

		private static string FormatDistance(int decimalPlaces, string distanceUnits, double distance)
		{
			// For example, decimalPlaces 2, distance 1234.5 and units "m" give "1,234.50 m" under
			// an English culture, because N adds group separators.
			return string.Format("{0} {1}",
                distance.ToString("N" + decimalPlaces), distanceUnits);
		}

		/// <summary>
		/// Writes the report to reportPath, creating or overwriting it. pimUnits must be exactly
		/// "dBm" or "dBc". decimalPlaces sets the N-format precision of RL, threshold and PIM
		/// values. culture picks the fonts and date formatting, and timeZoneString is a tz database
		/// ID.
		/// </summary>
		public static void GeneratePDF(ReportModel reportModel, string reportPath, string pimUnits, int decimalPlaces, CultureInfo culture, string timeZoneString)
		{
			DateTimeZone timeZone;
            try
            {
                // Any lookup failure, such as an unknown or null ID, falls back to UTC rather than
                // stopping the report.
                timeZone = DateTimeZoneProviders.Tzdb[timeZoneString];
            }
            catch
            {
                timeZone = DateTimeZone.Utc;
            }

            // The check is case-sensitive and runs before any file is opened, so bad units leave
            // no partial report.
            if (!"dBm".Equals(pimUnits) && !"dBc".Equals(pimUnits))
            {
				throw new ArgumentException(string.Format("pimUnits must be either 'dBm' or 'dBc', not '{0}'", pimUnits), "pimUnits");
			}

			// The Fonts folder is taken as a sibling of the system folder; for example,
			// C:\Windows\System32 gives C:\Windows\Fonts.
			string fontsPath = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName, "Fonts");

			// Create fonts
			BaseFont baseFontBody;
			Font fontTitle;
			Font fontHeader;
			Font fontBody;
			Font fontLight;
			Font fontLine;
			Font fontLineDark;
			Font fontMain;
			Font fontTable;
			Font fontMicro;
			// Chinese cultures get a separate font file with unstyled faces; other cultures use
			// bold and italic variants. IDENTITY_H with embedding lets any Unicode text render.
			// baseFontBody is reused later for the stamped footer text.
			if (culture.TwoLetterISOLanguageName == "zh")
			{
				baseFontBody = BaseFont.CreateFont(Path.Combine(fontsPath, "msyh.ttf"), BaseFont.IDENTITY_H, true);
				fontTitle = new Font(baseFontBody, 22);
				fontHeader = new Font(baseFontBody, 18);
				fontBody = new Font(baseFontBody, 12);
				fontLight = new Font(baseFontBody, 14);
				fontLine = new Font(baseFontBody, 14, Font.NORMAL, new iTextSharp.text.BaseColor(164, 165, 167));
				fontLineDark = new Font(baseFontBody, 22, Font.NORMAL, new iTextSharp.text.BaseColor(164, 165, 167));
				fontMain = new Font(baseFontBody, 12);
				fontTable = new Font(baseFontBody, 12);
				fontMicro = new Font(baseFontBody, 8);
			}
			else
			{
				baseFontBody = BaseFont.CreateFont(Path.Combine(fontsPath, "CALIBRI.TTF"), BaseFont.IDENTITY_H, true);
				fontTitle = new Font(baseFontBody, 22, Font.BOLD);
				fontHeader = new Font(baseFontBody, 18, Font.ITALIC);
				fontBody = new Font(baseFontBody, 12, Font.ITALIC);
				fontLight = new Font(baseFontBody, 14, Font.BOLD, iTextSharp.text.BaseColor.Black);
				fontLine = new Font(baseFontBody, 14, Font.BOLD, new iTextSharp.text.BaseColor(164, 165, 167));
				fontLineDark = new Font(baseFontBody, 22, Font.BOLD, new iTextSharp.text.BaseColor(164, 165, 167));
				fontMain = new Font(baseFontBody, 12, Font.BOLD);
				fontTable = new Font(baseFontBody, 12);
				fontMicro = new Font(baseFontBody, 8);
			}

			// Create new document with margins leaving room for the header and footer added later
			Document document = new Document(PageSize.A4, 10, 10, 80, 100);
			// Top and bottom margins of 80 pt and 100 pt keep the body clear of the stamped logo,
			// which sits 20 to 61 pt below the top edge. They also keep it clear of the footer,
			// drawn from 100 pt above the bottom edge downward.
			MemoryStream output = new MemoryStream();
			PdfWriter writer = PdfWriter.GetInstance(document, output);
			document.Open();

			// Add title
			Paragraph p = new Paragraph(new Phrase(Strings.T("Report_Title"), fontTitle));
			p.Alignment = Element.ALIGN_CENTER;
			document.Add(p);

			// Add company name
			if (!string.IsNullOrEmpty(reportModel.Company))
			{
				p = new Paragraph(new Phrase(reportModel.Company, fontHeader));
				p.Alignment = Element.ALIGN_CENTER;
				document.Add(p);
			}

			// Site details
			Paragraph paraLines = new Paragraph(new Phrase("| ", fontLine));
			Paragraph paraHeader = new Paragraph(new Phrase(Strings.T("Report_SiteDetails").ToUpper(), fontLight));
			paraLines.Add(paraHeader);
			paraLines.IndentationLeft = 54;
			paraLines.Alignment = Element.ALIGN_LEFT;
			paraLines.SpacingBefore = 20f;
			// The negative spacing pulls the next paragraph up by 26 pt. That paragraph is a rule
			// of underscores in the larger grey font, and the pull makes it underline this
			// heading. The same pattern repeats for each section heading below.
			paraLines.SpacingAfter = -26f;
			document.Add(paraLines);
			Paragraph paraLinesHead = new Paragraph(new Phrase("___________________________________________", fontLineDark));
			paraLinesHead.IndentationLeft = 54;
			paraLinesHead.SpacingAfter = 10f;
			paraLinesHead.Alignment = Element.ALIGN_LEFT;
			document.Add(paraLinesHead);

			// Sector and Feeder columns appear together when either one is non-empty. The ??
			// fallbacks below replace only null, so an empty value prints as an empty cell.
			bool showSectorFeeder = (!string.IsNullOrEmpty(reportModel.Sector)) || (!string.IsNullOrEmpty(reportModel.Feeder));

			PdfPTable tableSite;
			if (showSectorFeeder)
			{
				// PdfPTable fills cells left to right and wraps by column count. The header and
				// value cells below must therefore add exactly 4 or 2 cells per row, in matching
				// order.
				tableSite = new PdfPTable(new float[] { 40, 40, 40, 40 });
			}
			else
			{
				tableSite = new PdfPTable(new float[] { 40, 40 });
			}
			tableSite.DefaultCell.Padding = 2;
			tableSite.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
			tableSite.DefaultCell.BorderWidth = 1;
			tableSite.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;

			// Add column headers
			tableSite.AddCell(new Phrase(Strings.T("Site"), fontMain));
            if (showSectorFeeder)
            {
                tableSite.AddCell(new Phrase(Strings.T("Sector"), fontMain));
                tableSite.AddCell(new Phrase(Strings.T("Feeder"), fontMain));
            }
            tableSite.AddCell(new Phrase(Strings.T("Operator"), fontMain));

			// Add table contents
			tableSite.AddCell(new Phrase(string.Format("{0}", reportModel.Site ?? Strings.T("Report_SiteNotSet")), fontTable));
            if (showSectorFeeder)
            {
                tableSite.AddCell(new Phrase(string.Format("{0}", reportModel.Sector ?? Strings.T("Report_SectorNotSet")), fontTable));
                tableSite.AddCell(new Phrase(string.Format("{0}", reportModel.Feeder ?? Strings.T("Report_FeederNotSet")), fontTable));
            }
			tableSite.AddCell(new Phrase(string.Format("{0}", reportModel.Operator ?? Strings.T("Report_OperatorNotSet")), fontTable));

			document.Add(tableSite);

			if (!string.IsNullOrEmpty(reportModel.Remarks))
			{
				// Add remarks
				p = new Paragraph(new Phrase(string.Format("{0}: {1}", Strings.T("Remarks"), reportModel.Remarks), fontBody));
				p.IndentationLeft = 54;
				p.SpacingBefore = 5f;
				p.Alignment = Element.ALIGN_LEFT;
				document.Add(p);
			}

			// Add test data
			if (reportModel.Tests != null)
			{
				foreach (Test test in reportModel.Tests)
				{
					// Each test adds, in order, a parameters heading and table, then a results
					// heading and table.
					int rlCount = GetRLCount(test);

					// Add test parameters
					paraLines = new Paragraph(new Phrase("| ", fontLine));
					paraHeader = new Paragraph(new Phrase(Strings.T("Report_TestParameters").ToUpper(), fontLight));
					paraLines.Add(paraHeader);
					paraLines.IndentationLeft = 54;
					paraLines.Alignment = Element.ALIGN_LEFT;
					paraLines.SpacingBefore = 20f;
					paraLines.SpacingAfter = -26f;
					document.Add(paraLines);
					paraLinesHead = new Paragraph(new Phrase("___________________________________________", fontLineDark));
					paraLinesHead.IndentationLeft = 54;
					paraLinesHead.SpacingAfter = 10f;
					paraLinesHead.Alignment = Element.ALIGN_LEFT;
					document.Add(paraLinesHead);

                    PdfPTable tableParams;
					// A threshold adds a fourth column; its header and value are added under the
					// same condition.
					if (test.RLThreshold_dB != null)
					{
						tableParams = new PdfPTable(new float[] { 30, 30, 30, 30 });
					}
					else
					{
						tableParams = new PdfPTable(new float[] { 30, 30, 30 });
					}
					tableParams.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
					tableParams.DefaultCell.Padding = 2;
					tableParams.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
					tableParams.DefaultCell.BorderWidth = 1;

					// Add table headers
					tableParams.AddCell(new Phrase(Strings.T("Tone1Frequency"), fontMain));
					tableParams.AddCell(new Phrase(Strings.T("Tone2Frequency"), fontMain));
					// The translated text is itself a format string, with {0} filled from
					// test.Product.
					tableParams.AddCell(new Phrase(string.Format(Strings.T("IMFrequency"), test.Product), fontMain));
					if (test.RLThreshold_dB != null)
					{
						tableParams.AddCell(new Phrase(Strings.T("RLThreshold"), fontMain));
					}

					// Add table values
					tableParams.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.Tx1Frequency_kHz / 1000d), fontTable));
					tableParams.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.Tx2Frequency_kHz / 1000d), fontTable));
					tableParams.AddCell(new Phrase(string.Format("{0:0.0} MHz", test.RxFrequency_kHz / 1000d), fontTable));
					if (test.RLThreshold_dB != null)
					{
						tableParams.AddCell(new Phrase(test.RLThreshold_dB.Value.ToString("N" + decimalPlaces), fontTable));
					}
					document.Add(tableParams);

					// Add test results
					paraLines = new Paragraph(new Phrase("| ", fontLine));
					paraHeader = new Paragraph(new Phrase(Strings.T("Report_TestResults").ToUpper(), fontLight));
					paraLines.Add(paraHeader);
					paraLines.IndentationLeft = 54;
					paraLines.Alignment = Element.ALIGN_LEFT;
					paraLines.SpacingBefore = 20f;
					paraLines.SpacingAfter = -26f;
					document.Add(paraLines);
					paraLinesHead = new Paragraph(new Phrase("___________________________________________", fontLineDark));
					paraLinesHead.IndentationLeft = 54;
					paraLinesHead.SpacingAfter = 10f;
					paraLinesHead.Alignment = Element.ALIGN_LEFT;
					document.Add(paraLinesHead);

                    PdfPTable table;
					// The width arrays give 9, 8 or 7 columns for two, one or no RL values. This
					// matches the 7 + rlCount header cells and per-row cells added below.
					if (rlCount == 2)
					{
						table = new PdfPTable(new float[] { 20, 20, 18, 18, 18, 20, 20, 20, 14 });
					}
					else if (rlCount == 1)
					{
						table = new PdfPTable(new float[] { 20, 20, 18, 18, 20, 20, 20, 14 });
					}
					else
					{
						table = new PdfPTable(new float[] { 30, 20, 18, 20, 20, 20, 14 });
					}
					table.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
					table.DefaultCell.Padding = 2;
					table.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
					table.DefaultCell.BorderWidth = 1;

					// Add headers
					table.AddCell(new Phrase(Strings.T("TestPoint"), fontMain));
					table.AddCell(new Phrase(Strings.T("Time"), fontMain));
					table.AddCell(new Phrase(string.Format("{0}\n{1}", Strings.T("P1"), Strings.T("P2")), fontMain));
					if (rlCount == 2)
					{
						table.AddCell(new Phrase(Strings.T("RL1"), fontMain));
						table.AddCell(new Phrase(Strings.T("RL2"), fontMain));
					}
					else if (rlCount == 1)
					{
						table.AddCell(new Phrase(Strings.T("RL"), fontMain));
					}
					table.AddCell(new Phrase(Strings.T("PIMThreshold"), fontMain));
					table.AddCell(new Phrase(Strings.T("PIM"), fontMain));
					table.AddCell(new Phrase(Strings.T("PeakPIM"), fontMain));
					table.AddCell(new Phrase(Strings.T("Result"), fontMain));

					foreach (Result result in test.Results)
					{
						// The first cell lists the tags joined by spaces. When a location exists,
						// its coordinates follow on two lines in the micro font and act as a map
						// link.
						Phrase locationPhrase = new Phrase(string.Join(" ", result.Tags), fontTable);
                        if (result.Location != null)
                        {
                            Chunk locationChunk = new Chunk(string.Format("\n{0}\n{1}", result.Location.Latitude, result.Location.Longitude), fontMicro);
                            // The link is built with InvariantCulture so the query always uses '.'
                            // as the decimal point; the visible coordinates use the current
                            // culture. %2C is an encoded comma.
                            locationChunk.SetAction(new PdfAction(string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0}%2C{1}", result.Location.Latitude, result.Location.Longitude)));
                            locationPhrase.Add(locationChunk);
                        }
						table.AddCell(locationPhrase);
						// FromDateTimeUtc needs a UTC DateTime, which Result.Time provides by
						// converting on assignment. The time is shown in the chosen zone, with
						// date and time on two lines.
						string timeStr = NodaTime.Instant.FromDateTimeUtc(result.Time)
								.InZone(timeZone).ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);
						table.AddCell(new Phrase(timeStr, fontTable));
						// A disabled tone shows "---" in place of its measured power.
						table.AddCell(new Phrase(string.Format("{0} dBm\n{1} dBm", (result.Tx1Enabled) ? result.P1_dBm.ToString("0.0") : "---", (result.Tx2Enabled) ? result.P2_dBm.ToString("0.0") : "---"), fontTable));
						if (rlCount == 2)
						{
							// With decimalPlaces 2, an RL of 15.678 prints as "15.68 dB".
							table.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces.ToString() + "} dB", result.RL1_dB), fontTable));
							table.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces.ToString() + "} dB", result.RL2_dB), fontTable));
						}
						else if (rlCount == 1)
						{
							table.AddCell(new Phrase(string.Format("{0:N" + decimalPlaces.ToString() + "} dB", result.RL1_dB), fontTable));
						}
						// The test's threshold is converted with each result's own setpoints, so
						// in dBc it can differ from row to row.
						table.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, test.PIMThreshold_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), fontTable));
						table.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, result.PIM_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), fontTable));
						table.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, result.PIMPeak_dBm, result.P1Setpoint_dBm, result.P2Setpoint_dBm, result.Tx1Enabled, result.Tx2Enabled), fontTable));
						if (result.Pass)
						{
							table.AddCell(new Phrase(Strings.T("Pass"), fontTable));
						}
						else
						{
							table.AddCell(new Phrase(Strings.T("Fail"), fontTable));
						}
					}

					document.Add(table);
				}
			}

			// Closing ends the layout in the MemoryStream; the page count read back below depends
			// on it.
			document.Close();

			// Read the generated document back and stamp it into the report file
			PdfReader reader = new PdfReader(output.ToArray());
			// FileMode.Create overwrites any existing file at reportPath.
			PdfStamper stamper = new PdfStamper(reader, new FileStream(reportPath, FileMode.Create, FileAccess.Write));

			// Loop over all pages and append headers to them
			for (int pageNumber = 1; pageNumber <= reader.NumberOfPages; pageNumber++)
			{
				PdfContentByte content = stamper.GetOverContent(pageNumber);

				// Add logo
				Image image = GetImage("gardezo_hires_logo.png");
				image.ScaleAbsolute(150f, 41f);
				// The image is scaled to 150 x 41 pt and placed 60 pt from the right and 20 pt
				// from the top. On A4 (595 x 842 pt), its lower-left corner lands at x 385, y 781.
				image.SetAbsolutePosition(PageSize.A4.Width - image.ScaledWidth - 60f, PageSize.A4.Height - 20f - image.ScaledHeight);
				content.AddImage(image);

				// Add page numbers
				content.BeginText();
				content.SetColorFill(new iTextSharp.text.BaseColor(0, 0, 0));
				content.SetFontAndSize(baseFontBody, 8);
				// The page label starts 30 pt left of the page middle, 85 pt above the bottom
				// edge.
				content.SetTextMatrix(reader.GetPageSize(pageNumber).Width / 2f - 30f, 85f);
				// The translated text takes {0} as the page number and {1} as the total pages; for
				// example, the second page of three gets 2 and 3.
				content.ShowText(string.Format(Strings.T("Report_PageNumber"), pageNumber, reader.NumberOfPages));
				content.SetColorFill(new iTextSharp.text.BaseColor(66, 166, 42));
				content.SetFontAndSize(baseFontBody, 11);
				content.SetTextMatrix(reader.GetPageSize(pageNumber).Width - 135f, 85f);
				content.ShowText("www.gardezo.example");
				content.SetFontAndSize(baseFontBody, 22);
				content.SetTextMatrix(30, 100);
				// A row of underscores at 22 pt, drawn at y 100 on the bottom margin, serves as
				// the footer rule.
				content.ShowText("________________________________________________");
				content.EndText();

				// The relative widths sum to 450, the same as TotalWidth, so each column gets
				// exactly its listed width in points. WriteSelectedRows requires TotalWidth to be
				// set.
				PdfPTable tableInst = new PdfPTable(new float[] { 90, 90, 160, 110 });
				tableInst.TotalWidth = 450f;
				tableInst.DefaultCell.Padding = 2;
				tableInst.DefaultCell.BorderColor = new iTextSharp.text.BaseColor(164, 165, 167);
				tableInst.DefaultCell.BorderWidth = 1;
				tableInst.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
				tableInst.AddCell(new Phrase(Strings.T("Report_Model"), fontMain));
				tableInst.AddCell(new Phrase(Strings.T("SerialNumber"), fontMain));
				tableInst.AddCell(new Phrase(Strings.T("CalibrationDue"), fontMain));
				tableInst.AddCell(new Phrase(Strings.T("SoftwareFirmwareVersions"), fontMain));
				tableInst.AddCell(new Phrase(reportModel.InstrumentName, fontTable));
				tableInst.AddCell(new Phrase(reportModel.SerialNumber, fontTable));
				tableInst.AddCell(new Phrase(reportModel.CalibrationDueDate, fontTable));
				if (!string.IsNullOrEmpty(reportModel.FirmwareVersion))
				{
					// Versions are joined as "software/firmware" when a firmware version exists;
					// otherwise only the software version is shown.
					tableInst.AddCell(new Phrase(reportModel.SoftwareVersion + '/' + reportModel.FirmwareVersion, fontTable));
				}
				else
				{
					tableInst.AddCell(new Phrase(reportModel.SoftwareVersion, fontTable));
				}

				content.SetColorFill(new iTextSharp.text.BaseColor(0, 0, 0));
				content.SetFontAndSize(baseFontBody, 12);
				// Writes rows 0 and 1 (labels and values) with the table's top-left corner at x
				// 80, y 75, so the table extends down inside the bottom margin.
				tableInst.WriteSelectedRows(0, 2, 80f, 75f, content);
			}

			// Closing the stamper writes the stamped pages to the report file.
			stamper.Close();
		}
	}
}
