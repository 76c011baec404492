/*
 * Builds a PDF test report with iTextSharp from one report, or from every report in a bundle, and
 * writes it to a file path. GeneratePDF lays out each report in a single pass into an in-memory
 * document. It adds report details, then per-device sections in which consecutive compatible items
 * share one settings table and one results table. It then reopens the finished bytes with a
 * stamper and draws logos, page numbers and a footer on every page. The stamping happens second
 * because "page X of Y" needs the total page count, which is only known once the document is
 * closed. FormatPIM, FormatDistance and GetItemType are the helpers the layout calls for each
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NodaTime;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Strings = Gardezo.Report.Strings;
using DateTimeUtil = Gardezo.Report.DateTimeUtil;
using PIMUnitConverter = Gardezo.Platform.Pim.PimUnitConverter;

namespace Mirotix.Shared.Report.Version1
{
    using Gardezo.Report.Version1;


    /// <summary>
    /// Static-only generator with no instance state; every setting reaches GeneratePDF through its
    /// parameters, and the sizing constants below are the only class-level values.
    /// </summary>
    public class ReportPDFGenerator
    {

        /// <summary>
        /// Height limit, in PDF points, that each embedded plot or image is scaled to fit within.
        /// It is also the base for the pixel height that large files are resized to.
        /// </summary>
        private static int IMAGE_MAX_HEIGHT_PX = 400;
        /// <summary>
        /// File size in bytes from which an image is decoded, resized and re-encoded as JPEG before
        /// embedding. Files below 400000 bytes are embedded as they are.
        /// </summary>
        private static int IMAGE_MIN_FILE_SIZE_FOR_REDUCTION_B = 400000 /* 400kB */;
        /// <summary>
        /// JPEG quality passed to the encoder when a large image is re-encoded.
        /// </summary>
        private static int IMAGE_JPEG_QUALITY = 90;
        /// <summary>
        /// Factor applied to the target width and height before resizing, so a reduced image keeps
        /// twice as many pixels as the points it occupies. For a 295-point-wide cell this gives 590
        /// pixels wide and 800 pixels high.
        /// </summary>
        private static int IMAGE_RESOLUTION_MULTIPLIER = 2;

        /// <summary>
        /// Loads an image embedded in this assembly under the "Mirotix.Shared.Report.Resources."
        /// prefix. The stream is disposed as soon as iTextSharp has built the image.
        /// </summary>
        public static iTextSharp.text.Image GetImage(string name)
        {
            // The resource name is the fixed prefix plus the caller's name, so "x.png" resolves to
            // "Mirotix.Shared.Report.Resources.x.png" in this assembly.
            String resourceName = "Mirotix.Shared.Report.Resources." + name;
            var assembly = typeof(ReportPDFGenerator).Assembly;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                return iTextSharp.text.Image.GetInstance(stream);
            }
        }
        /// <summary>
        /// Formats one PIM value with a fixed number of decimals. It shows absolute dBm unless dBc
        /// was requested and both tones are enabled, because the dBc conversion is given both power
        /// setpoints.
        /// </summary>
        private static string FormatPIM(int decimalPlaces, string pimUnits, double pim_dBm, double p1_dBm, double p2_dBm, bool tx1Enabled, bool tx2Enabled)
        {
            // dBm is forced whenever either transmitter is disabled, even if pimUnits is "dBc", so
            // a single-tone measurement never goes through the two-power conversion.
            bool showdBm = "dBm".Equals(pimUnits) || !tx1Enabled || !tx2Enabled;

            // The format string is assembled at run time. With decimalPlaces 1 it becomes "{0:N1}
            // {1}", so -121.37 with dBm units prints as "-121.4 dBm" using the current culture's
            // separators.
            return string.Format("{0:N" + decimalPlaces + "} {1}",
                showdBm ? pim_dBm : PIMUnitConverter.ToDBc(pim_dBm, p1_dBm, p2_dBm),
                showdBm ? "dBm" : "dBc");
        }

        /// <summary>
        /// Formats a distance as the value with the given number of decimals followed by the unit
        /// text. With 2 decimals and units "m", 12.345 becomes "12.35 m". Here the current
        /// culture's group separators are used, unlike the MHz values in GeneratePDF.
        /// </summary>
        private static string FormatDistance(int decimalPlaces, string distanceUnits, double distance)
        {
            return string.Format("{0} {1}", distance.ToString("N" + decimalPlaces), distanceUnits);
        }

        /// <summary>
        /// Maps a report item to the layout category that drives how its row is drawn. The type
        /// check is an exact match, so subclasses of TestPoint or PlotImage fall through to Image.
        /// </summary>
        public static ItemType GetItemType(AbstractReportItem item)
        {
            Type type = item.GetType();
            if (type == typeof(TestPoint))
            {
                return ItemType.TestPoint;
            }
            else if (type == typeof(PlotImage))
            {
                // A PlotImage whose Mode is not one of these four strings, or is null, leaves the
                // switch and is treated as a plain Image.
                switch ((item as PlotImage).Mode)
                {
                    case "Time":
                        return ItemType.TimePlot;
                    case "Rx":
                        return ItemType.RxPlot;
                    case "PIM":
                        return ItemType.SweptPimPlot;
                    case "DTP":
                        return ItemType.RtfPlot;
                }
            }
            return ItemType.Image;
        }

        /// <summary>
        /// Layout categories for report items. Only TestPoint gets measurement cells; every other
        /// value is drawn as an image, and SweptPimPlot and RtfPlot also get a caption line.
        /// </summary>
        public enum ItemType
        {
            TestPoint,
            TimePlot,
            RxPlot,
            SweptPimPlot,
            RtfPlot,
            Image
        }

        /// <summary>
        /// Writes the PDF to reportPath. A null report means every report in the bundle is printed,
        /// one after another, each starting on a new page. The production flag switches to the
        /// production-test layout: a production title, a device-under-test table, a per-device
        /// summary with pass/fail, and step-based result rows. decimalPlaces controls every MHz,
        /// dBm and dB figure. timeZoneString and culture control how dates are shown.
        /// </summary>
        public static void GeneratePDF(ReportBundle bundle, Report report, string reportPath, string pimUnits, string distanceUnits, int decimalPlaces, CultureInfo culture, string timeZoneString, bool production = false)
        {
            DateTimeZone timeZone;
            // Any failure to resolve the zone ID, including an empty or unknown string, silently
            // falls back to UTC rather than aborting the report.
            try
            {
                timeZone = DateTimeUtil.GetTimeZoneFromID(timeZoneString);
            }
            catch
            {
                timeZone = DateTimeZone.Utc;
            }

            // Only the exact, case-sensitive strings "dBm" and "dBc" are accepted. The check comes
            // after the zone lookup but before any file or font is touched.
            if (!"dBm".Equals(pimUnits) && !"dBc".Equals(pimUnits))
            {
                throw new ArgumentException(string.Format("pimUnits must be either 'dBm' or 'dBc', not '{0}'", pimUnits), "pimUnits");
            }

            // Shared number format for frequencies, powers and return loss. With decimalPlaces 2
            // this is "N2".
            String numberFormat = "N" + decimalPlaces;
            // A fresh NumberFormatInfo is culture-invariant, and clearing the group separator
            // stops thousands grouping. As a result, 1800500 kHz divided by 1000 with "N1" prints
            // as "1800.5" rather than "1,800.5", and the decimal point is always '.' regardless of
            // culture.
            NumberFormatInfo noCommaNumbers = new NumberFormatInfo();
            noCommaNumbers.NumberGroupSeparator = "";

            BaseFont bf;
            Font font_title, font_contractor, font_heading, font_text1, font_text2, font_subheading, font_subheading_highlight, font_partheading, font_partheading_highlight, font_smalltext1, font_passfail;
            iTextSharp.text.BaseColor highlight = new iTextSharp.text.BaseColor(164, 165, 167);

            // The fonts folder is taken as a sibling of the system folder, i.e. the parent of the
            // system directory plus "Fonts". Font loading fails if the font file is not present
            // there.
            string fontPath = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName, "Fonts");
            // The "zh-CHS" culture uses a different font file and mostly plain weights. Every
            // other culture uses one font with bold and italic variants. Both branches embed the
            // font with Identity-H encoding so any Unicode text can be rendered.
            if (culture.Name == "zh-CHS") {
                bf = BaseFont.CreateFont(Path.Combine(fontPath, "msyh.ttf"), BaseFont.IDENTITY_H, true);
                font_title = new Font(bf, 22);
                font_contractor = new Font(bf, 14);
                font_heading = new Font(bf, 12);
                font_text1 = new Font(bf, 12);
                font_text2 = new Font(bf, 14);
                font_subheading = new Font(bf, 14, Font.NORMAL, highlight);
                font_subheading_highlight = new Font(bf, 22, Font.NORMAL, highlight);
                font_partheading = new Font(bf, 12);
                font_partheading_highlight = new Font(bf, 12);
                font_smalltext1 = new Font(bf, 8);
                font_passfail = new Font(bf, 36, Font.BOLD);
            }
            else {
                bf = BaseFont.CreateFont(Path.Combine(fontPath, "CALIBRI.TTF"), BaseFont.IDENTITY_H, true);
                font_title = new Font(bf, 22, Font.BOLD);
                font_contractor = new Font(bf, 14, Font.ITALIC);
                font_heading = new Font(bf, 12, Font.ITALIC);
                font_text1 = new Font(bf, 12, Font.ITALIC);
                font_text2 = new Font(bf, 14, Font.BOLD, BaseColor.Black);
                font_subheading = new Font(bf, 14, Font.BOLD, highlight);
                font_subheading_highlight = new Font(bf, 22, Font.BOLD, highlight);
                font_partheading = new Font(bf, 12, Font.BOLD);
                font_partheading_highlight = new Font(bf, 12);
                font_smalltext1 = new Font(bf, 8);
                font_passfail = new Font(bf, 36, Font.BOLD);

            }

            // A4 page with 10-point side margins, 80 points at the top and 50 at the bottom. The
            // top and bottom margins leave room for the logos and footer that the stamper draws
            // later.
            Document document = new Document(PageSize.A4, 10, 10, 80, 50);
            // The whole document is written to memory first. It is read back after Close so the
            // stamper can add page furniture once the final page count is known.
            MemoryStream memoryStream = new MemoryStream();
            PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);

            // When report is non-null, only that report is printed and bundle.Reports is not read.
            // The bundle is still used for the logo path and the image directory.
            List<Report> reports = new List<Report>();
            if (report == null)
            {
                reports.AddRange(bundle.Reports);
            }
            else
            {
                reports.Add(report);
            }

            // The document must be open before anything is added, and it stays open for all
            // reports.
            document.Open();

            iTextSharp.text.Image contractorImg = null;

            // Decides whether two items can share one settings table and one results table. They
            // must have the same DeviceDetail, the same mode and identical threshold, band, tone
            // enablement, power setpoints and product. In production mode they must also have
            // identical comments. The frequency fields compared depend on the mode.
            Func<AbstractReportItem, AbstractReportItem, bool> matchItems = (r1, r2) =>
            {
                if (r1.DeviceDetail != r2.DeviceDetail)
                {
                    return false;
                }
                if (production && r1.Comment != r2.Comment)
                {
                    return false;
                }
                State s1 = r1.State;
                State s2 = r2.State;

                // Anything that is not a TestPoint, such as a plot image, is treated as mode
                // "Time" for comparison. Images therefore only join groups whose items compare
                // fixed tone and IM frequencies.
                string mode1 = r1 is TestPoint ? (r1 as TestPoint).Mode : "Time";
                string mode2 = r2 is TestPoint ? (r2 as TestPoint).Mode : "Time";

                // Exact equality is used on doubles here. Setpoints that differ only by rounding
                // therefore start a new group.
                if (mode1 == mode2 && s1.PIMThreshold_dBm == s2.PIMThreshold_dBm && s1.Band == s2.Band && s1.Tx1Enabled == s2.Tx1Enabled
                    && s1.Tx2Enabled == s2.Tx2Enabled && s1.PowerSetpoint1_dBm == s2.PowerSetpoint1_dBm && s1.PowerSetpoint2_dBm == s2.PowerSetpoint2_dBm
                    && s1.Product == s2.Product)
                {
                    // In "Time" mode the fixed Tx1, Tx2 and IM frequencies must all match.
                    if (mode1 == "Time")
                    {
                        return s1.Tx1Frequency_kHz == s2.Tx1Frequency_kHz && s1.Tx2Frequency_kHz == s2.Tx2Frequency_kHz
                        && s1.IMFrequency_kHz == s2.IMFrequency_kHz;
                    }
                    else if (mode2 == "PIM")
                    {
                        // When both modes are "PIM", the Tx1, Tx2 and Rx sweep ranges must be
                        // equal as ranges rather than as single frequencies.
                        return s1.Tx1FrequencyRange_kHz.Equals(s2.Tx1FrequencyRange_kHz) && s1.Tx2FrequencyRange_kHz.Equals(s2.Tx2FrequencyRange_kHz)
                            && s1.RxFrequencyRange_kHz.Equals(s2.RxFrequencyRange_kHz);
                    }
                    else
                    {
                        // Any other shared mode throws. The exception is not caught, so it escapes
                        // GeneratePDF and no file is written.
                        throw new InvalidDataException("Unsupported mode " + mode1);
                    }
                }
                return false;
            };

            // Each report produces a header block, a details table, optional production tables,
            // and then per-device sections. The loop ends with a page break so the next report
            // starts on a fresh page.
            foreach (Report rep in reports)
            {
                if (!string.IsNullOrEmpty(rep.Contractor))
                {
                    Paragraph paragraph = new Paragraph(new Phrase(rep.Contractor, font_contractor));
                    paragraph.Alignment = Element.ALIGN_LEFT;
                    paragraph.IndentationLeft = 54;
                    paragraph.SetLeading(0, 1.1F);
                    // The negative spacing pulls the contractor name upward into the space above
                    // the title.
                    paragraph.SpacingBefore = -15;
                    document.Add(paragraph);
                }
                if (!string.IsNullOrEmpty(rep.ContractorDetails))
                {
                    Paragraph paragraph = new Paragraph(new Phrase(rep.ContractorDetails, font_contractor));
                    paragraph.Alignment = Element.ALIGN_LEFT;
                    paragraph.IndentationLeft = 54;
                    paragraph.SetLeading(0, 1.1F);
                    paragraph.SpacingAfter = 5;
                    document.Add(paragraph);
                }

                // The logo is loaded once, from the first report where the bundle returns a path.
                // The same image is then stamped on every page of every report.
                if (contractorImg == null)
                {
                    string logoPath = bundle.GetContractorLogoPath();
                    if (logoPath != null)
                    {
                        contractorImg = iTextSharp.text.Image.GetInstance(logoPath);
                        Console.WriteLine("Reading logo from file: " + logoPath);
                    }
                }

                var reportTitle = new Paragraph(new Phrase(Strings.T("Report_Title"), font_title));
                if (production)
                {
                    reportTitle = new Paragraph(new Phrase(Strings.T("Report_ProductionTitle"), font_title));
                }
                reportTitle.Alignment = Element.ALIGN_CENTER;
                document.Add(reportTitle);

                // Section headings are built as a grey "| " paragraph holding the upper-cased
                // heading text. The same pattern is repeated for every later section.
                Paragraph subheadingPipe = new Paragraph(new Phrase("| ", font_subheading));
                Paragraph subheadingText = new Paragraph(new Phrase(Strings.T("Report_ReportDetails").ToUpper(), font_text2));
                subheadingPipe.Add(subheadingText);
                subheadingPipe.IndentationLeft = 54;
                subheadingPipe.Alignment = Element.ALIGN_LEFT;
                subheadingPipe.SpacingBefore = 20;
                // The negative spacing after the heading pulls the following underscore line up,
                // so it is drawn beneath the heading text as an underline.
                subheadingPipe.SpacingAfter = -26;
                document.Add(subheadingPipe);

                Paragraph lineUnderSubheading = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                lineUnderSubheading.IndentationLeft = 54;
                lineUnderSubheading.SpacingAfter = 10;
                lineUnderSubheading.Alignment = Element.ALIGN_LEFT;
                document.Add(lineUnderSubheading);

                PdfPTable reporttable0;
                // The column count must match the number of header cells added below. Production
                // always has three columns, and the non-production layout gains a third only when
                // Location is set.
                if (production || rep.Location != null)
                {
                    reporttable0 = new PdfPTable(new float[] { 40F, 40F, 40F });
                }
                else
                {
                    reporttable0 = new PdfPTable(new float[] { 40F, 40F });
                }
                reporttable0.DefaultCell.Padding = 2;
                reporttable0.DefaultCell.BorderColor = highlight;
                reporttable0.DefaultCell.BorderWidth = 1;
                reporttable0.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                reporttable0.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;

                if (production)
                {
                    reporttable0.AddCell(new Phrase(Strings.T("Report_ProductionTest"), font_partheading));
                    reporttable0.AddCell(new Phrase(Strings.T("Operator"), font_partheading));
                    reporttable0.AddCell(new Phrase(Strings.T("Date"), font_partheading));

                    reporttable0.AddCell(new Phrase(string.Format("{0}", rep.ProductionTest ?? ""), font_partheading_highlight));
                    reporttable0.AddCell(new Phrase(string.Format("{0}", rep.Operator ?? Strings.T("Report_OperatorNotSet")), font_partheading_highlight));
                    // rep.Date is read as UTC and shown in the requested zone on two lines. For
                    // example, 2021-03-04 22:30 UTC in a UTC+2 zone prints as "2021-03-05" over
                    // "00:30".
                    Instant instant = Instant.FromDateTimeUtc(rep.Date);
                    ZonedDateTime zoned = instant.InZone(timeZone);
                    string dateTime = zoned.ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);
                    reporttable0.AddCell(new Phrase(dateTime, font_partheading_highlight));
                }
                else
                {
                    reporttable0.AddCell(new Phrase(Strings.T("Site"), font_partheading));
                    reporttable0.AddCell(new Phrase(Strings.T("Operator"), font_partheading));
                    // The Location header and value are added under the same condition used for
                    // the column count, keeping header and value rows aligned.
                    if (rep.Location != null)
                    {
                        reporttable0.AddCell(new Phrase(Strings.T("Location"), font_partheading));
                    }

                    reporttable0.AddCell(new Phrase(string.Format("{0}", rep.Site ?? Strings.T("Report_SiteNotSet")), font_partheading_highlight));
                    reporttable0.AddCell(new Phrase(string.Format("{0}", rep.Operator ?? Strings.T("Report_OperatorNotSet")), font_partheading_highlight));

                    if (rep.Location != null)
                    {
                        reporttable0.AddCell(new Phrase(rep.Location, font_partheading_highlight));
                    }

                }
                document.Add(reporttable0);

                if (!string.IsNullOrEmpty(rep.Description))
                {
                    Paragraph paragraph = new Paragraph(new Phrase(string.Format("{0}: {1}", Strings.T("Description"), rep.Description), font_heading));
                    paragraph.IndentationLeft = 54;
                    paragraph.SpacingBefore = 5;
                    paragraph.Alignment = Element.ALIGN_LEFT;
                    document.Add(paragraph);
                }
                if (!string.IsNullOrEmpty(rep.Comments))
                {
                    Paragraph paragraph = new Paragraph(new Phrase(string.Format("{0}: {1}", Strings.T("Comment"), rep.Comments), font_text1));
                    paragraph.IndentationLeft = 54;
                    paragraph.SpacingBefore = 5;
                    paragraph.Alignment = Element.ALIGN_LEFT;
                    document.Add(paragraph);
                }

                // Only the production layout has a device-under-test table, showing model and
                // serial number with localized "not set" text for null values.
                if (production)
                {
                    Paragraph subheading1Pipe = new Paragraph(new Phrase("| ", font_subheading));
                    Paragraph subheading1Text = new Paragraph(new Phrase(Strings.T("Report_DeviceUnderTest").ToUpper(), font_text2));
                    subheading1Pipe.Add(subheading1Text);
                    subheading1Pipe.IndentationLeft = 54;
                    subheading1Pipe.Alignment = Element.ALIGN_LEFT;
                    subheading1Pipe.SpacingBefore = 20;
                    subheading1Pipe.SpacingAfter = -26;
                    document.Add(subheading1Pipe);


                    Paragraph subheading1LineUnder = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                    subheading1LineUnder.IndentationLeft = 54;
                    subheading1LineUnder.SpacingAfter = 10;
                    subheading1LineUnder.Alignment = Element.ALIGN_LEFT;
                    document.Add(subheading1LineUnder);

                    var reporttable1 = new PdfPTable(new float[] { 40F, 40F });
                    reporttable1.DefaultCell.Padding = 2;
                    reporttable1.DefaultCell.BorderColor = highlight;
                    reporttable1.DefaultCell.BorderWidth = 1;
                    reporttable1.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                    reporttable1.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;

                    reporttable1.AddCell(new Phrase(Strings.T("Model"), font_partheading));
                    reporttable1.AddCell(new Phrase(Strings.T("SerialNumber"), font_partheading));

                    reporttable1.AddCell(new Phrase(string.Format("{0}", rep.DUTModel ?? Strings.T("Report_ModelNotSet")), font_partheading_highlight));
                    reporttable1.AddCell(new Phrase(string.Format("{0}", rep.DUTSerialNumber ?? Strings.T("Report_SerialNumberNotSet")), font_partheading_highlight));

                    document.Add(reporttable1);
                }

                // Items are bucketed by DeviceDetail, and order is kept within each bucket. Each
                // bucket becomes one device section with its own details table and results.
                Dictionary<DeviceDetail, List<AbstractReportItem>> reportItemGroups = new Dictionary<DeviceDetail, List<AbstractReportItem>>();
                foreach (AbstractReportItem reportItem in rep.Items)
                {
                    List<AbstractReportItem> group;
                    if (!reportItemGroups.TryGetValue(reportItem.DeviceDetail, out group))
                    {
                        group = new List<AbstractReportItem>();
                        reportItemGroups.Add(reportItem.DeviceDetail, group);
                    }
                    group.Add(reportItem);
                }

                // Each device section prints its instrument details. In production it then prints
                // a summary page, and finally the settings and results tables for each run of
                // compatible items.
                foreach (KeyValuePair<DeviceDetail, List<AbstractReportItem>> entry in reportItemGroups)
                {
                    DeviceDetail dd = entry.Key;
                    Paragraph subheading2Pipe = new Paragraph(new Phrase("| ", font_subheading));
                    Paragraph subheading2Text = new Paragraph(new Phrase(Strings.T(production ? "Report_InstrumentDetails" : "Report_DeviceDetails").ToUpper(), font_text2));
                    subheading2Pipe.Add(subheading2Text);
                    subheading2Pipe.IndentationLeft = 54;
                    subheading2Pipe.Alignment = Element.ALIGN_LEFT;
                    subheading2Pipe.SpacingBefore = 20;
                    subheading2Pipe.SpacingAfter = -26;
                    document.Add(subheading2Pipe);

                    Paragraph subheading2LineUnder = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                    subheading2LineUnder.IndentationLeft = 54;
                    subheading2LineUnder.SpacingAfter = 10;
                    subheading2LineUnder.Alignment = Element.ALIGN_LEFT;
                    document.Add(subheading2LineUnder);


                    // TotalWidth is set, but width is not locked, so the relative column widths
                    // still govern layout. Production shows two columns (model, serial), while the
                    // normal layout adds calibration due date and software version.
                    var reportTable = new PdfPTable(production ? new float[] { 40F, 40F } : new float[] { 40F, 40F, 40F, 40F });
                    reportTable.TotalWidth = 450f;
                    reportTable.DefaultCell.Padding = 2;
                    reportTable.DefaultCell.BorderColor = highlight;
                    reportTable.DefaultCell.BorderWidth = 1;
                    reportTable.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;


                    reportTable.AddCell(new Phrase(Strings.T("Report_Model"), font_partheading));
                    reportTable.AddCell(new Phrase(Strings.T("SerialNumber"), font_partheading));
                    // The calibration and software columns are added in both the header row and
                    // the value row only when not in production, so each row fills the table
                    // exactly.
                    if (!production)
                    {
                        reportTable.AddCell(new Phrase(Strings.T("CalibrationDue"), font_partheading));
                        reportTable.AddCell(new Phrase(Strings.T("SoftwareVersion"), font_partheading));
                    }

                    reportTable.AddCell(new Phrase(dd.Device.Model, font_partheading_highlight));
                    reportTable.AddCell(new Phrase(dd.Device.SerialNumber, font_partheading_highlight));
                    if (!production)
                    {
                        reportTable.AddCell(new Phrase(dd.CalibrationDueDate, font_partheading_highlight));
                        reportTable.AddCell(new Phrase(dd.SoftwareVersions, font_partheading_highlight));
                    }
                    document.Add(reportTable);

                    // The production summary covers every item on this device: step count, lowest
                    // Tx1 frequency, highest Tx2 frequency, highest setpoint for each tone and the
                    // lowest product order. It also prints an overall verdict and then starts a
                    // new page.
                    if (production)
                    {
                        Paragraph subheading3Pipe = new Paragraph(new Phrase("| ", font_subheading));
                        Paragraph subheading3Text = new Paragraph(new Phrase(Strings.T("Report_TestSummary").ToUpper(), font_text2));
                        subheading3Pipe.Add(subheading3Text);
                        subheading3Pipe.IndentationLeft = 54;
                        subheading3Pipe.Alignment = Element.ALIGN_LEFT;
                        subheading3Pipe.SpacingBefore = 20;
                        subheading3Pipe.SpacingAfter = -26;
                        document.Add(subheading3Pipe);

                        Paragraph subheading3LineUnder = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                        subheading3LineUnder.IndentationLeft = 54;
                        subheading3LineUnder.SpacingAfter = 10;
                        subheading3LineUnder.Alignment = Element.ALIGN_LEFT;
                        document.Add(subheading3LineUnder);

                        // The loop treats every item as a TestPoint and reads Mode, Pass and state
                        // from each one.
                        int testSteps = entry.Value.Count;
                        double? tx1MinFreq = null;
                        double? tx2MaxFreq = null;
                        double? tx1MaxPower = null;
                        double? tx2MaxPower = null;
                        int? productMin = null;
                        bool pass = true;

                        foreach (AbstractReportItem item in entry.Value)
                        {
                            TestPoint pt = item as TestPoint;
                            double f1;
                            double f2;
                            // Fixed-frequency items contribute their single tone frequencies.
                            // Swept items contribute the start of the Tx1 range and the end of the
                            // Tx2 range, the outer edges of the tested span.
                            if ((item as TestPoint).Mode == "Time")
                            {
                                f1 = item.State.Tx1Frequency_kHz;
                                f2 = item.State.Tx2Frequency_kHz;
                            }
                            else
                            {
                                f1 = item.State.Tx1FrequencyRange_kHz.Start;
                                f2 = item.State.Tx2FrequencyRange_kHz.End;
                            }
                            // The null-coalescing seeds each running extreme with the first item's
                            // value. For setpoints 43 then 46 dBm, tx1MaxPower goes 43 and then
                            // 46.
                            tx1MinFreq = Math.Min(tx1MinFreq ?? f1, f1);
                            tx2MaxFreq = Math.Max(tx2MaxFreq ?? f2, f2);
                            double p1 = item.State.PowerSetpoint1_dBm;
                            double p2 = item.State.PowerSetpoint2_dBm;
                            tx1MaxPower = Math.Max(tx1MaxPower ?? p1, p1);
                            tx2MaxPower = Math.Max(tx2MaxPower ?? p2, p2);
                            int product = item.State.Product;
                            productMin = Math.Min(productMin ?? product, product);

                            // One failed step makes the whole device group fail, and nothing sets
                            // it back to true.
                            if (!pt.Pass)
                            {
                                pass = false;
                            }
                        }

                        var reportSummary = new PdfPTable(new float[] { 40F, 40F });
                        reportSummary.DefaultCell.Padding = 2;
                        reportSummary.DefaultCell.BorderColor = highlight;
                        reportSummary.DefaultCell.BorderWidth = 1;
                        reportSummary.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                        reportSummary.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_NumberOfTestSteps"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        reportSummary.AddCell(new Phrase("" + testSteps, font_partheading_highlight));

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_Transmitter1MinimumFrequency_MHz"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        // Frequencies are stored in kHz and shown in MHz with one decimal, so
                        // 935000 kHz prints as "935.0 MHz". These values use the current culture
                        // rather than the comma-free format.
                        reportSummary.AddCell(new Phrase(string.Format("{0:0.0} MHz", tx1MinFreq.Value / 1000), font_partheading_highlight));

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_Transmitter1MaximumPower_dBm"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        reportSummary.AddCell(new Phrase(string.Format("{0:0.0} dBm", tx1MaxPower.Value), font_partheading_highlight));

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_Transmitter2MaximumFrequency_MHz"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        reportSummary.AddCell(new Phrase(string.Format("{0:0.0} MHz", tx2MaxFreq.Value / 1000), font_partheading_highlight));

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_Transmitter2MaximumPower_dBm"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        reportSummary.AddCell(new Phrase(string.Format("{0:0.0} dBm", tx2MaxPower.Value), font_partheading_highlight));

                        reportSummary.AddCell(new PdfPCell(new Phrase(Strings.T("Report_LowestPIMOrder"), font_partheading)) { HorizontalAlignment = Element.ALIGN_LEFT, Padding = 2, BorderColor = highlight, BorderWidth = 1, PaddingBottom = 2, PaddingLeft = 2 });
                        // The ".Value" reads assume at least one item was seen; the device bucket
                        // always has one because it was created when its first item was added.
                        reportSummary.AddCell(new Phrase("" + productMin.Value, font_partheading_highlight));

                        document.Add(reportSummary);

                        // Pass/fail for the report group
                        Paragraph passFail = new Paragraph(new Phrase(Strings.T(pass ? "Pass" : "Fail").ToUpper(), font_passfail));
                        // The large verdict is right-aligned and inset 54 points to match the left
                        // indent used by the other blocks.
                        passFail.Alignment = Element.ALIGN_RIGHT;
                        passFail.IndentationRight = 54;
                        document.Add(passFail);

                        // The page break puts the detailed settings and result tables of a
                        // production run on a new page after the summary.
                        document.NewPage();
                    }

                    // Group compatible test points/images together, they will be displayed in their own table
                    List<List<AbstractReportItem>> compatibleGroups = new List<List<AbstractReportItem>>();
                    {
                        // Builds runs of consecutive compatible items. Each new item is compared
                        // only with the last item already in the current run. Items A, A, B, A
                        // give three runs: [A, A], [B], [A]. Non-adjacent equal items are never
                        // merged.
                        List<AbstractReportItem> currentGroup = null;
                        for (int i = 0; i < entry.Value.Count; i++)
                        {
                            if (currentGroup == null)
                            {
                                currentGroup = new List<AbstractReportItem>();
                                currentGroup.Add(entry.Value[i]);
                            }
                            else
                            {
                                // A match extends the current run, and a mismatch closes it and
                                // starts a new run with this item.
                                if (matchItems(currentGroup[currentGroup.Count - 1], entry.Value[i]))
                                {
                                    currentGroup.Add(entry.Value[i]);
                                }
                                else
                                {
                                    compatibleGroups.Add(currentGroup);
                                    currentGroup = new List<AbstractReportItem>();
                                    currentGroup.Add(entry.Value[i]);
                                }
                            }
                        }
                        // The last open run is added here because the loop only adds a run when a
                        // mismatch closes it.
                        if (currentGroup != null)
                        {
                            compatibleGroups.Add(currentGroup);
                        }
                    }

                    // The step counter runs across all compatible groups of a device, so
                    // production step numbers continue from one results table to the next.
                    int testStepNumber = 0;
                    foreach (List<AbstractReportItem> compatibleGroup in compatibleGroups)
                    {
                        AbstractReportItem ritem1 = compatibleGroup[0];
                        State state = ritem1.State;
                        // The mode and state of the group's first item describe the whole group,
                        // which is sound because matchItems required equal settings across the
                        // run.
                        string mode = ritem1 is TestPoint ? (compatibleGroup[0] as TestPoint).Mode : "Time";

                        // Particular details
                        if (!state.IsEmpty)
                        {
                            // Settings are printed only when the state is not empty. The results
                            // heading and table below are printed either way.
                            Paragraph subheading4Pipe = new Paragraph(new Phrase("| ", font_subheading));
                            Paragraph subheading4Text = new Paragraph(new Phrase(Strings.T(production ? "Report_TestSettings" : "Report_DeviceState").ToUpper(), font_text2));
                            subheading4Pipe.Add(subheading4Text);
                            subheading4Pipe.IndentationLeft = 54;
                            subheading4Pipe.Alignment = Element.ALIGN_LEFT;
                            subheading4Pipe.SpacingBefore = 20;
                            subheading4Pipe.SpacingAfter = -26;
                            document.Add(subheading4Pipe);

                            Paragraph subheading4LineUnder = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                            subheading4LineUnder.IndentationLeft = 54;
                            subheading4LineUnder.SpacingAfter = 10;
                            subheading4LineUnder.Alignment = Element.ALIGN_LEFT;
                            document.Add(subheading4LineUnder);
                            // subheading 4
                            var partTable0 = new PdfPTable(new float[] { 30, 20, 35, 30, 35 });
                            // Five columns hold threshold, band, tone frequencies, power setpoints
                            // and the IM or Rx frequency. Header and value rows each add exactly
                            // five cells.
                            partTable0.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            partTable0.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            partTable0.DefaultCell.Padding = 2;
                            partTable0.DefaultCell.BorderColor = highlight;
                            partTable0.DefaultCell.BorderWidth = 1;
                            partTable0.AddCell(new Phrase(Strings.T("PIMThreshold"), font_partheading));
                            partTable0.AddCell(new Phrase(Strings.T("Band"), font_partheading));
                            partTable0.AddCell(new Phrase(Strings.T("ToneFrequencies"), font_partheading));
                            partTable0.AddCell(new Phrase(Strings.T("PowerSetpoints"), font_partheading));
                            // The localized IMFrequency label is itself a format string that
                            // receives the product order as its {0} argument.
                            partTable0.AddCell(new Phrase(string.Format(Strings.T("IMFrequency"), state.Product), font_partheading));

                            // The threshold always uses one decimal, regardless of decimalPlaces,
                            // and follows the same dBm/dBc rule as the measured values.
                            partTable0.AddCell(new Phrase(FormatPIM(1, pimUnits, state.PIMThreshold_dBm, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled), font_partheading_highlight));
                            partTable0.AddCell(new Phrase(state.Band, font_partheading_highlight));
                            // Fixed-frequency groups show single tone frequencies. Swept groups
                            // show start-to-end ranges for each tone.
                            if (mode == "Time")
                            {
                                // Both tones go in one cell on separate lines. For example, 935000
                                // and 960000 kHz with one decimal print "935.0 MHz" and "960.0
                                // MHz".
                                partTable0.AddCell(new Phrase(string.Format("{0} MHz\n{1} MHz",
                                    (state.Tx1Frequency_kHz / 1000d).ToString(numberFormat, noCommaNumbers),
                                    (state.Tx2Frequency_kHz / 1000d).ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));
                            }
                            else
                            {
                                partTable0.AddCell(new Phrase(string.Format("{0}-{1} MHz\n{2}-{3} MHz",
                                    (state.Tx1FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                    (state.Tx1FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers),
                                    (state.Tx2FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                    (state.Tx2FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));
                            }

                            partTable0.AddCell(new Phrase(string.Format("{0} dBm\n{1} dBm",
                                state.PowerSetpoint1_dBm.ToString(numberFormat, noCommaNumbers),
                                state.PowerSetpoint2_dBm.ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));

                            // The last column shows the IM frequency for fixed tones, or the Rx
                            // sweep range for swept groups.
                            if (mode == "Time")
                            {
                                partTable0.AddCell(new Phrase(string.Format("{0} MHz",
                                    (state.IMFrequency_kHz / 1000d).ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));
                            }
                            else
                            {
                                partTable0.AddCell(new Phrase(string.Format("{0}-{1} MHz",
                                    (state.RxFrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                    (state.RxFrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));
                            }
                            document.Add(partTable0);
                        }
                        // The results heading is always printed, even when the settings table was
                        // skipped for an empty state.
                        Paragraph subheading5Pipe = new Paragraph(new Phrase("| ", font_subheading));
                        Paragraph subheading5Text = new Paragraph(new Phrase(Strings.T("Report_TestResults").ToUpper(), font_text2));
                        subheading5Pipe.Add(subheading5Text);
                        subheading5Pipe.IndentationLeft = 54;
                        subheading5Pipe.Alignment = Element.ALIGN_LEFT;
                        subheading5Pipe.SpacingBefore = 20;
                        subheading5Pipe.SpacingAfter = -26;
                        document.Add(subheading5Pipe);

                        Paragraph subheading5LineUnder = new Paragraph(new Phrase("___________________________________________", font_subheading_highlight));
                        subheading5LineUnder.IndentationLeft = 54;
                        subheading5LineUnder.SpacingAfter = 10;
                        subheading5LineUnder.Alignment = Element.ALIGN_LEFT;
                        document.Add(subheading5LineUnder);
                        PdfPTable reportTable1;
                        // Production results are one row per step with six cells. They show step
                        // number, Tx and Rx ports, measured tone powers, peak PIM and pass/fail.
                        if (production)
                        {
                            reportTable1 = new PdfPTable(new float[] { 15, 15, 15, 15, 15, 15});
                            reportTable1.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            reportTable1.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            reportTable1.DefaultCell.Padding = 2;
                            reportTable1.DefaultCell.BorderColor = highlight;
                            reportTable1.DefaultCell.BorderWidth = 1;

                            reportTable1.AddCell(new Phrase(Strings.T("Step"), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("Stimulus"), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("Response"), font_partheading));
                            reportTable1.AddCell(new Phrase(string.Format("{0}\n{1}", Strings.T("P1"), Strings.T("P2")), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("PeakPIM"), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("Result"), font_partheading));

                            foreach (AbstractReportItem ritem in compatibleGroup)
                            {
                                TestPoint pt = ritem as TestPoint;
                                // The pre-increment makes the first step 1, and numbering
                                // continues across compatible groups.
                                reportTable1.AddCell(new Phrase(string.Format("{0}", ++testStepNumber), font_partheading_highlight));
                                // Ports come from the group's first state, not from each row's own
                                // item.
                                reportTable1.AddCell(new Phrase(string.Format("{0} {1}", Strings.T("Port"), state.TxPort), font_partheading_highlight));
                                reportTable1.AddCell(new Phrase(string.Format("{0} {1}", Strings.T("Port"), state.RxPort), font_partheading_highlight));
                                // A disabled tone shows "---" in place of its measured power,
                                // while the "dBm" suffix is still added after it.
                                reportTable1.AddCell(new Phrase(string.Format("{0} dBm\n{1} dBm",
                                    state.Tx1Enabled ? pt.P1_dBm.ToString(numberFormat, noCommaNumbers) : "---",
                                    state.Tx2Enabled ? pt.P2_dBm.ToString(numberFormat, noCommaNumbers) : "---"), font_partheading_highlight));
                                // Each step's peak PIM uses the group's setpoints, so a dBc figure
                                // is computed against the configured powers rather than the
                                // measured ones.
                                reportTable1.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, pt.PeakPIM_dBm, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled), font_partheading_highlight));
                                reportTable1.AddCell(new Phrase(Strings.T(pt.Pass ? "Pass" : "Fail"), font_partheading_highlight));

                                // A step comment becomes an extra full-width row, spanning all six
                                // columns, beneath its step.
                                if (!string.IsNullOrEmpty(ritem.Comment))
                                {
                                    PdfPCell descCell = new PdfPCell(new Phrase(String.Format("{0}: {1}", Strings.T("StepDescription"), ritem.Comment), font_text1));
                                    descCell.Colspan = reportTable1.NumberOfColumns;
                                    descCell.BorderColor = highlight;
                                    descCell.BorderWidth = 1;
                                    descCell.Padding = 2;
                                    reportTable1.AddCell(descCell);
                                }
                            }
                        }
                        else
                        {

                            // The first TestPoint in the group decides, for every row, whether the
                            // MinPIM and PeakRL columns exist. If the group has only images,
                            // neither column is shown.
                            TestPoint tp = null;
                            foreach (AbstractReportItem ritem in compatibleGroup)
                            {
                                if (ritem is TestPoint)
                                {
                                    tp = ritem as TestPoint;
                                    break;
                                }
                            }

                            // isSTTS is simply "the group contains a test point", and it gates the
                            // peak return loss column.
                            bool isSTTS = tp != null;
                            bool hasMinPIM = tp != null && tp.MinPIM_dBm != null;
                            bool hasPeakRL = isSTTS && tp.PeakRL_dB != null;

                            // Both layouts sum to 95, so the first column narrows from 32 to 20
                            // when the return loss column is added. The nested sub-table spans
                            // every column after the first.
                            float[] widths = hasPeakRL ? new float[] { 20, 15, 12, 13, 13, 12, 10 } : new float[] { 32, 15, 12, 13, 13, 10 };
                            reportTable1 = new PdfPTable(widths);
                            reportTable1.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            reportTable1.DefaultCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            reportTable1.DefaultCell.Padding = 2;
                            reportTable1.DefaultCell.BorderColor = highlight;
                            reportTable1.DefaultCell.BorderWidth = 1;

                            reportTable1.AddCell(new Phrase(Strings.T("TestPoint"), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("Time"), font_partheading));
                            reportTable1.AddCell(new Phrase(string.Format("{0}\n{1}", Strings.T("P1"), Strings.T("P2")), font_partheading));
                            reportTable1.AddCell(new Phrase(Strings.T("PIM"), font_partheading));
                            if (hasMinPIM)
                            {
                                reportTable1.AddCell(new Phrase(string.Format("{0}\n{1}", Strings.T("MinPIM"), Strings.T("PeakPIM")), font_partheading));
                            }
                            else
                            {
                                reportTable1.AddCell(new Phrase(Strings.T("PeakPIM"), font_partheading));
                            }
                            if (hasPeakRL)
                            {
                                reportTable1.AddCell(new Phrase(Strings.T("PeakRL"), font_partheading));
                            }
                            reportTable1.AddCell(new Phrase(Strings.T("Result"), font_partheading));
                            foreach (AbstractReportItem ritem in compatibleGroup)
                            {
                                ItemType type = GetItemType(ritem);

                                // The first column lists the item's tags separated by spaces. When
                                // a location exists, the coordinates are added in small text.
                                Phrase column1 = new Phrase(String.Join(" ", ritem.Tags), font_partheading_highlight);
                                if (ritem.Location != null)
                                {
                                    // The coordinates go on new lines under the tags, formatted
                                    // with the current culture.
                                    Chunk chunk = new Chunk(string.Format("\n{0}\n{1}", ritem.Location.Latitude, ritem.Location.Longitude), font_smalltext1);
                                    // The link URL uses the invariant culture so the latitude and
                                    // longitude always use '.' decimals. For example, 51.5 and
                                    // -0.12 become the query "51.5%2C-0.12".
                                    chunk.SetAction(new PdfAction(string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0}%2C{1}", ritem.Location.Latitude, ritem.Location.Longitude)));
                                    column1.Add(chunk);
                                }
                                reportTable1.AddCell(column1);

                                // The sub-table's columns match the outer widths minus the first
                                // column. This lets one sub-table cell span the rest of the row
                                // for either a measurement or an image.
                                float[] columns = hasPeakRL ? new float[] { 15, 12, 13, 13, 12, 10 } : new float[] { 15, 12, 13, 13, 10 };
                                PdfPTable subTable = new PdfPTable(columns);
                                subTable.DefaultCell.HorizontalAlignment = Element.ALIGN_CENTER;
                                subTable.DefaultCell.Padding = 2;
                                subTable.DefaultCell.BorderColor = highlight;
                                subTable.DefaultCell.BorderWidth = 1;

                                // Test points fill the sub-table with time, powers, PIM, peak
                                // values, optional return loss and the verdict. Every other type
                                // is drawn as an image with captions.
                                if (type == ItemType.TestPoint)
                                {
                                    TestPoint tpt = ritem as TestPoint;

                                    // The item's time is read as UTC, converted to the chosen zone
                                    // and split over two lines.
                                    Instant instant = Instant.FromDateTimeUtc(tpt.Time);
                                    ZonedDateTime zoned = instant.InZone(timeZone);
                                    string dateTime = zoned.ToString("yyyy-MM-dd\nHH:mm", culture.DateTimeFormat);
                                    subTable.AddCell(new Phrase(dateTime, font_partheading_highlight));

                                    subTable.AddCell(new Phrase(string.Format("{0} dBm\n{1} dBm",
                                        state.Tx1Enabled ? tpt.P1_dBm.ToString(numberFormat, noCommaNumbers) : "---",
                                        state.Tx2Enabled ? tpt.P2_dBm.ToString(numberFormat, noCommaNumbers) : "---"), font_partheading_highlight));
                                    // PIM, MinPIM and PeakPIM all use the group state's setpoints
                                    // and enablement for the dBm/dBc choice.
                                    subTable.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, tpt.PIM_dBm, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled), font_partheading_highlight));
                                    // MinPIM's ".Value" assumes this item has a MinPIM whenever
                                    // the group's first test point did.
                                    if (hasMinPIM)
                                    {
                                        subTable.AddCell(new Phrase(string.Format("{0}\n{1}", FormatPIM(decimalPlaces, pimUnits, tpt.MinPIM_dBm.Value, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled),
                                            FormatPIM(decimalPlaces, pimUnits, tpt.PeakPIM_dBm, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled)), font_partheading_highlight));
                                    }
                                    else
                                    {
                                        subTable.AddCell(new Phrase(FormatPIM(decimalPlaces, pimUnits, tpt.PeakPIM_dBm, state.PowerSetpoint1_dBm, state.PowerSetpoint2_dBm, state.Tx1Enabled, state.Tx2Enabled), font_partheading_highlight));

                                    }
                                    // Return loss is printed in dB with the shared comma-free
                                    // format.
                                    if (hasPeakRL)
                                    {
                                        subTable.AddCell(new Phrase(string.Format("{0} dB", tpt.PeakRL_dB.Value.ToString(numberFormat, noCommaNumbers)), font_partheading_highlight));
                                    }
                                    subTable.AddCell(new Phrase(Strings.T(tpt.Pass ? "Pass" : "Fail"), font_partheading_highlight));
                                }
                                else
                                {
                                    // The image path is relative to the bundle's open directory.
                                    Image img = ritem as Image;
                                    string filePath = Path.Combine(bundle.OpenDirectory, img.Filename);

                                    // Any failure while reading, resizing or embedding the image
                                    // is caught. A localized "image unavailable" cell is used
                                    // instead, so one bad file does not stop the report.
                                    PdfPCell cell = null;
                                    try
                                    {
                                        // Overall width of column is determined by textWidths
                                        // Images should occupy the majority of the space
                                        float textWidth = 0;
                                        float imageWidth = 0;
                                        foreach (float w in widths) textWidth += w;
                                        foreach (float w in columns) imageWidth += w;
                                        // The image width is a share of roughly 460 points of
                                        // table width, in proportion to the sub-table's columns,
                                        // minus 10 points of margin. Without return loss this is
                                        // 460 × 63 / 95 − 10 ≈ 295 points. With it, 460 × 75 / 95
                                        // − 10 ≈ 353 points.
                                        float width = 460f * (imageWidth / textWidth) - 10;
                                        iTextSharp.text.Image img1 = null;
                                        // Small files are embedded unchanged and centred, so only
                                        // larger images are decoded and re-encoded.
                                        if (new FileInfo(filePath).Length < IMAGE_MIN_FILE_SIZE_FOR_REDUCTION_B)
                                        {
                                            img1 = iTextSharp.text.Image.GetInstance(filePath);
                                            img1.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
                                        }
                                        else
                                        {
                                            // Large images are resized to twice the display size,
                                            // 590 by 800 pixels for a 295-point cell, then
                                            // JPEG-encoded. The resized bitmap is disposed once
                                            // the encoded bytes exist.
                                            var resized = ImageUtilities.ResizeImage(filePath, (int)width * IMAGE_RESOLUTION_MULTIPLIER, IMAGE_MAX_HEIGHT_PX * IMAGE_RESOLUTION_MULTIPLIER, true, true);
                                            var adjusted = ImageUtilities.Encode(resized, "jpg", IMAGE_JPEG_QUALITY);
                                            resized.Dispose();
                                            img1 = iTextSharp.text.Image.GetInstance(adjusted);
                                        }
                                        // Either path is scaled to fit the computed width and the
                                        // 400-point height, keeping its aspect ratio.
                                        img1.ScaleToFit(width, IMAGE_MAX_HEIGHT_PX);
                                        cell = new PdfPCell(img1);
                                    }
                                    catch (Exception)
                                    {
                                        Console.WriteLine("Failed to write image \"{0}\" to pdf", filePath);
                                        cell = new PdfPCell(new Phrase(Strings.T("ImageUnavailable"), font_partheading_highlight));
                                    }

                                    // The image cell spans the full sub-table and has no border,
                                    // so it reads as one picture under the tag column.
                                    cell.Colspan = columns.Length;
                                    cell.Padding = 5;
                                    cell.PaddingBottom = 2;
                                    cell.Border = 0;
                                    cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                    cell.VerticalAlignment = Element.ALIGN_CENTER;
                                    subTable.AddCell(cell);

                                    // Swept PIM plots get a caption with both tone sweep ranges in
                                    // MHz.
                                    if (type == ItemType.SweptPimPlot)
                                    {
                                        cell = new PdfPCell(new Phrase(
                                            string.Format("{0}: {1} - {2} MHz, {3}: {4} - {5} MHz",
                                            Strings.T("Tx1"),
                                            (ritem.State.Tx1FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                            (ritem.State.Tx1FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers),
                                            Strings.T("Tx2"),
                                            (ritem.State.Tx2FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                            (ritem.State.Tx2FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers)),
                                            font_smalltext1));
                                        cell.Colspan = columns.Length;
                                        cell.Padding = 0;
                                        cell.Border = 0;
                                        cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                        cell.VerticalAlignment = Element.ALIGN_CENTER;
                                        subTable.AddCell(cell);
                                    }
                                    else if (type == ItemType.RtfPlot)
                                    {
                                        // RTF plots add the RTF range, formatted with the distance
                                        // units, and the product order to the two sweep ranges.
                                        cell = new PdfPCell(new Phrase(
                                            string.Format("{0}: {1} - {2} MHz, {3}: {4} - {5} MHz, {6}: {7}, {8}: {9}",
                                            Strings.T("Tx1"),
                                            (ritem.State.Tx1FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                            (ritem.State.Tx1FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers),
                                            Strings.T("Tx2"),
                                            (ritem.State.Tx2FrequencyRange_kHz.Start / 1000d).ToString(numberFormat, noCommaNumbers),
                                            (ritem.State.Tx2FrequencyRange_kHz.End / 1000d).ToString(numberFormat, noCommaNumbers),
                                            Strings.T("RTFRange"),
                                            FormatDistance(decimalPlaces, distanceUnits, ritem.State.RTFRange_m),
                                            Strings.T("Product"),
                                            ritem.State.Product),
                                            font_smalltext1));
                                        cell.Colspan = columns.Length;
                                        cell.Padding = 0;
                                        cell.Border = 0;
                                        cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                        subTable.AddCell(cell);
                                    }

                                    {
                                        // Every image, whatever its type, ends with its timestamp
                                        // on one line in the chosen zone.
                                        Instant instant = Instant.FromDateTimeUtc(ritem.Time);
                                        ZonedDateTime zoned = instant.InZone(timeZone);
                                        cell = new PdfPCell(new Phrase(
                                                zoned.ToString("yyyy-MM-dd HH:mm", culture.DateTimeFormat),
                                                font_smalltext1));
                                        cell.Colspan = columns.Length;
                                        cell.Padding = 0;
                                        cell.PaddingBottom = 3;
                                        cell.Border = 0;
                                        cell.HorizontalAlignment = Element.ALIGN_CENTER;
                                        subTable.AddCell(cell);
                                    }
                                }

                                // Whitespace-only comments are skipped here, while the production
                                // table skips only null or empty ones.
                                if (!string.IsNullOrWhiteSpace(ritem.Comment))
                                {
                                    PdfPCell descCell = new PdfPCell(new Phrase(ritem.Comment, font_partheading_highlight));
                                    descCell.Colspan = columns.Length;
                                    descCell.Padding = 5;
                                    descCell.PaddingTop = 0;
                                    descCell.BorderColor = highlight;
                                    descCell.BorderWidth = 1;
                                    subTable.AddCell(descCell);
                                }

                                // The sub-table is wrapped in one cell spanning the remaining
                                // columns, which completes the outer row begun by the tags cell.
                                PdfPCell cell1 = new PdfPCell(subTable);
                                cell1.Colspan = columns.Length;
                                cell1.BorderColor = highlight;
                                cell1.BorderWidth = 1;
                                reportTable1.AddCell(cell1);
                            }
                        }
                        // The results table is added once all its rows are built, so iTextSharp
                        // can split it across pages as needed.
                        document.Add(reportTable1);
                    }
                }
                
                // Every report, including the last, ends with a page break.
                document.NewPage();
            }
            // Closing finishes the in-memory PDF, which the stamper then reads back as bytes.
            document.Close();

            // The reader gives the final page count and page sizes for the stamping pass.
            PdfReader reader = new PdfReader(memoryStream.ToArray());
            // FileMode.Create overwrites any existing file at reportPath. The finished PDF exists
            // on disk only once the stamper is closed.
            PdfStamper stamper = new PdfStamper(reader, new FileStream(
              reportPath, FileMode.Create, FileAccess.Write));
            // Page numbers are 1-based in the reader, so the loop runs from 1 through
            // NumberOfPages inclusive.
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                PdfContentByte canvas = stamper.GetOverContent(page);

                // Images
                iTextSharp.text.Image smithsLogo = GetImage("smiths_hires_logo.png");
                // Both bundled logos are reloaded from the assembly for every page before being
                // drawn over the content.
                smithsLogo.ScaleToFit(127, 20);
                // PDF coordinates start at the bottom-left, so the footer logo sits 30 points from
                // the left with its top edge 45 points above the bottom.
                smithsLogo.SetAbsolutePosition(30,
                    45 - smithsLogo.ScaledHeight);
                canvas.AddImage(smithsLogo);
                iTextSharp.text.Image gardezoLogo = GetImage("gardezo_hires_logo.png");
                gardezoLogo.ScaleToFit(150, 41);
                // The header logo is right-aligned 60 points from the right edge, with its top
                // edge 20 points below the top of an A4 page.
                gardezoLogo.SetAbsolutePosition(iTextSharp.text.PageSize.A4.Width - gardezoLogo.ScaledWidth - 60,
                    iTextSharp.text.PageSize.A4.Height - 20 - gardezoLogo.ScaledHeight);
                canvas.AddImage(gardezoLogo);
                // The contractor logo, when one was found, is placed in the matching header slot
                // 60 points from the left. The same image object is reused on every page.
                if (contractorImg != null)
                {
                    contractorImg.ScaleToFit(150, 41);
                    contractorImg.SetAbsolutePosition(60,
                        iTextSharp.text.PageSize.A4.Height - 20 - contractorImg.ScaledHeight);
                    canvas.AddImage(contractorImg);
                }

                // Page number
                canvas.BeginText();
                // Page text is drawn in black 8-point type near the horizontal centre, 35 points
                // above the bottom.
                canvas.SetColorFill(new BaseColor(0, 0, 0));
                canvas.SetFontAndSize(bf, 8);
                canvas.SetTextMatrix(reader.GetPageSize(page).Width / 2 - 30, 35);
                // The localized label is a format string given the current page and the total.
                // This is why the stamping pass runs after the document is complete.
                canvas.ShowText(string.Format(Strings.T("Report_PageNumber"), page, reader.NumberOfPages));

                // Footer underline
                canvas.SetColorFill(new BaseColor(66, 166, 42));
                // The footer text is drawn in green, 135 points in from the right edge on the
                // page-number baseline.
                canvas.SetFontAndSize(bf, 11);
                canvas.SetTextMatrix(reader.GetPageSize(page).Width - 135, 35);
                canvas.ShowText("www.gardezo.com");
                canvas.SetFontAndSize(bf, 22);
                // A long 22-point underscore line at y = 50 forms the green rule above the footer.
                canvas.SetTextMatrix(30, 50);
                canvas.ShowText("________________________________________________");

                // Text mode is closed before the fill colour and font are reset for the next page.
                canvas.EndText();
                canvas.SetColorFill(new BaseColor(0, 0, 0));
                canvas.SetFontAndSize(bf, 12);
            }

            // Closing the stamper writes the stamped PDF to reportPath.
            stamper.Close();
        }
    }
}
