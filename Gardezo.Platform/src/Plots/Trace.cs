using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Platform.Plots
{
	/// <summary>
	/// Trace class used to keep all information related to one <see cref="TraceData"/> group.
	/// It contains:
	/// <list type="bullet">
	///		<item>Markers associated </item>
	/// </list>
	/// </summary>
	public class Trace
	{
		public TraceData Data;

		public readonly List<Marker> Markers;

		public readonly List<PowerMeasurement> PowerMeasurements;

		/// <summary>
		/// The lists are copied, so later changes to the caller's lists do not reach the trace;
		/// null gives an empty list.
		/// </summary>
		public Trace(TraceData data, List<Marker> markers, List<PowerMeasurement> powerMeasurements)
		{
			Data = data;

			if (markers == null)
			{
				Markers = new List<Marker>();
			}
			else
			{
				Markers = new List<Marker>(markers);
			}

			if (powerMeasurements == null)
			{
				PowerMeasurements = new List<PowerMeasurement>();
			}
			else
			{
				PowerMeasurements = new List<PowerMeasurement>(powerMeasurements);
			}
		}

		/// <summary>
		/// Trace visibility refers only visibility on plots. This property will
		/// not be affected with experiment abort or measurement abort.
		/// </summary>
		public bool? Visible { get; set; }

		public Range ZoomX { get; set; }

		public Range ZoomY { get; set; }

		/// <summary>
		/// Y is the real part for scalar data and the magnitude otherwise. The value is null when
		/// there is no data or no points.
		/// </summary>
		public PointD? Maximum
		{
			get
			{
				var maximum = Data?.Max();
				if (maximum is null)
					return null;

				double x = maximum.Item1;
				double y = Data.Scalar
					? maximum.Item2.Real
					: ComplexMath.Mag(maximum.Item2);
				return new PointD(x, y);
			}
		}
	}
}
