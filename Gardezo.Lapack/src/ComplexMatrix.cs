using System;
using System.Collections.Generic;

using Gardezo.Platform;

namespace Gardezo.Lapack
{
	/// <summary>
	/// Dense complex matrix indexed [row, column] from zero. New elements are zero.
	/// </summary>
	public class ComplexMatrix
	{
		private readonly ComplexNumber[,] m_data;

		/// <summary>
		/// Creates a rows-by-cols matrix of zeros.
		/// </summary>
		public ComplexMatrix(int rows, int cols)
		{
			m_data = new ComplexNumber[rows, cols];
		}

		/// <summary>
		/// Creates a column vector (n-by-1) holding the values in their order.
		/// </summary>
		public ComplexMatrix(IEnumerable<ComplexNumber> values)
		{
			List<ComplexNumber> list = new List<ComplexNumber>(values);
			m_data = new ComplexNumber[list.Count, 1];
			for (int i = 0; i < list.Count; i++)
			{
				m_data[i, 0] = list[i];
			}
		}

		public int NumRows
		{
			get { return m_data.GetLength(0); }
		}

		public int NumCols
		{
			get { return m_data.GetLength(1); }
		}

		public ComplexNumber this[int row, int col]
		{
			get { return m_data[row, col]; }
			set { m_data[row, col] = value; }
		}

		/// <summary>
		/// Matrix product A*B, computed by zgemm.
		/// </summary>
		public static ComplexMatrix operator *(ComplexMatrix a, ComplexMatrix b)
		{
			return CLAPACK.MatrixMultiply(a, b, new ComplexMatrix(a.NumRows, b.NumCols), 'N', 'N',
				ComplexMath.GetNumber(1.0, 0.0), ComplexMath.GetNumber(0.0, 0.0));
		}
	}
}
