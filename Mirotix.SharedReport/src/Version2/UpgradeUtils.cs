/*
 * Turns plot data saved as CSV text in an older layout into PlotData traces. CsvToTable makes the
 * text a rectangular grid of strings. ReadCsv scans that grid in column pairs for header blocks
 * followed by numeric rows, maps each block to a measurement type, guesses its X unit from the
 * values and stores the points with zoom ranges. Main writes random traces in that layout and
 * reads them back through ReadCsv, using the GetRandom helpers for values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2
{
    class UpgradeUtils
    {
        /// <summary>
        /// Splits on CRLF, CR or LF, then on every comma with no quoting, and pads short rows with
        /// empty strings to the widest row. Example: 'a,b\nc' gives a 2x2 table whose cell [1,1] is
        /// ''.
        /// </summary>
        static string[,] CsvToTable(string csv)
        {
            var lines = csv.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Select(line => line.Split(',')).ToList();

            int rows = lines.Count;
            int columns = 0;

            for (int i = 0; i < rows; ++i) {
                columns = Math.Max(columns, lines[i].Length);
            }

            var table = new string[rows, columns];

            for (int i = 0; i < rows; ++i) {
                var tokens = lines[i];
                for (int j = 0; j < columns; ++j) {
                    table[i, j] = j < tokens.Length ? tokens[j] ?? "" : "";
                }
            }

            return table;
        }

        /// <summary>
        /// Columns c and c+1 are an X and a Y column; an odd last column is ignored. A block is a
        /// title row, an axis-label row and numeric rows, and blocks may repeat down the same pair,
        /// each becoming one trace unless dropped below.
        /// </summary>
        public static PlotData ReadCsv(string csv, TestType testType, Unit yUnit, double? distance_m, double? p1_dBm, double? p2_dBm)
        {
            var table = CsvToTable(csv);
            var rows = table.GetLength(0);
            var columns = table.GetLength(1);
            var traces = new List<OldTraceData>();
            // Header cells are blank or start with neither '[' nor a digit; data cells start,
            // after optional spaces, with an optional minus and a digit.
            var titleRx = new Regex(@"^[^\[0-9]");
            var dataRx = new Regex(@"^[\s]*-?[0-9]");

            for (int c = 0; c + 1 < columns; c += 2) {
                int r = 0;
                // At least one row must follow the two header rows; a pair whose first cell starts
                // with a digit yields no trace.
                while (r + 2 < rows
                    && (string.IsNullOrWhiteSpace(table[r + 0, c + 0]) || titleRx.IsMatch(table[r + 0, c + 0]))
                    && (string.IsNullOrWhiteSpace(table[r + 1, c + 0]) || titleRx.IsMatch(table[r + 1, c + 0]))
                    && (string.IsNullOrWhiteSpace(table[r + 1, c + 1]) || titleRx.IsMatch(table[r + 1, c + 1])))
                {
                    var data = new OldTraceData {
                        Title = table[r + 0, c + 0],
                        XAxis = table[r + 1, c + 0],
                        YAxis = table[r + 1, c + 1]
                    };
                    r += 2;
                    while (r < rows && dataRx.IsMatch(table[r + 0, c + 0])) {
                        // A row that doesn't parse with invariant culture, such as one with an
                        // empty Y cell, is dropped but still consumed.
                        try {
                            var x = Convert.ToDouble(table[r + 0, c + 0], CultureInfo.InvariantCulture);
                            var y = Convert.ToDouble(table[r + 0, c + 1], CultureInfo.InvariantCulture);
                            data.Points.Add(new PointD(x, y));
                        }
                        catch {
                        }
                        ++r;
                    }
                    traces.Add(data);
                }
            }
            var newPlotData = new PlotData();

            for (int i = 0; i < traces.Count; ++i) {
                var oldTraceData = traces[i];
                MeasurementType measurementType;

                switch (testType) {
                    case TestType.CableLoss:
                        measurementType = MeasurementType.CableLoss;
                        break;
                    case TestType.DTF:
                        measurementType = MeasurementType.DTF;
                        break;
                    case TestType.RL:
                        measurementType = MeasurementType.RL;
                        break;
                    case TestType.Tx:
                        measurementType = MeasurementType.Tx;
                        break;
                    case TestType.Rx:
                        measurementType = MeasurementType.Rx;
                        break;
                    case TestType.PIM:
                        measurementType = MeasurementType.PIM;
                        break;
                    case TestType.SweptPIM:
                        measurementType = MeasurementType.SweptPIM;
                        break;
                    // RTF files mix traces: a title starting with PIM becomes swept RTF, one
                    // starting with RL becomes DTF, and any other title is skipped via continue on
                    // the for loop.
                    case TestType.RTF:
                        var title = (oldTraceData.Title ?? "").Trim();
                        if (title.StartsWith("PIM")) {
                            measurementType = MeasurementType.RTF_Swept;
                        }
                        else if (title.StartsWith("RL")) {
                            measurementType = MeasurementType.DTF;
                        }
                        else {
                            continue;
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
                Unit xUnits;

                // Distance units are guessed: the distance is read as miles and converted to feet,
                // and the unit whose value lies nearer the last X wins. Example: distance 1 gives
                // 5280 ft, and a last X of 5200 is 80 from feet but 5199 from miles, so feet; with
                // no distance both are 0 and the tie picks feet.
                if (measurementType == MeasurementType.DTF || measurementType == MeasurementType.RTF_Swept) {
                    var x = oldTraceData.Points.LastOrDefault().X;
                    var distance_mi = distance_m ?? 0;
                    var distance_ft = UnitExtensions.Convert(Unit.Miles, distance_mi, Unit.Feet);
                    var dmimx = Math.Abs(x - distance_mi);
                    var dftmx = Math.Abs(x - distance_ft);
                    xUnits = (dmimx < dftmx) ? Unit.Miles : Unit.Feet;
                }
                else {
                    var x = oldTraceData.Points.FirstOrDefault().X;
                    if (x == 0) {
                        xUnits = Unit.None;
                    }
                    else {
                        // The frequency unit follows the order of magnitude of the first X: 1850
                        // gives log10 about 3.27, floored to 3, so MHz; below 100 is GHz, from
                        // 100000 kHz, from 100000000 Hz. A first X of 0 gets no unit.
                        var decibel = Math.Floor(Math.Log10(Math.Abs(x)));
                        if (decibel < 2) {
                            xUnits = Unit.GHz;
                        }
                        else if (decibel < 5) {
                            xUnits = Unit.MHz;
                        }
                        else if (decibel < 8) {
                            xUnits = Unit.kHz;
                        }
                        else {
                            xUnits = Unit.Hz;
                        }
                    }
                }
                // RL traces from an RTF file are dB whatever yUnit says.
                var traceYUnits = testType == TestType.RTF && measurementType == MeasurementType.DTF ? Unit.dB : yUnit;
                // Y becomes the real part of a complex point; SortedList.Add throws
                // ArgumentException on a repeated X.
                var points = new SortedList<double, ComplexNumber>();
                foreach (var p in oldTraceData.Points) {
                    points.Add(p.X, new ComplexNumber(p.Y, 0));
                }

                // Min and Max throw on an empty sequence, so a header followed by no parsable rows
                // is skipped as a trace.
                if (!oldTraceData.Points.Any()) {
                    continue;
                }
                var zoomX = new Range(oldTraceData.Points.Min(p => p.X), oldTraceData.Points.Max(p => p.X));
                var zoomY = new Range(oldTraceData.Points.Min(p => p.Y), oldTraceData.Points.Max(p => p.Y));

                var td = new TraceData(0, measurementType, xUnits, traceYUnits, points,
                    true, true, p1_dBm, p2_dBm, null, null);
                newPlotData.Traces.Add(new Trace(td, null, null) { ZoomX = zoomX, ZoomY = zoomY });
            }
            return newPlotData;
        }

        public static void Main(string[] args)
        {
            var rand = new Random();
            var data = new PlotData();
            var numTraces = 2;
            var numPoints = 10;

            for (int i = 0; i < numTraces; ++i) {
                var points = new SortedList<double, ComplexNumber>();
                for (int j = 0; j < numPoints; ++j) {
                    points.Add(
                        GetRandomFrequency_MHz(rand),
                        GetRandomLoss_dB(rand)
                        );
                }
                var td = new TraceData(0, MeasurementType.RL, Unit.MHz, Unit.dB, points, true, true, null, null, null, null);
                data.Traces.Add(new Trace(td, null, null));
            }

            var sb = new StringBuilder();
            // For two traces the first row is ',,', three empty cells, and the next row holds the
            // X and Y unit categories of each trace.
            sb.AppendLine(string.Join(",,", data.Traces.Select(t => "")));
            sb.AppendLine(string.Join(",", data.Traces.Select(t => t.Data.XUnit.GetCategory() + "," + t.Data.YUnit.GetCategory())));

            for (int p = 0; p < numPoints; ++p) {
                for (int t = 0; t < numTraces; ++t) {
                    // Row p carries point p of each trace, X then Y, so trace t fills columns 2t
                    // and 2t+1.
                    sb.Append(data.Traces[t].Data.Points.Keys[p]);
                    sb.Append(",");
                    sb.Append(data.Traces[t].Data.Points.Values[p].Real);
                    sb.Append(t == numTraces - 1 ? "\n" : ",");
                }
            }

            // CsvToTable splits on CRLF and LF alike, so the mixed line endings written above
            // parse the same.
            var data2 = UpgradeUtils.ReadCsv(sb.ToString(), TestType.RL, Unit.dB, null, GetRandomPower_dB(rand), GetRandomPower_dB(rand));

            for (int t = 0; t < data.Traces.Count; ++t) {
                var points1 = data.Traces[t].Data.Points;
                var points2 = data2.Traces[t].Data.Points;

                for (int p = 0; p < points1.Count; ++p) {
                }
            }
        }
        static double GetRandomFrequency_MHz(Random random = null)
        {
            random = random ?? new Random();
            // NextDouble in [0,1) scales to [0.1,10), then times 1000 gives about 100 to 10000.
            return Math.Round((random.NextDouble() * (10 - 0.1) + 0.1) * 1000, 6);
        }

        static ComplexNumber GetRandomLoss_dB(Random random = null)
        {
            random = random ?? new Random();
            // Between -40 and 0 dB, in the real part.
            return new ComplexNumber(Math.Round(random.NextDouble() * -40, 6), 0);
        }
        static double GetRandomPower_dB(Random random = null)
        {
            random = random ?? new Random();
            // About 20 to 43.
            return Math.Round(random.NextDouble() * 23 + 20, 6);
        }
    }
}
