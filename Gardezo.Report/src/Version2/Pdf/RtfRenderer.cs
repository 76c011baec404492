/*
 * Builds the RTF sections of a report, showing the state's settings and the peak PIM and peak RL
 * of each test with their distances. Each header method starts from a fixed list and removes
 * entries at the same positions as its matching data method, so the indexes in a header and its
 * data must change together. Velocity factor is dropped when the state has none; three entries are
 * dropped when the first F1 and F2 tone entries are both empty; otherwise one entry is dropped
 * when no product is set. The landscape data reuses the portrait test data for its time and peak
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using iTextSharp.text;
using iTextSharp.text.pdf;
using PointD = Gardezo.Platform.PointD;
using Rectangle = iTextSharp.text.Rectangle;

namespace Gardezo.Report.Version2.Pdf
{
	public class RtfRenderer : AbstractTestRenderer
	{
		public RtfRenderer() : base()
		{
		}

		protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf)
		{
			return sf.T(Report.TestTypeName[ TestType.RTF ] ).ToUpper( sf.Culture );
		}

		protected override Tuple<object[],float[]> GetStateColumns(State state, PdfStyle style, StringFormatter sf)
		{
			List<object> widths = new List<object> { sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"), sf.FormatIMxFrequencyString(state), sf.T("VelocityFactor"), sf.T("Range") };
			List<float> columnWidths = new List<float> { .9f, 1.3f, .9f, 1.3f, .8f, .8f };

			if( !state.VF.HasValue )
			{
				// Remove Velocity Factor and it's column.
				widths.RemoveAt(4);
				// Removing this first means the indexes below see the shortened list whether or
				// not a velocity factor exists.
				columnWidths.RemoveAt(4);
			}

			// F1_kHz and F2_kHz must each hold at least one entry, since First throws on an empty
			// sequence.
			if(state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty )
			{
				// Remove Tone Frequencies, Setpoints, and IMx Frequency and their columns.
				widths.RemoveAt(3);
				widths.RemoveAt(2);
				widths.RemoveAt(1);
				columnWidths.RemoveAt(3);
				columnWidths.RemoveAt(2);
				// Indexes are removed highest first so no removal shifts a later one; for example
				// Band, Tone, Power, IMx, Range minus 3, 2 and 1 leaves Band and Range.
				columnWidths.RemoveAt(1);
			}
			else if( state.Product == null )
			{
				// Remove Setpoints and it's column.
				widths.RemoveAt(3);
				columnWidths.RemoveAt(3);
			}

			return new Tuple<object[], float[]>(widths.ToArray(), columnWidths.ToArray());
		}

		protected override object[] GetStateData(State state, PdfStyle style, StringFormatter sf, Limit limit, HashSet<Unit> limitUnits, object[] columns)
		{
			// Works on a copy, so the caller's unit set is unchanged; a zero unit is replaced by
			// dBm before the setpoints are formatted.
			HashSet<Unit> unitCol = new HashSet<Unit>(limitUnits);
			if (unitCol.Remove(0))
				unitCol.Add(Unit.dBm);

			List<object> values = new List<object> { state.Band, sf.FormatToneFrequencies(state), sf.FormatPowerSetpoints(state, unitCol), sf.FormatRxFrequency(limit, state), sf.FormatVelocityFactor(state.VF), sf.FormatDistance(state) };

			if(!state.VF.HasValue)
			{
				// Remove Velocity Factor and it's column.
				values.RemoveAt(4);
			}

			if(state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
			{
				// Remove Tone Frequencies, Setpoints, and IMx Frequency and their values.
				values.RemoveAt(3);
				values.RemoveAt(2);
				values.RemoveAt(1);
			}
			else if( state.Product == null)
			{
				// Remove Setpoints and it's value.
				values.RemoveAt(3);
			}

			return values.ToArray();
		}

		protected override Tuple<object[],float[]> GetTestColumns(State state, PdfStyle style, StringFormatter sf, List<TestPoint> testPoints)
		{
			// The header is based on the first Test among the test points; a peak is found by its
			// measurement type.
			Test test = (Test)testPoints.Find(t => t is Test);
			PointD? maxPIM = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power)?.Maximum;  
			PointD? maxRL = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain)?.Maximum; 

			// With neither peak present, the branch shows RL; GetTestData leaves that cell empty
			// when the test has no RL result.
			if( maxPIM == null )
				return new Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakRL") }, null);
			else if( maxRL == null )
				return new Tuple<object[], float[]>(new object[] { sf.T("Time"), sf.T("PeakPIM") }, null);
			else
				return new Tuple<object[], float[]>(new object[]{ sf.T("Time"), sf.T("PeakPIM"), sf.T("PeakRL") }, null);
		}

		protected override object[] GetTestData(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
			TestResult peakPIM = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power);
			TestResult peakRL = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain);
			PointD? maxPIM = peakPIM?.Maximum;
			PointD? maxRL = peakRL?.Maximum;

			// With neither a PIM nor an RL result the peak cell is empty, matching the two-column
			// header.
			if( maxPIM == null && peakRL == null )
				return new object[] { sf.FormatDateTime( test.Time, " "), String.Empty };

			// Each peak cell is two lines: the formatted peak value, then the distance where it
			// occurred.
			if( maxPIM == null )
				return new object[] { sf.FormatDateTime( test.Time, " "), String.Format( "{0}\n{1}", sf.FormatRefCo( maxRL, peakRL.Unit, state.TestType, peakRL.Unit, true ), sf.FormatDistance( maxRL ) ) };
			else if( maxRL == null )
				return new object[] { sf.FormatDateTime( test.Time, " "), String.Format( "{0}\n{1}", sf.FormatPim( maxPIM, peakPIM.Unit, state, peakPIM.Unit, true, peakPIM ), sf.FormatDistance( maxPIM ) ) };
			else
				return new object[] { sf.FormatDateTime( test.Time, " "), String.Format( "{0}\n{1}", sf.FormatPim( maxPIM, peakPIM.Unit, state, peakPIM.Unit, true, peakPIM ), sf.FormatDistance( maxPIM ) ), String.Format( "{0}\n{1}", sf.FormatRefCo( maxRL, peakRL.Unit, state.TestType, peakRL.Unit, true ), sf.FormatDistance( maxRL ) ) };
		}

		protected override Tuple<object[], float[]> GetTestColumns_Landscape(State state, PdfStyle style, StringFormatter sf, Test test)
		{
			PointD? maxPIM = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power)?.Maximum;  
			PointD? maxRL = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.LossGain)?.Maximum; 

			List<object> widths = new List<object> { sf.T("Time"), sf.T("Band"), sf.T("ToneFrequencies"), sf.T("PowerSetpoints"), sf.FormatIMxFrequencyString(state), sf.T("VelocityFactor"), sf.T("Range") };
			// The peak columns are appended after the fixed seven, so the removals below at
			// positions 5 down to 2 never touch them.
			List<float> columnWidths = new List<float> { .66f, .66f, 1f, .73f, .66f, .53f, .53f };
			
			if(maxPIM != null)
			{ 
				widths.Add(sf.T("PeakPIM"));
				columnWidths.Add(.6f);
			}
			if(maxRL != null)
			{
				widths.Add(sf.T("PeakRL"));
				columnWidths.Add(.6f);
			}

			if(!state.VF.HasValue)
			{
				// Remove Velocity Factor and it's column.
				widths.RemoveAt(5);
				columnWidths.RemoveAt(5);
			}

			if(state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
			{
				// Remove Tone Frequencies, Setpoints, and IMx Frequency and their columns.
				widths.RemoveAt(4);
				widths.RemoveAt(3);
				widths.RemoveAt(2);
				columnWidths.RemoveAt(4);
				columnWidths.RemoveAt(3);
				columnWidths.RemoveAt(2);
			}
			else if( state.Product == null)
			{
				// Remove Setpoints and it's column.
				widths.RemoveAt(4);
				columnWidths.RemoveAt(4);
			}

			return new Tuple<object[], float[]>(widths.ToArray(), columnWidths.ToArray());
		}

		protected override object[,] GetTestData_Landscape(State state, PdfStyle style, StringFormatter sf, Test test, object[] columns)
		{
			TestResult peakPIM = test.Results.FirstOrDefault(r => r.MeasurementType == MeasurementType.Power);

			// Supplies the time (index 0) and one or two peak cells, which are placed around the
			// state columns below.
			object[] values = GetTestData(state, style, sf, test, columns);
			
			// Setpoints are formatted in the unit of the PIM result, which is null when the test
			// has none; the frequency is formatted with no limit.
			List<object> valueCols = new List<object> {values[0], state.Band, sf.FormatToneFrequencies(state), sf.FormatPowerSetpoints(state, peakPIM?.Unit), sf.FormatRxFrequency(null, state), sf.FormatVelocityFactor(state.VF), sf.FormatDistance(state), values[1] };
			
			if( values.Length > 2 ) 
				valueCols.Add( values[2] );

			if( !state.VF.HasValue )
			{
				// Remove Velocity Factor and it's value.
				valueCols.RemoveAt(5);
			}

			if(state.F1_kHz.First().IsEmpty && state.F2_kHz.First().IsEmpty)
			{
				// Remove Tone Frequencies, Setpoints, and IMx Frequency and their values.
				valueCols.RemoveAt(4);
				valueCols.RemoveAt(3);
				valueCols.RemoveAt(2);
			}
			else if( state.Product == null)
			{
				// Remove Setpoints and it's value.
				valueCols.RemoveAt(4);
			}

			// The landscape table expects a two-dimensional array, here a single row.
			object[,] tableData = new object[1, valueCols.Count];
			for (int i = 0; i < valueCols.Count; ++i)
				tableData[0, i] = valueCols[i];
			
			return tableData;
		}
	}
}
