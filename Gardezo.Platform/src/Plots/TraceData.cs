using System;
using System.Collections.Generic;
using Gardezo.Platform.Units;

namespace Gardezo.Platform.Plots
{
	/// <summary>
	/// A class used to hold plot data. The data is stored in sorted lists of complex values,
	/// keyed by the X value.
	/// </summary>
	public class TraceData
	{
		public TraceData(MeasurementType type, Unit xUnit, Unit? yUnit,
		SortedList<double, ComplexNumber> points, SortedList<double, ComplexNumber> newPoints,
		bool endOfSweep, bool completeSweep,
		double? p1_dBm = null, double? p2_dBm = null, double? ifbw_kHz = null, double? hpbw_kHz = null)
		{
			Type = type;
			XUnit = xUnit;
			YUnit = yUnit;
			Points = points;
			NewPoints = newPoints;
			EndOfSweep = endOfSweep;
			CompleteSweep = completeSweep;
			P1_dBm = p1_dBm;
			P2_dBm = p2_dBm;
			IFBandwidth_kHz = ifbw_kHz;
			HPBandwidth_kHz = hpbw_kHz;
		}

		public MeasurementType Type { get; private set; }

		public Unit XUnit { get; private set; }

		public Unit? YUnit { get; private set; }

		/// <summary>
		/// With a Y unit set, values are read from their real part; without one they are treated as
		/// complex and compared by magnitude.
		/// </summary>
		public bool Scalar => YUnit != null;

		public SortedList<double, ComplexNumber> Points { get; private set; }

		public SortedList<double, ComplexNumber> NewPoints { get; private set; }

		public bool EndOfSweep { get; set; }

		public bool CompleteSweep { get; set; }

		public double? P1_dBm { get; private set; }

		public double? P2_dBm { get; private set; }

		public double? IFBandwidth_kHz { get; set; }

		public double? HPBandwidth_kHz { get; set; }

		/// <summary>
		/// Returns the range of the trace. In the case that Points is null or empty, will give the <see cref="Range.Empty"/>.
		/// <para>
		/// Assumes sweeps are uniformly spaced.
		/// </para>
		/// </summary>
		public Range Range
		{
			get
			{
				if (Points == null || Points.Count == 0) return Range.Empty;
				// Keys are sorted ascending, so the first key is the lowest X and the last is the
				// highest.
				double start = Points.Keys[0];
				double end = Points.Keys[Points.Count - 1];
				// Example: 11 points from 100 to 200 give step 10. A single point gives step 0.
				double step = Points.Count > 1 ? Math.Abs(end - start) / (Points.Count - 1) : 0.0;
				return new Range(start, end, step);
			}
		}
	}

	public static class TraceDataFormatExtensions
	{
		public static void Format(this TraceData data, Unit unit, Action<double, double> output)
		{
			foreach (KeyValuePair<double, ComplexNumber> kvp in data.Points)
				output(kvp.Key, Units.Units.Convert(new Unit?(unit), kvp.Value, data.YUnit).Real);
		}

		/// <summary>
		/// Comparison is strict, so on ties the lowest X wins. Returns null for null or empty data.
		/// </summary>
		public static Tuple<double, ComplexNumber>? Max(this TraceData data)
		{
			if (data == null || data.Points == null || data.Points.Count == 0) return null;

			KeyValuePair<double, ComplexNumber>? max = null;
			foreach (KeyValuePair<double, ComplexNumber> point in data.Points)
			{
				if (max == null)
					max = point;
				else if (data.Scalar)
				{
					if (point.Value.Real > max.Value.Value.Real)
						max = point;
				}
				else if (ComplexMath.Mag(point.Value) > ComplexMath.Mag(max.Value.Value))
					max = point;
			}

			return new Tuple<double, ComplexNumber>(max.Value.Key, max.Value.Value);
		}

		/// <summary>
		/// Computes the intersection of the X axes of two <see cref="TraceData"/> instances.
		/// </summary>
		/// <remarks>
		/// Returns <see cref="Range.Empty"/> if the traces have different type, if the X axes have different units and cannot be converted between each other, or if
		/// either trace is empty.
		/// </remarks>
		/// <param name="traceA"> first <see cref="TraceData"/>.</param>
		/// <param name="traceB"> second <see cref="TraceData"/>.</param>
		/// <returns> The intersection of the X axes.</returns>
		public static Range XIntersect(this TraceData traceA, TraceData traceB)
		{
			// First check if intersection is possible
			if (traceA == null || traceB == null || traceA.Type != traceB.Type || !traceA.XUnit.CanConvert(traceB.XUnit))
				return Range.Empty;

			Range rangeA = traceA.Range;
			Range rangeB = traceB.Range;

			if (rangeA.IsEmpty || rangeB.IsEmpty)
				return Range.Empty;

			// B's range is converted into A's X unit first, so the result is in A's unit.
			return rangeA.Intersect(traceA.XUnit.Convert(rangeB, traceB.XUnit));
		}
	}
}
