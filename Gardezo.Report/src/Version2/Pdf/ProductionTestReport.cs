/*
 * Builds the production test PDF: a header page, followed by body pages. The header page holds
 * report details, the device under test, deduplicated instruments with calibration dates, and a
 * summary of stimulus range, setpoints, lowest PIM order, peak PIM and overall pass/fail. The
 * constructor prepares the style, the formatter, an A4 document (rotated for landscape) and one
 * renderer per test type. Write then attaches the writer and page stamper, opens the document,
 * renders the header and then the body, and closes the document. The body splits the report items
 * into runs that share instrument details, then into batches of consecutive points with matching
 * states, and passes each batch to the renderer for its test type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodaTime;

using Gardezo.Platform;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Gardezo.Platform.Units;
using Gardezo.Platform.Pim;

namespace Gardezo.Report.Version2.Pdf
{
  public class ProductionTestReport : AbstractPdfReport
  {
    /// <summary>
    /// Calibrations whose due date falls on or before this cutoff have their dates shown even
    /// without a valid signature.
    /// </summary>
    static readonly DateTime m_signatureCutOff = new(2020, 12, 3, 0, 0, 0, DateTimeKind.Utc);

    Bundle m_bundle;
    Report m_report;
    int m_decimalPlaces;

    PdfStyle m_style;
    StringFormatter m_sf;

    PdfWriter m_writer;
    Document m_document;

    /// <summary>
    /// Keyed by the state's test type. RenderBody throws NotSupportedException for any type that is
    /// not registered here.
    /// </summary>
    Dictionary<TestType, IContentRenderer> m_contentRenderers;

    public ProductionTestReport(Bundle bundle, Report report, Orientation layout, System.Globalization.CultureInfo culture, string timeZone, int decimalPlaces, Dictionary<TestType, Unit>? forcedUnits, Unit timeUnit, Unit freqUnit, Unit distUnit, Unit? rfPowerUnit = null)
    {
      m_bundle = bundle;
      m_report = report;
      m_decimalPlaces = decimalPlaces;

      m_style = new PdfStyle(layout, culture, ReportType.ProductionTestReport);
      m_sf = new StringFormatter(culture, timeZone, decimalPlaces, forcedUnits, timeUnit, freqUnit, distUnit, rfPowerUnit);

      m_document = new Document(layout == Orientation.Portrait ? PageSize.A4 : PageSize.A4.Rotate(), m_style.Margin, m_style.Margin, m_style.MarginTop, m_style.MarginBottom);

      m_contentRenderers = new Dictionary<TestType, IContentRenderer>
      {
        { TestType.PIM, new ProductionPimRenderer() },
        { TestType.SweptPIM, new ProductionSweptPimRenderer() }
      };
    }

    public override void Write(Stream stream)
    {
      // The writer must be bound to the document before Open and before the page event is
      // assigned.
      m_writer = PdfWriter.GetInstance(m_document, stream);

      var stamper = new ProductionTestReportStamper(m_style, m_sf);
      // The logo path is taken relative to the bundle root. A blank name or a missing file just
      // leaves the stamper without a logo.
      if (!string.IsNullOrWhiteSpace(m_report.ContractorLogo))
      {
        string logoPath = System.IO.Path.Combine(m_bundle.Root, m_report.ContractorLogo);
        if (System.IO.File.Exists(logoPath))
        {
          stamper.ContractorLogo = GetImage(logoPath);
        }
      }
      stamper.ContractorName = m_report.Contractor;
      stamper.ContractorDetails = m_report.ContractorDetails;
      // The stamper is set before Open so that it receives the events of the first page too.
      m_writer.PageEvent = stamper;

      m_document.Open();

      // The header ends with NewPage, so the body always starts on a new page.
      RenderHeader();
      RenderBody();

      m_document.Close();
    }

    void RenderHeader()
    {
      m_document.Add(m_style.CreateTitle(m_sf.T("Report_ProductionTitle") + "\n"));

      // Missing values become italic placeholder phrases instead of empty cells. A missing date,
      // however, stays an empty string.
      object testName = !string.IsNullOrWhiteSpace(m_report.TestName) ? (object)m_report.TestName : new Phrase(m_sf.T("Report_TestNameNotSet"), m_style.I);
      object oper = !string.IsNullOrWhiteSpace(m_report.Operator) ? (object)m_report.Operator : new Phrase(m_sf.T("Report_OperatorNotSet"), m_style.I);
      object date = (!m_report.Date.HasValue) ? "" : (object)m_sf.FormatDateTime(m_report.Date.Value, " ");

      var headerTable = m_style.CreateTable(m_sf.T("Report_ReportDetails").ToUpper(m_sf.Culture), new object[] { m_sf.T("Report_ProductionTest"), m_sf.T("Operator"), m_sf.T("Date") });
      m_style.AddTableRow(headerTable, new object[] { testName, oper, date });
      m_document.Add(headerTable);

			if (!string.IsNullOrWhiteSpace(m_report.Description))
			{
				m_document.Add(m_style.CreateComment(m_report.Description));
			}

			// Unlike the description, a comment made only of whitespace is still added, because
			// only null or empty is skipped.
			if (!string.IsNullOrEmpty(m_report.Comment))
			{
				m_document.Add(m_style.CreateComment(m_report.Comment));
			}

      object model = !string.IsNullOrWhiteSpace(m_report.DUTModel) ? (object)m_report.DUTModel : new Phrase(m_sf.T("Report_DUTModelNotSet"), m_style.I);
      object serialNumber = !string.IsNullOrWhiteSpace(m_report.DUTSerialNumber) ? (object)m_report.DUTSerialNumber : new Phrase(m_sf.T("Report_DUTSerialNotSet"), m_style.I);

      var deviceTable = m_style.CreateTable(m_sf.T("Report_DeviceUnderTest").ToUpper(m_sf.Culture), new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber") });
      m_style.AddTableRow(deviceTable, new object[] { model, serialNumber });
      m_document.Add(deviceTable);

      // Devices are deduplicated with Matches, and the first matching device is the one kept. Any
      // later match is dropped even though the loop does not stop early.
      var instruments = new List<Device>();
      foreach (var instrument in m_bundle.Devices)
      {
        bool found = false;
        foreach (var existing in instruments)
        {
          if (existing.Matches(instrument))
          {
            found = true;
          }
        }
        if (!found)
        {
          instruments.Add(instrument);
        }
      }

      var instrumentTable = m_style.CreateTable(m_sf.T("Report_InstrumentDetails").ToUpper(m_sf.Culture), new object[] { m_sf.T("Report_Model"), m_sf.T("SerialNumber"), m_sf.T("CalibrationDate"), m_sf.T("CalibrationDue") });
      foreach (var instrument in instruments)
      {
        // This takes the newest detail that has a calibration date. It is null when no detail has
        // one, which makes every value below null.
        var last = instrument.Details.Where(d => d.CalibrationDate.HasValue).OrderByDescending(d => d.CalibrationDate!.Value).FirstOrDefault();

        var lastCalibrationDate = last?.CalibrationDate;
        // When no due date was recorded, the due date defaults to one year after the calibration
        // date.
        var lastCalibrationDue = last?.CalibrationDue ?? last?.CalibrationDate?.AddYears(1);
        var lastSignature = last?.Signature;

        bool isRtf = (instrument.Model?.StartsWith("RTF") ?? false);
        // A lifted comparison with a null due date is false, so an instrument without calibration
        // data never counts as legacy.
        bool isLegacyCorrupt = lastCalibrationDue <= m_signatureCutOff;

        // RTF instruments have had mismatched public keys in their databases, so do not check signature.
        // Some devices span the m_signatureCutOff, these it is not clear why they were signed and re-signed.
        // It does not impact the correctness of legacy reports, as serial and dates are not modified.
        var calPkey = SignUtilities.ProductionCalibrationPublicKey;
        bool isValidSig = false;
        // Any exception from verification is logged to the console and leaves isValidSig false, so
        // the dates show as invalid unless another rule allows them.
        try
        {
          isValidSig = lastCalibrationDate.HasValue && lastCalibrationDue.HasValue && lastSignature != null && instrument.SerialNumber != null && SignUtilities.VerifyCalibrationSignature(instrument.SerialNumber, lastCalibrationDate.Value, lastCalibrationDue.Value, calPkey, lastSignature);
        }
        catch (Exception e)
        {
          Console.WriteLine($"ProductionTestReport: Error checking cal signature: {e}");
        }

        // If none of the three conditions holds, both calibration cells read InvalidCalibration.
        bool showCalDates = isRtf || isLegacyCorrupt || isValidSig;

        object model2 = !string.IsNullOrWhiteSpace(instrument.Model) ? (object)instrument.Model : new Phrase(m_sf.T("Report_InstrumentModelNotSet"), m_style.I);
        object serialNumber2 = !string.IsNullOrWhiteSpace(instrument.SerialNumber) ? (object)instrument.SerialNumber : new Phrase(m_sf.T("Report_InstrumentSerialNotSet"), m_style.I);
        // Since last is chosen only among details with a date, NotAvailable can appear here only
        // for an RTF instrument with no calibration at all.
        object calDate = !showCalDates ? new Phrase(m_sf.T("InvalidCalibration"), m_style.I) : !lastCalibrationDate.HasValue ? new Phrase(m_sf.T("NotAvailable"), m_style.I) : m_sf.FormatDate(lastCalibrationDate.Value);
        object calDue = !showCalDates ? new Phrase(m_sf.T("InvalidCalibration"), m_style.I) : !lastCalibrationDue.HasValue ? new Phrase(m_sf.T("NotAvailable"), m_style.I) : m_sf.FormatDate(lastCalibrationDue.Value);

        m_style.AddTableRow(instrumentTable, new object[] { model2, serialNumber2, calDate, calDue });
      }
      m_document.Add(instrumentTable);

      // The step count covers every report item, including items that are not test points.
      int count = m_report.Items.Count;
      double? minStimulus = null;
      double? maxStimulus = null;
      double? maxP1 = null;
      double? maxP2 = null;
      bool passed = true;
      int? pimOrder = null;
      double? maxPIM = null;
      // These defaults are replaced only together with maxPIM, and peak is formatted only when
      // maxPIM has a value. FormatPim therefore always receives the state and result of the peak
      // test.
      var maxResult = new TestResult(Unit.dBm);
      var maxState = new State(TestType.PIM);
      foreach (var item in m_report.Items)
      {
        var point = item as TestPoint;
        if (point == null)
        {
          continue;
        }
        var test = point as Test;
        if (test != null)
        {
          var state = m_bundle.FindState(test.StateId);
          // The stimulus span runs from the smallest start of each state's first F1 range to the
          // largest end of its first F2 range. Both are in kHz.
          if (!minStimulus.HasValue || state.F1_kHz.FirstOrDefault().Start < minStimulus.Value)
          {
            minStimulus = state.F1_kHz.FirstOrDefault().Start;
          }
          if (!maxStimulus.HasValue || state.F2_kHz.FirstOrDefault().End > maxStimulus.Value)
          {
            maxStimulus = state.F2_kHz.FirstOrDefault().End;
          }
          // Tests without a setpoint are skipped, so the maximum comes only from set values.
          if (state.P1SP_dBm.HasValue && (!maxP1.HasValue || state.P1SP_dBm.Value > maxP1.Value))
          {
            maxP1 = state.P1SP_dBm!.Value;
          }
          if (state.P2SP_dBm.HasValue && (!maxP2.HasValue || state.P2SP_dBm.Value > maxP2.Value))
          {
            maxP2 = state.P2SP_dBm!.Value;
          }
          // This keeps the lowest product order seen, so states of order 3 and 5 give 3.
          if (!pimOrder.HasValue || state.Product.Order < pimOrder.Value)
          {
            pimOrder = state.Product.Order;
          }
          var result = test.Results.First();
          // Only an explicit false fails the report. Results with no Pass value, or a report
          // without tests, still show as passed.
          if (result.Pass.HasValue && result.Pass.Value == false)
          {
            passed = false;
          }
          if (test.Results.First().Maximum.HasValue)
          {
            // Ties keep the earlier test, because only a strictly greater Y replaces the peak. The
            // continue just moves on to the next item.
            if (maxPIM.HasValue && !(test.Results.First().Maximum!.Value.Y > maxPIM.Value))
            {
              continue;
            }
            maxPIM = test.Results.First().Maximum!.Value.Y;
            maxResult = test.Results.First();
            maxState = state;
          }
        }
      }

      object t1maxPower = m_sf.FormatPower(maxP1, Unit.dBm, TestType.PIM, Unit.dBm, true);
      object t2maxPower = m_sf.FormatPower(maxP2, Unit.dBm, TestType.PIM, Unit.dBm, true);
      object pim = !pimOrder.HasValue ? (object)"---" : pimOrder.Value.ToString();
      object peak = !maxPIM.HasValue ? (object)"---" : m_sf.FormatPim(maxPIM.Value, Unit.dBm, maxState, Unit.dBm, true, maxResult);

      var summaryTable = m_style.CreateTable(m_sf.T("Report_TestSummary").ToUpper(m_sf.Culture), 2);
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_NumberOfTestSteps"), m_style.TH), count.ToString() });
      // The frequencies are passed in kHz for the formatter to convert.
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_Transmitter1MinimumFrequency_MHz"), m_style.TH), m_sf.FormatFrequency(minStimulus, Unit.kHz) });
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_Transmitter1MaximumPower_dBm"), m_style.TH), t1maxPower });
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_Transmitter2MaximumFrequency_MHz"), m_style.TH), m_sf.FormatFrequency(maxStimulus, Unit.kHz) });
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_Transmitter2MaximumPower_dBm"), m_style.TH), t2maxPower });
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("Report_LowestPIMOrder"), m_style.TH), pim });
      m_style.AddTableRow(summaryTable, new object[] { new Phrase(m_sf.T("PeakPIM"), m_style.TH), peak });

      m_document.Add(summaryTable);

      var passFailMessage = new Paragraph(new Phrase(m_sf.FormatPassFailString(passed, true), m_style.PassFailLarge));
      passFailMessage.Alignment = Element.ALIGN_RIGHT;
      passFailMessage.IndentationRight = 54;
      m_document.Add(passFailMessage);

      m_document.NewPage();
    }

    void RenderBody()
    {
      // The inner loop advances i. When it breaks on an instrument change, it does not increment,
      // so the test that caused the break starts the next group.
      for (int i = 0; i < m_report.Items.Count;)
      {
        var instruments = new Dictionary<Device, DeviceDetails>();
        var group = new Queue<TestPoint>();
        for (; i < m_report.Items.Count; ++i)
        {
          var point = m_report.Items[i] as TestPoint;
          if (point == null)
          {
            continue;
          }
          var test = point as Test;
          if (test != null)
          {
            // Check if this test item uses the same instruments. If not, dequeue and print them as a group
            bool instrumentChanged = false;
            foreach (var deviceId in test.DeviceIds)
            {
              var instrument = m_bundle.FindDevice(deviceId);
              // A change is flagged only when a device already seen in this group carries
              // different details. A device not seen before just joins the group.
              if (instruments.ContainsKey(instrument!.Item1) && instruments[instrument.Item1] != instrument.Item2)
              {
                instrumentChanged = true;
                break;
              }
            }
            if (instrumentChanged)
            {
              break;
            }
            // Since it's not broken out of the loop yet, it means it's ok to enqueue this item
            // Remember the instrument
            foreach (var deviceId in test.DeviceIds)
            {
              var instrument = m_bundle.FindDevice(deviceId);
              instruments[instrument!.Item1] = instrument.Item2;
            }
          }
          // Test points that are not Test instances join the group without any instrument check.
          group.Enqueue(point);
        }

        while (group.Count > 0)
        {
          State? state = null;
          var points = new List<TestPoint>();
          var limitUnits = new List<HashSet<Unit>>();
          // The batch grows while the next point is not a Test, or while its state Matches the
          // batch's first state at the report's decimal places. For example, states A, A, B give
          // the batches [A, A] and [B].
          while (group.Count > 0 && (state == null || (group.Peek() is not Test || m_bundle.FindState((group.Peek() as Test)!.StateId).Matches(state, true, m_decimalPlaces))))
          {
            var point = group.Dequeue();

            points.Add(point);

            var test = point as Test;
            if (test != null)
            {
              var testState = m_bundle.FindState(test.StateId);
              if (state == null)
              {
                state = testState;
              }
              // limitUnits[k] gathers the unit of the k-th limit from every test in the batch. The
              // list grows to match the longest limit list.
              for (int k = 0; k < testState.Limits.Count; ++k)
              {
                if (limitUnits.Count <= k)
                {
                  limitUnits.Add(new HashSet<Unit>());
                }
                limitUnits[k].Add(testState.Limits[k].Unit);
              }
            }
          }

          IContentRenderer? contentRenderer;
          // A batch without any Test has no state. It goes to the first registered renderer, with
          // a null state.
          if (state == null)
          {
            contentRenderer = m_contentRenderers.Values.First();
          }
          else if (!m_contentRenderers.TryGetValue(state.TestType, out contentRenderer))
          {
            throw new NotSupportedException("Unsupported test type: " + state.TestType);
          }
          contentRenderer!.Render(m_writer, m_document, m_style, m_sf, m_bundle, state, points, m_bundle.Root, limitUnits);
        }
      }
    }
  }
}
