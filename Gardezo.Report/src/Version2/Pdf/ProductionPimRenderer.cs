/*
 * Supplies the PIM cells that the base test renderer lays out into PDF tables: a per-state header
 * row with band, tone frequencies, power setpoints, IM frequency and threshold, and per-test rows
 * with ports, measured powers, result and pass/fail. The portrait methods split state and test
 * data into two tables, while the landscape methods merge both into one row per test. The measured
 * P1/P2 column is optional in both layouts. The column and data methods must drop it at the same
 * index so that titles, widths and cells stay aligned. The test-row methods use only the state's
 * first limit and the test's first result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
  public class ProductionPimRenderer : AbstractTestRenderer
  {
    public ProductionPimRenderer() : base()
    {
    }

    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
    {
      // The title is looked up for the PIM test type and then translated, so every state gets the
      // same heading.
      return sf.T(Report.TestTypeName[TestType.PIM]);
    }

    protected override Tuple<object[], float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
    {
      // The five relative widths pair with the five titles, and the titles pair in order with the
      // five cells built in GetStateData.
      return new Tuple<object[], float[]>(new object[]
      {
        sf.T("Band"),
        sf.T("ToneFrequencies"),
        sf.T("PowerSetpoints"),
        sf.FormatIMxFrequencyString(state),
        sf.T("Threshold")
      },
      new float[]
      {
        0.8f,
        1.3f,
        0.8f,
        1.3f,
        0.8f
      });
    }

    protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
    {
      // The set is copied so that the remap below leaves the caller's set untouched, because the
      // original set still goes to FormatPimThreshold.
      var units = new HashSet<Unit>(limitUnits);
      // Absolute is replaced by dBm only for the setpoint column. For example, {Absolute, dBc}
      // becomes {dBc, dBm}, while the threshold still sees Absolute.
      if (units.Remove(Unit.Absolute))
      {
        units.Add(Unit.dBm);
      }
      return new object[]
      {
        state.Band,
        sf.FormatToneFrequencies(state, "\n"),
        sf.FormatPowerSetpoints(state, units, "\n", "/"),
        sf.FormatRxFrequency(limit, state, "\n"),
        sf.FormatPimThreshold(state, limit, limitUnits, " ")
      };
    }

    /// <summary>
    /// Drops the P1/P2 column when no test in the group has a measured P1
    /// or P2; GetTestData detects this by a column count of 4.
    /// </summary>
    protected override Tuple<object[], float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
    {
      // The P1/P2 title sits at index 2. When state is null, the results title is built from an
      // empty limit-type list.
      var titles = new List<object>
      {
        sf.T("Stimulus"),
        sf.T("Response"),
        string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
        sf.FormatResultsTitle((state == null ? new List<LimitType>() : state.UniqueLimitTypes)),
        sf.T("Result")
      };
      // Only Test points are searched, for any result with P1 or P2. If none in the whole group
      // has one, the column is removed, and null widths are returned.
      if (testPoints.Find(t => t is Test && ((Test)t).Results.Find(r => r.P1_dBm.HasValue || r.P2_dBm.HasValue) != null) == null)
      {
        titles.RemoveAt(2);
      }
      return new Tuple<object[], float[]>(
        titles.ToArray(),
        null
      );
    }

    protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
    {
      // First throws when the state has no limits or the test has no results, so both lists must
      // be non-empty.
      var limit = state.Limits.First();
      var result = test.Results.First();
      // The powers cell is blank for a test without measured powers, even when the column is kept
      // because another test in the group has them.
      var data = new List<object>
      {
        state.TxPort,
        state.RxPort,
        result.P1_dBm.HasValue || result.P2_dBm.HasValue ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
        sf.FormatPimResult(state, limit, result),
        new Phrase(sf.FormatPassFailString(result, true), style.H1)
      };
      // Four columns means GetTestColumns removed P1/P2, so cell 2 is removed too, leaving four
      // cells that match the four titles.
      if (columns.Length == 4)
      {
        data.RemoveAt(2);
      }
      return data.ToArray();
    }

    protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
    {
      var limit = state.Limits.First();
      var result = test.Results.First();
      // These landscape titles see a single test, so the P1/P2 column is kept or dropped per test
      // rather than per group.
      var titles = new List<object>
      {
        sf.T("Stimulus"),
        sf.T("Response"),
        sf.T("Band"),
        sf.T("ToneFrequencies"),
        sf.T("PowerSetpoints"),
        sf.FormatIMxFrequencyString(state),
        string.Format("{0}\n{1}", sf.T("P1"), sf.T("P2")),
        sf.FormatResultsTitle(state.UniqueLimitTypes),
        sf.T("Threshold"),
        sf.T("Result")
      };
      // One width per title; index 6 is removed alongside title 6 when no powers were
      // measured.
      var widths = new List<float>
      {
        0.5f,
        0.5f,
        0.5f,
        1.16f,
        0.6f,
        0.66f,
        0.6f,
        0.66f,
        0.66f,
        0.5f
      };
      // This uses the same condition as GetTestData_Landscape, so both methods remove index 6 and
      // leave nine titles, nine widths and nine cells.
      if (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue)
      {
        titles.RemoveAt(6);
        widths.RemoveAt(6);
      }
      return new Tuple<object[], float[]>(
        titles.ToArray(),
        widths.ToArray()
      );
    }

    protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
    {
      var limit = state.Limits.First();
      var result = test.Results.First();
      // The setpoint and threshold cells use the result's own unit, unlike the portrait state row,
      // which uses the collected limit units.
      var data = new List<object>
      {
        state.TxPort,
        state.RxPort,
        state.Band,
        sf.FormatToneFrequencies(state, "\n"),
        sf.FormatPowerSetpoints(state, result.Unit, "\n"),
        sf.FormatRxFrequency(limit, state, "\n"),
        result.P1_dBm.HasValue || result.P2_dBm.HasValue ? sf.FormatPowers(result, TestType.PIM, "\n") : "",
        sf.FormatPimResult(state, limit, result),
        sf.FormatPimThreshold(state, limit, result.Unit),
        new Phrase(sf.FormatPassFailString(result, true), style.H1)
      };
      if (!result.P1_dBm.HasValue && !result.P2_dBm.HasValue)
      {
        data.RemoveAt(6);
      }
      // The output is a single row of 10 or 9 cells, one row per test.
      var output = new object[1, data.Count];
      for (int i = 0; i < data.Count; ++i) { output[0, i] = data[i]; }
      return output;
    }
  }
}
