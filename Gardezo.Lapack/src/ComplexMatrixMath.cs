using System;
using System.Globalization;
using System.Text;

using Gardezo.Platform;

namespace Gardezo.Lapack
{
	/// <summary>
	/// Matrix helpers used by the spectral estimators: reflection, conjugation, the discrete
	/// Fourier transform and text output.
	/// </summary>
	public static class ComplexMatrixMath
	{
		/// <summary>
		/// Forward uses exp(-j*2*pi*k*n/L); Inverse uses exp(+j*2*pi*k*n/L) and divides by the
		/// number of input points, so a tone of amplitude A over the input reads A at its bin
		/// whatever the zero padding.
		/// </summary>
		public enum FFTDirection
		{
			Forward,
			Inverse
		}

		/// <summary>
		/// The n-by-n exchange matrix (ones on the anti-diagonal). Multiplying on the right
		/// reverses the column order.
		/// </summary>
		public static ComplexMatrix ReflectionMatrix(int n)
		{
			ComplexMatrix J = new ComplexMatrix(n, n);
			for (int i = 0; i < n; i++)
			{
				J[i, n - 1 - i] = ComplexMath.GetNumber(1.0, 0.0);
			}
			return J;
		}

		/// <summary>
		/// Element-wise complex conjugate; the shape is unchanged.
		/// </summary>
		public static ComplexMatrix ComplexConjugate(ComplexMatrix Mat)
		{
			ComplexMatrix result = new ComplexMatrix(Mat.NumRows, Mat.NumCols);
			for (int i = 0; i < Mat.NumRows; i++)
			{
				for (int j = 0; j < Mat.NumCols; j++)
				{
					result[i, j] = ComplexMath.Conj(Mat[i, j]);
				}
			}
			return result;
		}

		/// <summary>
		/// Conjugate (Hermitian) transpose: an m-by-n matrix gives n-by-m.
		/// </summary>
		public static ComplexMatrix ConjugateTranspose(ComplexMatrix Mat)
		{
			ComplexMatrix result = new ComplexMatrix(Mat.NumCols, Mat.NumRows);
			for (int i = 0; i < Mat.NumRows; i++)
			{
				for (int j = 0; j < Mat.NumCols; j++)
				{
					result[j, i] = ComplexMath.Conj(Mat[i, j]);
				}
			}
			return result;
		}

		/// <summary>
		/// The (n*padFactor)-by-n DFT matrix: multiplying an n-by-1 vector by it gives the same
		/// result as FFT(vector, padFactor, direction).
		/// </summary>
		public static ComplexMatrix FourierMatrix(int n, int padFactor, FFTDirection direction)
		{
			int length = n * padFactor;
			double sign = (direction == FFTDirection.Forward) ? -1.0 : 1.0;
			double scale = (direction == FFTDirection.Forward) ? 1.0 : 1.0 / n;
			ComplexMatrix F = new ComplexMatrix(length, n);
			for (int k = 0; k < length; k++)
			{
				for (int m = 0; m < n; m++)
				{
					// k*m is reduced modulo the length first so that large products keep their
					// precision in the angle.
					long km = ((long)k * m) % length;
					F[k, m] = scale * ComplexMath.ExpJ(sign * 2.0 * Math.PI * km / length);
				}
			}
			return F;
		}

		/// <summary>
		/// Transforms the first column of Mat, zero-padded to padFactor times its length, and
		/// returns the spectrum as a column vector of that padded length.
		/// </summary>
		public static ComplexMatrix FFT(ComplexMatrix Mat, int padFactor, FFTDirection direction)
		{
			int n = Mat.NumRows;
			int length = n * padFactor;
			double sign = (direction == FFTDirection.Forward) ? -1.0 : 1.0;
			double[] re = new double[length];
			double[] im = new double[length];
			for (int i = 0; i < n; i++)
			{
				re[i] = Mat[i, 0].Real;
				im[i] = Mat[i, 0].Imag;
			}

			if ((length & (length - 1)) == 0)
			{
				Radix2(re, im, sign);
			}
			else
			{
				Bluestein(re, im, sign);
			}

			double scale = (direction == FFTDirection.Forward) ? 1.0 : 1.0 / n;
			ComplexMatrix result = new ComplexMatrix(length, 1);
			for (int k = 0; k < length; k++)
			{
				result[k, 0] = ComplexMath.GetNumber(re[k] * scale, im[k] * scale);
			}
			return result;
		}

