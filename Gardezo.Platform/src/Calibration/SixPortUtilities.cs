using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Platform.Calibration
{
	/// <summary>
	/// Six-port reflectometer maths. Detector n (0 to 2: ports 3 to 5) reads, relative to the
	/// reference detector (port 6, index 3), p_n = P_n / P_6 = q_n |1 + A_n rho|^2, so
	/// p_n = q_n + F_n Re(rho) + G_n Im(rho) + H_n |rho|^2 with F_n = 2 q_n Re(A_n),
	/// G_n = -2 q_n Im(A_n) and H_n = q_n |A_n|^2. The reference detector sees the incident wave
	/// only (A_3 = 0, q_3 = 1).
	/// </summary>
	public static class SixPortUtilities
	{
		/// <summary>
		/// Circle in the reflection plane on which one detector's reading puts rho.
		/// </summary>
		public class QCircle
		{
			public ComplexNumber Centre;
			public double Radius;
		}

		/// <summary>
		/// Fits the constants from at least four standards of known reflection coefficient (least
		/// squares over all given). Too few standards or a singular fit give NaN constants.
		/// </summary>
		public static SixPortConstants CalculateConstants(Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>> calibrationMeasurements)
		{
			var c = new SixPortConstants();
			var points = calibrationMeasurements.Values.ToList();
			for (int n = 0; n < 3; n++)
			{
				double[] x = null;
				if (points.Count >= 4)
				{
					// Normal equations of p = x0 + x1 Re + x2 Im + x3 |rho|^2.
					var ata = new double[4, 4];
					var atb = new double[4];
					foreach (var point in points)
					{
						ComplexNumber rho = point.Item2;
						double[] row = { 1.0, rho.Real, rho.Imag, ComplexMath.Norm(rho) };
						double p = Ratio(point.Item1, n);
						for (int i = 0; i < 4; i++)
						{
							atb[i] += row[i] * p;
							for (int j = 0; j < 4; j++)
							{
								ata[i, j] += row[i] * row[j];
							}
						}
					}
					x = Solve(ata, atb);
				}

				if (x == null)
				{
					x = new[] { double.NaN, double.NaN, double.NaN, double.NaN };
				}

				c.q[n] = x[0];
				c.F[n] = x[1];
				c.G[n] = x[2];
				c.H[n] = x[3];
				c.A[n] = new ComplexNumber(x[1] / (2 * x[0]), -x[2] / (2 * x[0]));
			}

			c.A[3] = new ComplexNumber(0.0, 0.0);
			c.Kpwr = 1.0;
			c.RhoRef = new ComplexNumber(0.0, 0.0);
			return c;
		}

		/// <summary>
		/// Solves the three detector equations for Re(rho), Im(rho) and |rho|^2.
		/// </summary>
		public static ComplexNumber GetReflectionCoefficient(SixPortMeasurement m, SixPortConstants c)
		{
			var a = new double[3, 3];
			var b = new double[3];
			for (int n = 0; n < 3; n++)
			{
				a[n, 0] = c.F[n];
				a[n, 1] = c.G[n];
				a[n, 2] = c.H[n];
				b[n] = Ratio(m, n) - c.q[n];
			}

			double[] x = Solve(a, b);
			return x == null ? new ComplexNumber(double.NaN, double.NaN) : new ComplexNumber(x[0], x[1]);
		}

		/// <summary>
		/// One circle per detector: |rho + 1/A_n| = sqrt(p_n / q_n) / |A_n|.
		/// </summary>
		public static QCircle[] GetQCircles(SixPortMeasurement m, SixPortConstants c)
		{
			var circles = new QCircle[3];
			for (int n = 0; n < 3; n++)
			{
				circles[n] = new QCircle
				{
					Centre = -1.0 / c.A[n],
					Radius = Math.Sqrt(Ratio(m, n) / c.q[n]) / ComplexMath.Mag(c.A[n])
				};
			}
			return circles;
		}

		/// <summary>
		/// Linear interpolation of every constant between the two neighbouring frequencies; outside
		/// the table the nearest point is used. An empty table gives null.
		/// </summary>
		public static SixPortConstants Interpolate(double xpt, IList<double> xv, IList<SixPortConstants> yv)
		{
			int N = xv.Count;
			if (N == 0)
			{
				return null;
			}
			if (N == 1 || xpt <= xv[0])
			{
				return yv[0];
			}
			if (xpt >= xv[N - 1])
			{
				return yv[N - 1];
			}

			int i = 0;
			while (xpt >= xv[i + 1])
			{
				i++;
			}
			double t = (xpt - xv[i]) / (xv[i + 1] - xv[i]);
			SixPortConstants lo = yv[i], hi = yv[i + 1];
			var res = new SixPortConstants();
			for (int k = 0; k < 4; k++)
			{
				res.F[k] = lo.F[k] + t * (hi.F[k] - lo.F[k]);
				res.G[k] = lo.G[k] + t * (hi.G[k] - lo.G[k]);
				res.A[k] = lo.A[k] + t * (hi.A[k] - lo.A[k]);
			}
			for (int k = 0; k < 3; k++)
			{
				res.H[k] = lo.H[k] + t * (hi.H[k] - lo.H[k]);
				res.q[k] = lo.q[k] + t * (hi.q[k] - lo.q[k]);
			}
			res.Kpwr = lo.Kpwr + t * (hi.Kpwr - lo.Kpwr);
			res.RhoRef = lo.RhoRef + t * (hi.RhoRef - lo.RhoRef);
			return res;
		}

		// Linear power ratio of detector n to the reference detector.
		private static double Ratio(SixPortMeasurement m, int n)
		{
			return Math.Pow(10, (m[n] - m[3]) / 10);
		}

		// Gaussian elimination with partial pivoting; null when singular.
		private static double[] Solve(double[,] a, double[] b)
		{
			int n = b.Length;
			var m = (double[,])a.Clone();
			var v = (double[])b.Clone();
			for (int col = 0; col < n; col++)
			{
				int pivot = col;
				for (int r = col + 1; r < n; r++)
				{
					if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
				}
				if (Math.Abs(m[pivot, col]) < 1e-15)
				{
					return null;
				}
				if (pivot != col)
				{
					for (int k = 0; k < n; k++) { (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]); }
					(v[col], v[pivot]) = (v[pivot], v[col]);
				}
				for (int r = col + 1; r < n; r++)
				{
					double f = m[r, col] / m[col, col];
					for (int k = col; k < n; k++) m[r, k] -= f * m[col, k];
					v[r] -= f * v[col];
				}
			}
			var x = new double[n];
			for (int r = n - 1; r >= 0; r--)
			{
				double s = v[r];
				for (int k = r + 1; k < n; k++) s -= m[r, k] * x[k];
				x[r] = s / m[r, r];
			}
			return x;
		}
	}
}
