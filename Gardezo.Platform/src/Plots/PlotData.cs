/*
 * Converts a plot's traces and limit lines to and from a grouped CSV text form. ToCsv builds a
 * header group with the content type and version, then one group per trace holding its properties
 * and its marker, power-measurement and data tables, then an optional limits group, and hands the
 * list to CsvUtils.Serialize. FromCsv reverses this: it checks the header in the first group,
 * rejects newer versions, rebuilds each trace from its group, then reads the limits. Numbers are
 * written and parsed with the invariant culture, so a file reads back the same in any locale.
 * Markers refer to each other by Id, and those references are resolved only after all of a trace's
 * markers have been read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Gardezo.Platform.Csv;
using Gardezo.Platform.Units;

namespace Gardezo.Platform.Plots
{
	/// <summary>
	/// Holds the traces and limits of one plot. The constructor creates both lists empty, and
	/// because the fields are readonly, callers fill these lists rather than replace them.
	/// </summary>
	public class PlotData
	{
		/// <summary>
		/// Value of the Content property in the header group; FromCsv rejects any file whose header
		/// carries a different value.
		/// </summary>
		private const string CONTENT_TYPE = "PlotData";
		/// <summary>
		/// Written to the header through the invariant culture; FromCsv refuses files with a higher
		/// version and reads only this exact version.
		/// </summary>
		private const double CURRENT_VERSION = 1.0;

		private const string TAG_CONTENT = "Content";
		private const string TAG_VERSION = "Version";
		private const string TAG_TRACE = "Trace";
		private const string TAG_TYPE = "Type";
		private const string TAG_XUNIT = "XUnit";
		private const string TAG_YUNIT = "YUnit";
		private const string TAG_P1_DBM = "P1_dBm";
		private const string TAG_P2_DBM = "P2_dBm";
		private const string TAG_VISIBLE = "Visible";
		private const string TAG_ZOOMX = "ZoomX";
		private const string TAG_ZOOMY = "ZoomY";
		private const string TAG_MARKERS = "Markers";
		private const string TAG_IF_BANDWIDTH_KHZ = "IFBandwidth_kHz";
		private const string TAG_HP_BANDWIDTH_KHZ = "HPBandwidth_kHz";

		private const string TAG_POWER_MEASUREMENTS = "PowerMeasurements";

		private const string TAG_DATA = "Data";
		/// <summary>
		/// Column names shared by the marker and power-measurement tables; COLUMN_TYPE is also
		/// reused by the limits table.
		/// </summary>
		private const string COLUMN_ID = "Id";
		private const string COLUMN_TYPE = "Type";
		private const string COLUMN_X = "X";
		private const string COLUMN_Y = "Y";
		private const string COLUMN_REF = "Ref";
		private const string COLUMN_RANGE = "Range";

		private const string TAG_LIMITS = "Limits";

		/// <summary>
		/// Columns used only by the limits table, which also reuses TAG_XUNIT and TAG_YUNIT as
		/// column names.
		/// </summary>
		private const string COLUMN_LABEL = "Label";
		private const string COLUMN_X1 = "X1";
		private const string COLUMN_X2 = "X2";
		private const string COLUMN_Y1 = "Y1";
		private const string COLUMN_Y2 = "Y2";
		private const string COLUMN_RIPPLE = "Ripple";
		private const string COLUMN_TOLERANCE = "Tolerance";
		private const string COLUMN_MEASUREMENT_TYPE = "MeasurementType";

		public readonly List<Trace> Traces;
		public readonly List<Limit> Limits;

		public PlotData()
		{
			Traces = new List<Trace>();
			Limits = new List<Limit>();
		}

		/// <summary>
		/// Serializes every trace that has data, followed by all limits, into one CSV string.
		/// Throws InvalidOperationException if a trace holds non-scalar data.
		/// </summary>
		public string ToCsv()
		{
			List<CsvGroup> items = new List<CsvGroup>();

			// File header
			CsvGroup group = new CsvGroup();
			group.Items.Add(new CsvProperty() { Name = TAG_CONTENT, Value = CONTENT_TYPE });
			group.Items.Add(new CsvProperty() { Name = TAG_VERSION, Value = CURRENT_VERSION.ToString(CultureInfo.InvariantCulture) });
			items.Add(group);

			// Traces
			foreach (Trace trace in Traces)
			{
				// A trace without data is skipped entirely, so its markers, zoom and visibility
				// are not written either.
				if (trace.Data == null)
					continue;
				// The data table stores only the real part of each point, so non-scalar data is
				// refused rather than cut down.
				if (!trace.Data.Scalar)
					throw new InvalidOperationException("Plot data cannot be complex");

				CsvGroup traceGroup = new CsvGroup() { Name = TAG_TRACE };
				traceGroup.Items.Add(new CsvProperty() { Name = TAG_TYPE, Value = trace.Data.Type.ToString() });
				traceGroup.Items.Add(new CsvProperty() { Name = TAG_XUNIT, Value = trace.Data.XUnit.ToString() });
				traceGroup.Items.Add(new CsvProperty() { Name = TAG_YUNIT, Value = trace.Data.YUnit.ToString() });
				// The two power values are written as a pair whenever either one is set, with an
				// unset value written as an empty string; FromCsv reads a blank value back as
				// null.
				if ((trace.Data.P1_dBm != null) || (trace.Data.P2_dBm != null))
				{
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_P1_DBM, Value = (trace.Data.P1_dBm != null ? trace.Data.P1_dBm.Value.ToString(CultureInfo.InvariantCulture) : "") });
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_P2_DBM, Value = (trace.Data.P2_dBm != null ? trace.Data.P2_dBm.Value.ToString(CultureInfo.InvariantCulture) : "") });
				}
				if (trace.Data.IFBandwidth_kHz != null)
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_IF_BANDWIDTH_KHZ, Value = trace.Data.IFBandwidth_kHz.Value.ToString(CultureInfo.InvariantCulture) });
				if (trace.Data.HPBandwidth_kHz != null)
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_HP_BANDWIDTH_KHZ, Value = trace.Data.HPBandwidth_kHz.Value.ToString(CultureInfo.InvariantCulture) });
				// A null Visible writes no property, and FromCsv then leaves visibility null.
				if (trace.Visible != null)
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_VISIBLE, Value = trace.Visible.Value ? "True" : "False" });
				// A zoom range is written as "start:end", so a start of 1.5 and an end of 3 become
				// "1.5:3", which FromCsv reads back with Range.Parse.
				if (!Range.IsNullOrEmpty(trace.ZoomX))
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_ZOOMX, Value = trace.ZoomX.Start.ToString(CultureInfo.InvariantCulture) + ":" + trace.ZoomX.End.ToString(CultureInfo.InvariantCulture) });
				if (!Range.IsNullOrEmpty(trace.ZoomY))
					traceGroup.Items.Add(new CsvProperty() { Name = TAG_ZOOMY, Value = trace.ZoomY.Start.ToString(CultureInfo.InvariantCulture) + ":" + trace.ZoomY.End.ToString(CultureInfo.InvariantCulture) });

				// Markers
				if (trace.Markers.Count > 0)
				{
					CsvTable markers = new CsvTable() { Name = TAG_MARKERS };
					markers.Columns.AddRange(new string[] { COLUMN_ID, COLUMN_TYPE, COLUMN_X, COLUMN_Y, COLUMN_REF });
					// A reference is stored as the referenced marker's Id, or as an empty cell
					// when there is none; FromCsv resolves these Ids in a second pass.
					markers.Data.AddRange(trace.Markers.Select(marker => new string[]
					{
						marker.Id,
						marker.Type.ToString(),
						marker.X.ToString(CultureInfo.InvariantCulture),
						marker.Y.ToString(CultureInfo.InvariantCulture),
						(marker.Reference == null ? "" : marker.Reference.Id)
					}));
					traceGroup.Items.Add(markers);
				}

				// Power Measurements
				if (trace.PowerMeasurements.Count > 0)
				{
					CsvTable measurements = new CsvTable() { Name = TAG_POWER_MEASUREMENTS };
					measurements.Columns.AddRange(new string[] { COLUMN_ID, COLUMN_TYPE, COLUMN_RANGE });
					// A null range becomes an empty cell, which FromCsv reads back as a null
					// range.
					measurements.Data.AddRange(trace.PowerMeasurements.Select(pm => new string[]
					{
						pm.Id,
						pm.Type.ToString(),
						(pm.Range_kHz == null ? "" : pm.Range_kHz.Start.ToString(CultureInfo.InvariantCulture) + ":" + pm.Range_kHz.End.ToString(CultureInfo.InvariantCulture))
					}));
					traceGroup.Items.Add(measurements);
				}

				// Data
				CsvTable data = new CsvTable() { Name = TAG_DATA };
				// These headers name the unit categories for a reader only; FromCsv reads the data
				// table by position (row[0], row[1]), not by header.
				data.Columns.AddRange(new string[] { trace.Data.XUnit.GetCategory().ToString(), trace.Data.YUnit.GetCategory().ToString() });
				// Each row is the x key and the real part of the point's value.
				data.Data.AddRange(trace.Data.Points.Select(point => new string[] { point.Key.ToString(CultureInfo.InvariantCulture), point.Value.Real.ToString(CultureInfo.InvariantCulture) }));
				traceGroup.Items.Add(data);

				items.Add(traceGroup);
			}

			// Limits
			if (Limits.Count > 0)
			{
				// The group and the table both carry the name "Limits"; FromCsv finds the group by
				// that name and then the table inside it.
				CsvGroup limitGroup = new CsvGroup() { Name = TAG_LIMITS };
				CsvTable limitTable = new CsvTable() { Name = TAG_LIMITS };
				limitTable.Columns.AddRange(new string[] { COLUMN_ID, COLUMN_LABEL, COLUMN_X1, COLUMN_X2, COLUMN_Y1, COLUMN_Y2, COLUMN_RIPPLE, COLUMN_TOLERANCE, COLUMN_TYPE, COLUMN_MEASUREMENT_TYPE, TAG_XUNIT, TAG_YUNIT });
				limitTable.Data.AddRange(Limits.Select(limit => new string[]
				{
					limit.Id,
					limit.Label,
					limit.X1.ToString(CultureInfo.InvariantCulture),
					limit.X2.ToString(CultureInfo.InvariantCulture),
					limit.Y1.ToString(CultureInfo.InvariantCulture),
					limit.Y2.ToString(CultureInfo.InvariantCulture),
					limit.Ripple.ToString(CultureInfo.InvariantCulture),
					limit.Tolerance.ToString(CultureInfo.InvariantCulture),
					limit.Type.ToString(),
					limit.MeasurementType.ToString(),
					limit.XUnit.ToString(),
					limit.YUnit.ToString()
				}));
				limitGroup.Items.Add(limitTable);
				items.Add(limitGroup);
			}

			// Turn everything into one long string
			return CsvUtils.Serialize(items);
		}

		/// <summary>
		/// Rebuilds a PlotData from text written by ToCsv. Throws InvalidOperationException when
		/// the content tag is missing or wrong, the version is missing, corrupt, newer or unknown,
		/// or a marker reference cannot be found. Malformed numbers or enum names let the parse
		/// exceptions propagate.
		/// </summary>
		public static PlotData FromCsv(string csv)
		{
			List<CsvGroup> items = CsvUtils.Deserialize(csv);
			// The header must be the first group; if deserialization yields no groups, items[0]
			// throws.
			CsvProperty prop = items[0].Items.Find(i => i.Name == TAG_CONTENT) as CsvProperty;
			if (prop == null)
				throw new InvalidOperationException("Content property missing");
			if (prop.Value != CONTENT_TYPE)
				throw new InvalidOperationException(string.Format("Invalid file contents \"{0}\". Only \"{1}\" format is supported", prop.Value ?? "", CONTENT_TYPE));

			prop = items[0].Items.Find(i => i.Name == TAG_VERSION) as CsvProperty;
			double version = 0.0;
			// The text "1" parses to 1.0 and passes. A version below 1.0 also passes this check
			// but then falls into the "Unknown plot data version" branch.
			if ((prop == null) || (!double.TryParse(prop.Value, CultureInfo.InvariantCulture, out version)))
				throw new InvalidOperationException("Version property missing or corrupt");
			if (version > CURRENT_VERSION)
				throw new InvalidOperationException("Newer plot data format version found. Software upgrade required.");

			PlotData plotData = new PlotData();
			if (version == 1.0)
			{
				// v1.0 CSV plot data
				foreach (var csvGroup in items.Where(g => g.Name == TAG_TRACE))
				{
					if (csvGroup.Name != TAG_TRACE)
						continue;

					// Traces
					bool? visible = null;
					CsvProperty visibleProp = csvGroup.Items.Find(item => item.Name == TAG_VISIBLE) as CsvProperty;
					// Only the exact text "True" gives true; any other value, including "true",
					// gives false.
					if (visibleProp != null)
						visible = visibleProp.Value == "True";
					// Whitespace is stripped before parsing, so a type name written with spaces
					// between its words still matches. The Type, XUnit and YUnit properties are
					// required, and a missing one makes these lines throw.
					MeasurementType type = Enum.Parse<MeasurementType>(Regex.Replace((csvGroup.Items.Find(item => item.Name == TAG_TYPE) as CsvProperty).Value, @"\s+", ""));
					CsvProperty propXUnit = csvGroup.Items.Find(item => item.Name == TAG_XUNIT) as CsvProperty;
					CsvProperty propYUnit = csvGroup.Items.Find(item => item.Name == TAG_YUNIT) as CsvProperty;
					Unit xUnit = Enum.Parse<Unit>(propXUnit.Value.Trim());
					Unit yUnit = Enum.Parse<Unit>(propYUnit.Value.Trim());
					var p1Prop = csvGroup.Items.Find(item => item.Name == TAG_P1_DBM) as CsvProperty;
					var p2Prop = csvGroup.Items.Find(item => item.Name == TAG_P2_DBM) as CsvProperty;
					double? p1_dbm = null;
					double? p2_dBm = null;

					// A blank value means "not set", which matches the empty placeholder that
					// ToCsv writes for an unset power value.
					if (p1Prop != null && string.IsNullOrWhiteSpace(p1Prop.Value) == false)
						p1_dbm = double.Parse(p1Prop.Value, CultureInfo.InvariantCulture);

					if (p2Prop != null && string.IsNullOrWhiteSpace(p2Prop.Value) == false)
						p2_dBm = double.Parse(p2Prop.Value, CultureInfo.InvariantCulture);

					var ifBandwidth = csvGroup.Items.Find(item => item.Name == TAG_IF_BANDWIDTH_KHZ) as CsvProperty;
					double? ifBandwidth_kHz = null;
					if (ifBandwidth != null && string.IsNullOrWhiteSpace(ifBandwidth.Value) == false)
						ifBandwidth_kHz = double.Parse(ifBandwidth.Value, CultureInfo.InvariantCulture);

					var hpBandwidth = csvGroup.Items.Find(item => item.Name == TAG_HP_BANDWIDTH_KHZ) as CsvProperty;
					double? hpBandwidth_kHz = null;
					if (hpBandwidth != null && string.IsNullOrWhiteSpace(hpBandwidth.Value) == false)
						hpBandwidth_kHz = double.Parse(hpBandwidth.Value, CultureInfo.InvariantCulture);

					Range zoomX = null;
					Range zoomY = null;
					var xProp = csvGroup.Items.Find(item => item.Name == TAG_ZOOMX) as CsvProperty;
					var yProp = csvGroup.Items.Find(item => item.Name == TAG_ZOOMY) as CsvProperty;
					// A zoom value that fails to parse is ignored, leaving that zoom null instead
					// of failing the whole load.
					if (xProp?.Value != null)
					{
						try
						{
							zoomX = Range.Parse(xProp.Value);
						}
						catch { }
					}
					if (yProp?.Value != null)
					{
						try
						{
							zoomY = Range.Parse(yProp.Value);
						}
						catch { }
					}

					// Markers
					List<Marker> markers = new List<Marker>();
					// Holds each marker's reference Id at the same index as the marker. References
					// are resolved only after every marker exists, because a marker may refer to
					// one listed after it.
					List<string> refs = new List<string>();
					CsvTable markerData = csvGroup.Items.Find(item => item.Name == TAG_MARKERS) as CsvTable;
					if (markerData != null)
					{
						foreach (CsvTable.Row row in markerData.Rows)
						{
							markers.Add(new Marker(row[COLUMN_ID])
							{
								Type = Enum.Parse<MarkerType>(row[COLUMN_TYPE]),
								X = double.Parse(row[COLUMN_X], CultureInfo.InvariantCulture),
								Y = double.Parse(row[COLUMN_Y], CultureInfo.InvariantCulture)
							});
							refs.Add(row[COLUMN_REF]);
						}
						for (int i = 0; i < markers.Count; i++)
						{
							if (!string.IsNullOrWhiteSpace(refs[i]))
							{
								// References are looked up by Id only among the markers of the
								// same trace; an unknown Id throws.
								markers[i].Reference = markers.Find(m => m.Id == refs[i]);
								if (markers[i].Reference == null)
									throw new InvalidOperationException("Cannot find marker reference");
							}
						}
					}

					// Power measurements
					List<PowerMeasurement> measurements = new List<PowerMeasurement>();
					CsvTable pmData = csvGroup.Items.Find(item => item.Name == TAG_POWER_MEASUREMENTS) as CsvTable;
					if (pmData != null)
					{
						foreach (CsvTable.Row row in pmData.Rows)
						{
							string id = row[COLUMN_ID];
							PowerMeasurementType pmType = Enum.Parse<PowerMeasurementType>(row[COLUMN_TYPE]);
							Range range_kHz = null;
							// The cell holds "start:end", so "100:200" gives Range(100, 200). A
							// cell without a colon, or with parts that fail to parse, leaves the
							// range null.
							string[] freqs = row[COLUMN_RANGE]?.Split(':');
							if ((freqs != null) && (freqs.Length > 1))
							{
								try
								{
									range_kHz = new Range(double.Parse(freqs[0], CultureInfo.InvariantCulture), double.Parse(freqs[1], CultureInfo.InvariantCulture));
								}
								catch { }
							}

							measurements.Add(new PowerMeasurement(id, range_kHz) { Type = pmType });
						}
					}

					// Trace Data
					TraceData data = null;
					CsvTable dataTable = csvGroup.Items.Find(item => item.Name == TAG_DATA) as CsvTable;
					// Keying by x keeps the points sorted by x whatever the row order; a repeated
					// x value makes Add throw.
					SortedList<double, ComplexNumber> points = new SortedList<double, ComplexNumber>();
					if (dataTable != null)
					{
						foreach (var row in dataTable.Data)
						{
							double x = double.Parse(row[0], CultureInfo.InvariantCulture);
							double y = double.Parse(row[1], CultureInfo.InvariantCulture);
							// The data is stored as scalar, so each y value becomes a complex
							// number with a zero imaginary part.
							points.Add(x, new ComplexNumber(y, 0));
						}
					}
					data = new TraceData(type, xUnit, yUnit, points, new SortedList<double, ComplexNumber>(), true, true, p1_dbm, p2_dBm, ifBandwidth_kHz, hpBandwidth_kHz);
					plotData.Traces.Add(new Trace(data, markers, measurements) { Visible = visible, ZoomX = zoomX, ZoomY = zoomY });
				}
			}
			else
				throw new InvalidOperationException("Unknown plot data version");

			// Limits
			CsvGroup limitsGroup = items.FirstOrDefault(x => x.Name == TAG_LIMITS);
			// Limits are read after all traces. Only the first Limits group is used, and if the
			// group or its table is absent, Limits stays empty.
			CsvTable limitsTable = limitsGroup?.Items.FirstOrDefault(x => x.Name == TAG_LIMITS) as CsvTable;
			if (limitsTable != null)
			{
				// Every column must be present and must parse; a single bad row makes FromCsv
				// throw.
				plotData.Limits.AddRange(limitsTable.Rows.Select(row => new Limit(row[COLUMN_ID])
				{
					Label = row[COLUMN_LABEL],
					X1 = double.Parse(row[COLUMN_X1], CultureInfo.InvariantCulture),
					X2 = double.Parse(row[COLUMN_X2], CultureInfo.InvariantCulture),
					Y1 = double.Parse(row[COLUMN_Y1], CultureInfo.InvariantCulture),
					Y2 = double.Parse(row[COLUMN_Y2], CultureInfo.InvariantCulture),
					Ripple = double.Parse(row[COLUMN_RIPPLE], CultureInfo.InvariantCulture),
					Tolerance = double.Parse(row[COLUMN_TOLERANCE], CultureInfo.InvariantCulture),
					Type = Enum.Parse<LimitType>(row[COLUMN_TYPE]),
					MeasurementType = Enum.Parse<MeasurementType>(row[COLUMN_MEASUREMENT_TYPE]),
					XUnit = Enum.Parse<Unit>(row[TAG_XUNIT]),
					YUnit = Enum.Parse<Unit>(row[TAG_YUNIT])
				}));
			}

			return plotData;
		}
	}
}