		/// <summary>
		/// Writes the real parts to [0] and the imaginary parts to [1]: one matrix row per line
		/// (CRLF), columns separated by tabs, numbers in the invariant culture.
		/// </summary>
		public static StringBuilder[] MatrixToString(ComplexMatrix Mat, string format)
		{
			StringBuilder[] sb = new StringBuilder[] { new StringBuilder(), new StringBuilder() };
			for (int i = 0; i < Mat.NumRows; i++)
			{
				for (int j = 0; j < Mat.NumCols; j++)
				{
					string separator = (j < Mat.NumCols - 1) ? "\t" : "\r\n";
					sb[0].Append(Mat[i, j].Real.ToString(format, CultureInfo.InvariantCulture) + separator);
					sb[1].Append(Mat[i, j].Imag.ToString(format, CultureInfo.InvariantCulture) + separator);
				}
			}
			return sb;
		}

		/// <summary>
		/// In-place unscaled radix-2 transform; the length must be a power of two.
		/// </summary>
		private static void Radix2(double[] re, double[] im, double sign)
		{
			int length = re.Length;
			for (int i = 1, j = 0; i < length; i++)
			{
				int bit = length >> 1;
				for (; (j & bit) != 0; bit >>= 1)
				{
					j ^= bit;
				}
				j ^= bit;
				if (i < j)
				{
					(re[i], re[j]) = (re[j], re[i]);
					(im[i], im[j]) = (im[j], im[i]);
				}
			}

			for (int size = 2; size <= length; size <<= 1)
			{
				double angle = sign * 2.0 * Math.PI / size;
				for (int start = 0; start < length; start += size)
				{
					for (int k = 0; k < size / 2; k++)
					{
						double wr = Math.Cos(angle * k);
						double wi = Math.Sin(angle * k);
						int a = start + k;
						int b = a + size / 2;
						double tr = re[b] * wr - im[b] * wi;
						double ti = re[b] * wi + im[b] * wr;
						re[b] = re[a] - tr;
						im[b] = im[a] - ti;
						re[a] += tr;
						im[a] += ti;
					}
				}
			}
		}

		/// <summary>
		/// In-place unscaled transform of any length, as a chirp convolution done with radix-2
		/// transforms (Bluestein).
		/// </summary>
		private static void Bluestein(double[] re, double[] im, double sign)
		{
			int length = re.Length;
			int size = 1;
			while (size < 2 * length - 1)
			{
				size <<= 1;
			}

			// Chirp c[n] = exp(sign*j*pi*n^2/length); n^2 is reduced modulo 2*length.
			double[] cr = new double[length];
			double[] ci = new double[length];
			for (int n = 0; n < length; n++)
			{
				long n2 = ((long)n * n) % (2L * length);
				double angle = sign * Math.PI * n2 / length;
				cr[n] = Math.Cos(angle);
				ci[n] = Math.Sin(angle);
			}

			double[] ar = new double[size], ai = new double[size];
			double[] br = new double[size], bi = new double[size];
			for (int n = 0; n < length; n++)
			{
				ar[n] = re[n] * cr[n] - im[n] * ci[n];
				ai[n] = re[n] * ci[n] + im[n] * cr[n];
			}
			br[0] = cr[0];
			bi[0] = -ci[0];
			for (int n = 1; n < length; n++)
			{
				br[n] = br[size - n] = cr[n];
				bi[n] = bi[size - n] = -ci[n];
			}

			Radix2(ar, ai, -1.0);
			Radix2(br, bi, -1.0);
			for (int k = 0; k < size; k++)
			{
				double tr = ar[k] * br[k] - ai[k] * bi[k];
				ai[k] = ar[k] * bi[k] + ai[k] * br[k];
				ar[k] = tr;
			}
			Radix2(ar, ai, 1.0);

			for (int k = 0; k < length; k++)
			{
				double xr = ar[k] / size;
				double xi = ai[k] / size;
				re[k] = xr * cr[k] - xi * ci[k];
				im[k] = xr * ci[k] + xi * cr[k];
			}
		}
	}
}
