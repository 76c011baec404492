/*
 * Lays out a site test report as a PDF: a detail table for site, operator and optional location,
 * then the report items in order. Write creates the PdfWriter, attaches the page stamper, opens
 * the document, runs RenderHeader and then RenderBody, and closes the document. RenderBody cuts
 * the items into runs whose devices agree on calibration details, prints device tables for each
 * run, and then splits the run into groups of matching states. Each group goes to the renderer
 * registered for its test type. The document, writer, style and formatter fields are shared by all
 * of these steps, so Write must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Globalization;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Report;

namespace Gardezo.Report.Version2.Pdf
{
    /// <summary>
    /// Builds the site test PDF with a report detail header and, for each run of consecutive test
    /// points, device tables followed by the rendered test groups.
    /// </summary>
    public class SiteTestReport : AbstractPdfReport
    {
        /// <summary>
        /// Signature checks apply only to devices whose calibration falls due on or after this UTC
        /// date.
        /// </summary>
        private static readonly DateTime m_ipaSignatureCutOff = new DateTime(2021, 3, 18, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The bundle resolves device and state ids and gives the root folder for the contractor
        /// logo.
        /// </summary>
        private Bundle m_bundle;
        private Report m_report;
        /// <summary>
        /// Used only as the precision when two states are compared to decide whether consecutive
        /// tests share a group.
        /// </summary>
        private int m_decimalPlaces;
        private PdfStyle m_style;
        private StringFormatter m_sf;
        /// <summary>
        /// Stays null until Write runs, and is passed to each content renderer along with the
        /// document.
        /// </summary>
        private PdfWriter m_writer;
        private Document m_document;
        private Dictionary<TestType, IContentRenderer> m_contentRenderers;

        /// <summary>
        /// Packs the separate culture, time zone, precision and unit settings into a FormatOptions
        /// and hands them to the other constructor.
        /// </summary>
        public SiteTestReport(Bundle bundle, Report report, Orientation layout, CultureInfo culture, string timeZone, int decimalPlaces, Dictionary<TestType, Unit> forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit)
            : this(bundle, report, layout, forcedUnits, new FormatOptions() { Culture = culture, TimeZone = timeZone, DecimalPlaces = decimalPlaces, TimeUnit = timeUnit, FrequencyUnit = freqUnit, DistanceUnit = distUnit })
        { }

        public SiteTestReport(Bundle bundle, Report report, Orientation layout, Dictionary<TestType, Unit> forcedUnits, FormatOptions format)
        {
            m_bundle = bundle;
            m_report = report;
            m_decimalPlaces = format.DecimalPlaces;
            m_style = new PdfStyle(layout, format.Culture, ReportType.SiteTestReport);
            m_sf = new StringFormatter(format, forcedUnits);
            // Landscape layout uses the same A4 page turned sideways, with the style's margins on
            // every side.
            m_document = new Document(layout == Orientation.Portrait ? PageSize.A4 : PageSize.A4.Rotate(), m_style.Margin, m_style.Margin, m_style.MarginTop, m_style.MarginBottom);
            // TestType maps to a renderer; a state whose type is not listed makes RenderBody
            // throw.
            m_contentRenderers = new Dictionary<TestType, IContentRenderer>()
            {
                { TestType.PIM, new PimRenderer()},
                { TestType.SweptPIM, new SweptPimRenderer()},
                { TestType.Rx, new RxRenderer()},
                { TestType.RTF, new RtfRenderer()},
                { TestType.RL, new RlRenderer()},
                { TestType.DTF, new DtfRenderer()},
                { TestType.Tx, new TxRenderer()},
                { TestType.CableLoss, new CableLossRenderer()},
                { TestType.DTP, new DtpRenderer()},
                { TestType.PIMFinder, new PimFinderRenderer()},
            };

        }
        /// <summary>
        /// A null stopwatch means no timing is active, and Log then writes its message without an
        /// elapsed-time prefix.
        /// </summary>
        private Stopwatch? _sw;

        private void StartTimer()
        {
            _sw = new Stopwatch();
            _sw.Start();
        }


        /// <summary>
        /// Stops the timer if it is running and drops it, so later log lines go out untimed.
        /// </summary>
        private void KillTimer()
        {
            if (_sw?.IsRunning == true)
            { _sw.Stop(); }
            _sw = null;
        }


        /// <summary>
        /// The page event stamper must be set before the document is opened so it runs from the
        /// first page onward.
        /// </summary>
        public override void Write(Stream stream)
        {
            // This message is logged before StartTimer, so it has no elapsed-time prefix. The
            // closing message is logged before KillTimer, so it does carry one.
            Log("Beginning site report generation");
            StartTimer();
            m_writer = PdfWriter.GetInstance(m_document, stream);
            SiteTestReportStamper stamper = new SiteTestReportStamper(m_style, m_sf);
            // The logo path is taken relative to the bundle root. A logo that is set but has no
            // file on disk is skipped without an error.
            if (!String.IsNullOrWhiteSpace(m_report.ContractorLogo))
            {
                string logoPath = Path.Combine(m_bundle.Root, m_report.ContractorLogo);
                if (File.Exists(logoPath))
                { stamper.ContractorLogo = GetImage(logoPath); }
            }
            stamper.ContractorName = m_report.Contractor;
            stamper.ContractorDetails = m_report.ContractorDetails;
            m_writer.PageEvent = stamper;
            m_document.Open();
            RenderHeader();
            RenderBody();
            m_document.Close();
            Log("Finished site report generation");
            KillTimer();
        }

        private void Log(string message)
        {
            if (_sw?.IsRunning == true)
            {
                // Minutes is only the minutes part of the elapsed time, so a run of 1 h 5 min 7 s
                // is printed as M05:S07.
                Console.WriteLine(
                    $"[Report] M{_sw!.Elapsed.Minutes:00}:S{_sw!.Elapsed.Seconds:00} {message}");
            }

            else 
            { Console.WriteLine($"[Report] {message}"); }
        }
        private void RenderHeader()
        {
            Log("Generating report header");
            m_document.Add(m_style.CreateTitle(m_sf.T("Report_Title") + "\n"));
            // The location column is shown when either a location value or a non-blank description
            // is present.
            bool showLocation = m_report.Location != null || !string.IsNullOrWhiteSpace(m_report.LocationDescription);

            
            // A missing site or operator is shown as an italic placeholder instead of an empty
            // cell.
            object e = !String.IsNullOrWhiteSpace(m_report.Site) ? m_report.Site : new Phrase(m_sf.T("Report_SiteNotSet"), m_style.I);
            object i = !String.IsNullOrWhiteSpace(m_report.Operator) ? m_report.Operator : new Phrase(m_sf.T("Report_OperatorNotSet"), m_style.I);
            // A null description becomes an empty string, so the location phrase can still be
            // built from the location alone.
            object p = showLocation ? m_style.CreateLocationPhrase(m_report.LocationDescription ?? "", m_report.Location) : null;

            
            // The header list and the row passed below must have the same length, which is three
            // cells with a location and two without.
            var table = m_style.CreateTable(m_sf.T("Report_ReportDetails").ToUpper(m_sf.Culture),
                showLocation ? new object[] { m_sf.T("Site"), m_sf.T("Operator"), m_sf.T("Location") } : new object[] { m_sf.T("Site"), m_sf.T("Operator") },
                null);
            m_style.AddTableRow(table,
                showLocation ? new object[] { e, i, p } : new object[] { e, i },
                null, null);
            m_document.Add(table);

            // The comment is added for any non-empty text, including text that is only whitespace.
            if (!string.IsNullOrEmpty(m_report.Comment))
            { m_document.Add(m_style.CreateComment(m_report.Comment)); }
        }

        private void RenderBody()
        {
            Log("Generating report body");
            // i moves forward inside the do loop, so the for header has no increment.
            for (int i = 0; i < m_report.Items.Count;)
            {
                // The item number is shown counting from one, while i counts from zero.
                Log($"Generating report item {i+1}/{m_report.Items.Count}");

                // Consecutive test points are rendered as a contiguous group
                Dictionary<Device, DeviceDetails> devices = new Dictionary<Device, DeviceDetails>();
                // The queue keeps the report order of the run's test points, and it is drained
                // group by group further down.
                Queue<TestPoint> testPoints = new Queue<TestPoint>();
                do
                {
                    // Items that are not test points are left out of the run, but i still moves
                    // past them.
                    TestPoint tp = m_report.Items[i] as TestPoint;
                    if (tp != null)
                    {
                        Test t = tp as Test;
                        if (t != null)
                        {
                            Guid[] deviceIds = t.DeviceIds.ToArray();
                            foreach (Guid deviceId in deviceIds)
                            {
                                // When a device already in the run appears with details that
                                // differ by !=, the run ends before this test is queued. i is not
                                // advanced, so the next pass starts a new run at this test with an
                                // empty device map. For example, test A using device X with
                                // details D1, followed by test B using X with D2, gives one run
                                // holding A and a second run that starts at B.
                                Tuple<Device, DeviceDetails> pair = m_bundle.FindDevice(deviceId);
                                // If a test point uses a device with the same id but different calibration details
                                if (devices.ContainsKey(pair.Item1) && devices[pair.Item1] != pair.Item2)
                                { goto exitContiguous; }
                            }
                            // Devices are added only after all of them are checked, so a group
                            // that stops partway does not take devices from the rejected test.
                            foreach (Guid deviceId in deviceIds)
                            {
                                Tuple<Device, DeviceDetails> pair = m_bundle.FindDevice(deviceId);
                                devices[pair.Item1] = pair.Item2;
                            }
                        }
                        testPoints.Enqueue(tp);
                    }

                    ++i;
                } while (i < m_report.Items.Count);
                // The run can only be empty when every remaining item was a non-test point,
                // because the first test of a run always passes the conflict check. In that case i
                // has already reached the end, so continue ends the loop.
                exitContiguous:
                if (testPoints.Count == 0)
                { continue; }

                // This is a lazy query, so it is evaluated again by Any, by the foreach and by the
                // title choice for the second table.
                IEnumerable<KeyValuePair<Device, DeviceDetails>> withCalNum = devices.Where(d => d.Value.CalibrationDue != null);
                if (withCalNum.Any())
                {
                    PdfPTable table = m_style.CreateTable(m_sf.T("Report_DeviceDetails").ToUpper(m_sf.Culture),
                        new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibrationDue"), m_sf.T("SoftwareVersion") },
                        new float[] { 1f, 1f, 1.2f, 1f });
                    // Always have signature check on, there is a cutoff point for IPA/ITA
                    String deviceLastchangedKey = Gardezo.Platform.SignUtilities.ProductionCalibrationPublicKey;

                    foreach (KeyValuePair<Device, DeviceDetails> p in withCalNum)
                    {
                        // Verification needs the calibration date as well as the due date. The due
                        // date is always present here because the filter above keeps only devices
                        // that have one.
                        DateTime? calDate = p.Value.CalibrationDate;
                        DateTime calDueDate = p.Value.CalibrationDue.Value;
                        string signature = p.Value.Signature;

                        // Only IPA, ITA or IXA models, matched case-insensitively on the first
                        // three characters, due on or after the cutoff must have a valid
                        // signature; all other models show the due date unchecked.
                        bool isValidModelForSignature = (p.Key.Model.Length >= 3 && new string[] { "IPA", "ITA", "IXA" }.Contains(p.Key.Model.Substring(0, 3).ToUpper())
                            && calDueDate >= m_ipaSignatureCutOff);

                        // The flag starts false, so a verification that throws leaves the device
                        // marked as invalid.
                        bool isCalibrationSignatureValid = false;
                        try
                        {
                            // A missing calibration date or signature counts as invalid, and so
                            // does any exception thrown during verification.
                            isCalibrationSignatureValid = calDate.HasValue &&
                                                            !string.IsNullOrEmpty(signature) &&
                                                            SignUtilities.VerifyCalibrationSignature(p.Key.SerialNumber,
                                                                                                  calDate.Value,
                                                                                                  calDueDate,
                                                                                                  deviceLastchangedKey,
                                                                                                  signature);
                        }
                        catch (Exception e)
                        {
                            // A failed check is only written to the console, and the report goes
                            // on with the next device.
                            Console.WriteLine($"SiteTestReport: Error checking cal signature: {e}");
                        }
                        // The result has three cases. A model that needs no signature shows its
                        // due date. A model that needs one but fails shows the italic
                        // InvalidCalibration phrase. A model that needs one and passes shows its
                        // due date.
                        object calNumberRowText = !isValidModelForSignature
                                 ? m_sf.FormatDate(calDueDate)
                                 : (!isCalibrationSignatureValid
                                     ? new Phrase(m_sf.T("InvalidCalibration"), m_style.I)
                                     : m_sf.FormatDate(calDueDate));

                        // SoftwareVersions is passed as given, so how it appears in the cell
                        // depends on how AddTableRow handles it.
                        m_style.AddTableRow(table,
                            new object[] { p.Key.Model, p.Key.SerialNumber, calNumberRowText, p.Value.SoftwareVersions },
                            null, null);
                    }

                    m_document.Add(table);
                }

                // Devices with no due date go in a second table, which shows the date they were
                // calibrated on in its third column.
                IEnumerable<KeyValuePair<Device, DeviceDetails>> withCalDate = devices.Where(d => d.Value.CalibrationDue == null);
                if (withCalDate.Any())
                {
                    // The title is left out when the calibration-due table above already carries
                    // it.
                    PdfPTable table = m_style.CreateTable(withCalNum.Any() ? null : m_sf.T("Report_DeviceDetails").ToUpper(m_sf.Culture),
                        new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibratedOn"), m_sf.T("SoftwareVersion") },
                        new float[] { 1f, 1f, 1.2f, 1f });

                    foreach (KeyValuePair<Device, DeviceDetails> p in withCalDate)
                    {
                        m_style.AddTableRow(table,
                            new object[] { p.Key.Model, p.Key.SerialNumber, m_sf.FormatDate(p.Value.CalibrationDate), p.Value.SoftwareVersions },
                            null, null);
                    }

                    m_document.Add(table);
                }
                // Each pass of this loop takes one group of matching states from the front of the
                // queue, so the groups keep the report order.
                while (testPoints.Count > 0)
                {
                    State state = null;
                    List<TestPoint> stateTestPoints = new List<TestPoint>();
                    List<HashSet<Unit>> limitUnits = new List<HashSet<Unit>>();
                    // Consecutive tests whose states match the first one are grouped together;
                    // non-test points go into the current group.
                    while (testPoints.Count > 0 && (state == null || !(testPoints.Peek() is Test) || m_bundle.FindState(((Test)testPoints.Peek()).StateId).Matches(state, true, m_decimalPlaces)))
                    {
                        TestPoint tp = testPoints.Dequeue();
                        stateTestPoints.Add(tp);
                        if (tp is Test)
                        {
                            // The first test in the group fixes the state that every later test is
                            // compared with.
                            State s = m_bundle.FindState(((Test)tp).StateId);
                            if (state == null)
                            { state = s; }
                            // Units are collected per limit position across the group, so one
                            // column can show mixed units.
                            for (int l = 0; l < s.Limits.Count; l++)
                            {
                                // The list grows to the largest limit count seen in the group, so
                                // states with fewer limits only add to the first positions.
                                if (limitUnits.Count <= l)
                                { limitUnits.Add(new HashSet<Unit>()); }
                                limitUnits[l].Add(s.Limits[l].Unit);
                            }
                        }
                    }

                    // State stays null when the group holds no tests at all, and the first
                    // registered renderer is then used.
                    IContentRenderer contentRenderer;
                    if (state == null)
                    { contentRenderer = m_contentRenderers.Values.First(); }
                    else if (!m_contentRenderers.TryGetValue(state.TestType, out contentRenderer)) throw new NotSupportedException("Unsupported test type: " + state.TestType.ToString());
                    // The renderer gets the whole group, including any non-test points, along with
                    // the per-position limit units gathered above.
                    contentRenderer.Render(m_writer, m_document, m_style, m_sf, m_bundle, state, stateTestPoints, m_bundle.Root, limitUnits);
                }
            }
        }
    }
}
