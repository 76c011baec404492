/*
 * Reads a legacy plot export, given as comma-separated text, into a PlotData holding one Trace per
 * recognised block of points. CsvToTable first turns the text into a rectangular grid of cells.
 * ReadCsv then scans the grid in column pairs for header rows followed by numeric rows, collecting
 * OldTraceData. After that it maps each block to a measurement type, infers the x unit from the
 * numbers themselves and builds a TraceData. Main writes two random return-loss traces in that
 * layout and reads them back as a round-trip check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;
using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version2
{
    /// <summary>
    /// One trace block as read from the grid, before any unit or measurement type is chosen; Points
    /// stay in file row order, not sorted.
    /// </summary>
    internal class OldTraceData
    {
        public string Title;
        public string XAxis;
        public string YAxis;

        public readonly List<PointD> Points = new List<PointD>();
    }

    internal class UpgradeUtils
    {
        /// <summary>
        /// Splits on CRLF, CR or LF and then on every comma, with no handling of quotes, and pads
        /// short rows with empty strings to the width of the longest. For "a,b\nc" the grid is 2 by
        /// 2 and cell [1,1] is "". A trailing newline yields a final row of empty cells.
        /// </summary>
        private static string[,] CsvToTable(string csv)
        {
            var lines = csv.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Select(line => line.Split(',')).ToList();
            var rows = lines.Count;
            int cols = 0;
            for (int r = 0; r < rows; ++r)
            {
                cols = Math.Max(cols, lines[r].Length);
            }
            var table = new string[rows, cols];
            for (int r = 0; r < rows; ++r)
            {
                var line = lines[r];
                for (int c = 0; c < cols; ++c)
                {
                    table[r, c] = c < line.Length ? line[c] ?? "" : "";
                }
            }
            return table;
        }


        // All legacy data files encoded all traces with their front ends. The first pair will be title, x axis and y axis. All further pairs will just be title.
        public static PlotData ReadCsv(string csv, TestType testType, Unit yUnit, double? distance_m, double? p1_dBm, double? p2_dBm)
        {
            // A block is a title row, an axis row and then data rows, all in columns c and c+1.
            // Several blocks may be stacked in one column pair, and pairs are stepped two columns
            // at a time, so an odd last column is ignored.
            var table = CsvToTable(csv);
            int rows = table.GetLength(0);
            int cols = table.GetLength(1);

            List<OldTraceData> traces = new List<OldTraceData>();
            // titleMatch accepts text whose first character is neither '[' nor a digit; pointMatch
            // accepts optional whitespace, an optional minus and then a digit.
            Regex titleMatch = new Regex(@"^[^\[0-9]");
            Regex pointMatch = new Regex(@"^[\s]*-?[0-9]");
            for (int c = 0; c + 1 < cols; c += 2)
            {
                for (int r = 0; r + 2 < rows;)
                {
                    // A non-blank header cell starting with a digit or '[' ends this column pair;
                    // blank header cells pass, so an empty title still opens a block.
                    if ((!String.IsNullOrWhiteSpace(table[r, c]) && !titleMatch.IsMatch(table[r, c]))
                        || (!String.IsNullOrWhiteSpace(table[r + 1, c]) && !titleMatch.IsMatch(table[r + 1, c]))
                        || (!String.IsNullOrWhiteSpace(table[r + 1, c + 1]) && !titleMatch.IsMatch(table[r + 1, c + 1])))
                    {
                        break; // this is just the end of the visible data
                    }
                    var trace = new OldTraceData { Title = table[r, c], XAxis = table[r + 1, c], YAxis = table[r + 1, c + 1] };
                    r += 2;
                    // Data ends at the first row whose column c does not look numeric, and r stays
                    // there, so that row is tried next as a new title.
                    for (; r < rows && pointMatch.IsMatch(table[r, c]); ++r)
                    {
                        // A row whose x or y fails to convert, such as a blank y, is dropped but
                        // still consumed.
                        try
                        {
                            double x = Convert.ToDouble(table[r, c], CultureInfo.InvariantCulture);
                            double y = Convert.ToDouble(table[r, c + 1], CultureInfo.InvariantCulture);
                            trace.Points.Add(new PointD(x, y));
                        }
                        catch { }
                    }
                    // Dropping blocks without points keeps Min and Max below from running on an
                    // empty list.
                    if (trace.Points.Count > 0)
                    {
                        traces.Add(trace);
                    }
                }
            }

            var result = new PlotData();
            for (int t = 0; t < traces.Count; ++t)
            {
                var trace = traces[t];
                Platform.MeasurementType measurementType;
                // Any test type not listed throws, but only once at least one block was read,
                // since this runs per trace.
                switch (testType)
                {
                    case TestType.CableLoss: measurementType = Platform.MeasurementType.CableLoss; break;
                    case TestType.DTF: measurementType = Platform.MeasurementType.DTF; break;
                    case TestType.RL: measurementType = Platform.MeasurementType.ReturnLoss; break;
                    case TestType.Tx: measurementType = Platform.MeasurementType.Transmission; break;
                    case TestType.Rx: measurementType = Platform.MeasurementType.Spectrum; break;
                    case TestType.PIM: measurementType = Platform.MeasurementType.PIM; break;
                    case TestType.SweptPIM: measurementType = Platform.MeasurementType.SweptPIM; break;
                    case TestType.RTF:
                        var titleTrim = (trace.Title ?? "").Trim();
                        if (titleTrim.StartsWith("PIM"))
                        {
                            measurementType = Platform.MeasurementType.DTP;
                        }
                        else if (titleTrim.StartsWith("RL"))
                        {
                            measurementType = Platform.MeasurementType.DTF;
                        }
                        else
                        {
                            // RTF traces titled with neither "PIM" nor "RL" are left out of the
                            // result.
                            continue;
                        }
                        break;
                    default: throw new NotSupportedException();
                }

                // Do not trust the unit cell in the CSV, determine units manually
                Unit xUnit;
                if (measurementType == Platform.MeasurementType.DTF || measurementType == Platform.MeasurementType.DTP)
                {
                    // may be meters or feet, choose the one that is closest
                    var end_m = trace.Points.LastOrDefault().X;
                    var d_m = distance_m ?? 0;
                    var d_ft = Unit.ft.Convert(d_m, Unit.m);

                    // Picks whichever reading of the expected distance, meters or d_ft, lies
                    // closer to the last x value. If d_ft is about 328.1 for a distance of 100, an
                    // end of 98 gives errors 2 and 230.1, so meters. A null distance counts as 0,
                    // and ties go to meters.
                    var dErr_m = Math.Abs(end_m - d_m);
                    var dErr_ft = Math.Abs(end_m - d_ft);
                    xUnit = dErr_m <= dErr_ft ? Unit.m : Unit.ft;
                }
                else
                {
                    var frequency_MHz = trace.Points.FirstOrDefault().X;
                    if (frequency_MHz == 0)
                    {
                        // nothing to go on
                        xUnit = Unit.Unknown;
                    }
                    else
                    {
                        // Under 100 becomes kHz, under 100000 MHz, under 100000000 GHz, larger
                        // THz: 850 gives 2 and MHz, 50 gives 1 and kHz, 2400000 gives 6 and GHz.
                        var log = Math.Floor(Math.Log10(Math.Abs(frequency_MHz)));
                        if (log < 2)
                        {
                            xUnit = Unit.kHz;
                        }
                        else if (log < 5)
                        {
                            xUnit = Unit.MHz;
                        }
                        else if (log < 8)
                        {
                            xUnit = Unit.GHz;
                        }
                        else
                        {
                            xUnit = Unit.THz;
                        }
                    }
                }

                // For legacy legacy reports, RTF cable loss test. It will use dB/m when set to dB/kfeet
                // however, the data in the CSV is still linear dB. The standard Tx/Rx cable loss test will
                // still be using dB/kfeet.
                Unit yTrueUnit = testType == TestType.RTF && measurementType == Platform.MeasurementType.DTF ? Unit.dB : yUnit;

                // SortedList orders points by x and throws ArgumentException on a repeated key, so
                // two rows with the same x in one block make ReadCsv throw.
                var points = new SortedList<double, ComplexNumber>();
                foreach (var p in trace.Points)
                {
                    points.Add(p.X, new ComplexNumber(p.Y, 0));
                }

                // Min and Max throw on an empty trace. A title block with no points is therefore
                // not added to the traces above.
                var xRange = new Range(trace.Points.Min(p => p.X), trace.Points.Max(p => p.X));
                var yRange = new Range(trace.Points.Min(p => p.Y), trace.Points.Max(p => p.Y));

                var data = new TraceData(measurementType, xUnit, yTrueUnit, points, new SortedList<double, ComplexNumber>(), true, true, p1_dBm, p2_dBm);

                result.Traces.Add(new Trace(data, null, null)
                {
                    ZoomX = xRange,
                    ZoomY = yRange
                });
            }

            return result;
        }

        /// <summary>
        /// Fails by exception if ReadCsv returns fewer traces than were written.
        /// </summary>
        public static void Main(string[] args)
        {
            var random = new Random();
            var plotData = new PlotData();
            var traceCount = 2;
            var pointCount = 10;
            for (int traceIndex = 0; traceIndex < traceCount; ++traceIndex)
            {
                var points = new SortedList<double, ComplexNumber>();
                for (int i = 0; i < pointCount; ++i)
                {
                    points.Add(GetRandomFrequency_MHz(random), GetRandomLoss_dB(random));
                }
                var data = new TraceData(Platform.MeasurementType.ReturnLoss, Unit.MHz, Unit.dB, points, new SortedList<double, ComplexNumber>(), true, true);
                plotData.Traces.Add(new Trace(data, null, null));
            }

            var sb = new StringBuilder();
            // For two traces the title row is ",,", three empty cells, which pass the blank-title
            // test in ReadCsv.
            sb.AppendLine(string.Join(",,", plotData.Traces.Select(t => "")));
            sb.AppendLine(string.Join(",", plotData.Traces.Select(t => t.Data.XUnit.GetCategory().ToString() + "," + t.Data.YUnit.GetCategory().ToString())));
            // Row pIndex puts the pIndex-th point of every trace side by side as x,y pairs; Keys
            // is sorted, so each trace's rows ascend in x.
            for (int pIndex = 0; pIndex < pointCount; pIndex++)
            {
                for (int tIndex = 0; tIndex < traceCount; tIndex++)
                {
                    sb.Append(plotData.Traces[tIndex].Data.Points.Keys[pIndex]);
                    sb.Append(",");
                    sb.Append(plotData.Traces[tIndex].Data.Points.Values[pIndex].Real);
                    sb.Append(tIndex == traceCount - 1 ? "\n" : ",");
                }
            }

            // Frequencies from 100 up to below 10000 give an order of magnitude of 2 or 3, so
            // ReadCsv infers MHz, as written.
            PlotData readPlotData = ReadCsv(sb.ToString(), TestType.RL, Unit.dB, null, GetRandomPower_dB(random), GetRandomPower_dB(random));

            // Every written trace must have been read back
            for (int traceIndex = 0; traceIndex < plotData.Traces.Count; ++traceIndex)
            {
                // Indexing throws ArgumentOutOfRangeException if fewer traces came back.
                _ = readPlotData.Traces[traceIndex].Data;
            }
        }

        private static double GetRandomFrequency_MHz(Random random = null)
        {
            // Ranges from 100 up to but not including 10000; without a Random a new one is made
            // per call.
            return Math.Round(((random ?? new Random()).NextDouble() * 9.9 + 0.1) * 1000, 6);
        }

        private static ComplexNumber GetRandomLoss_dB(Random random = null)
        {
            // Loss lies in (-40, 0], as the real part with zero imaginary part.
            return new ComplexNumber(Math.Round((random ?? new Random()).NextDouble() * -40, 6), 0);
        }

        private static double GetRandomPower_dB(Random random = null)
        {
            return Math.Round((random ?? new Random()).NextDouble() * 23.0 + 20.0, 6);
        }
    }
}
