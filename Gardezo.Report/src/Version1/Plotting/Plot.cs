using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Gardezo.Platform;

namespace Gardezo.Report.Version1.Plotting
{
	/// <summary>
	///   The data of a plot image: its traces, saved beside the image as CSV.
	/// </summary>
	public class Plot
	{
		public List<PlotTrace> Traces { get; private set; }

		public Plot()
		{
			Traces = new List<PlotTrace>();
		}

		/// <summary>
		///   Each trace takes a pair of columns: a title row, an axis-name row, then its points.
		/// </summary>
		public string WriteCSV()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(string.Join(",", Traces.Select(t => t.Title + ",")));
			sb.AppendLine(string.Join(",", Traces.Select(t => t.XAxis + "," + t.YAxis)));
			int rows = Traces.Count == 0 ? 0 : Traces.Max(t => t.Points.Count);
			for (int r = 0; r < rows; r++)
			{
				sb.AppendLine(string.Join(",", Traces.Select(t => r < t.Points.Count
					? string.Format(CultureInfo.InvariantCulture, "{0},{1}", t.Points[r].X, t.Points[r].Y)
					: ",")));
			}
			return sb.ToString();
		}
	}

	/// <summary>
	///   One plotted line with its axis names.
	/// </summary>
	public class PlotTrace
	{
		public string Title { get; set; }
		public string XAxis { get; set; }
		public string YAxis { get; set; }
		public List<PointD> Points { get; private set; }

		public PlotTrace()
		{
			Points = new List<PointD>();
		}
	}
}
