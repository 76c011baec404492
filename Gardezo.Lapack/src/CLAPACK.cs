using System;
using System.Runtime.InteropServices;

using Gardezo.Platform;

namespace Gardezo.Lapack
{
	/// <summary>
	/// This class contains methods for calling LAPACK routines.
	/// </summary>
	public class CLAPACK
	{
		/// <summary>
		/// Values match the CBLAS storage-order constants. Only ColMajor is passed to the native
		/// routines here; RowMajor is used only by the conversion helpers below.
		/// </summary>
		enum CBLAS_ORDER : byte
		{
			CblasRowMajor = 101,	// Row-Major Storage
			CblasColMajor = 102		// Column-Major Storage
		}
		/// <summary>
		/// Values match the CBLAS transpose constants. MatrixMultiply passes plain 'N', 'T' and 'C'
		/// characters instead of these.
		/// </summary>
		enum CBLAS_TRANSPOSE : byte
		{
			CblasNoTrans = 111,		// No transpose
			CblasTrans = 112,		// Transpose
			CblasConjTrans = 113	// Conjugate transpose
		}
		

		#region LINEAR EQUATIONS and LINEAR LEAST SQUARES PROBLEMS

		#region P/Invokes

		/// <summary>
		/// Solves A*X = B in place. On return A holds the LU factors and b holds the solution, so
		/// callers pass copies.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_dgesv_([In] int N,
			[In] int nrhs,
			[In] double[] A,
			[In] int lda,
			[In, Out] int[] ipiv,
			[In, Out] double[] b,
			[In] int ldb,
			out int info);

		/// <summary>
		/// Complex form of dgesv. ComplexNumber must have the same memory layout as a native double
		/// complex, because arrays of it are marshalled directly.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_zgesv_([In] int N,
			[In] int nrhs,
			[In] ComplexNumber[] A,
			[In] int lda,
			[In, Out] int[] ipiv,
			[In, Out] ComplexNumber[] b,
			[In] int ldb,
			out int info);

		/// <summary>
		/// AB is overwritten with the band LU factors and b is overwritten with the solution. ldab
		/// must be at least 2*KL+KU+1, because the top KL rows are workspace for fill-in.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_dgbsv_([In] int N,
			[In] int KL,
			[In] int KU,
			[In] int nrhs,
			[In, Out] double[] AB,
			[In] int ldab,
			[In, Out] int[] ipiv,
			[In, Out] double[] b,
			[In] int ldb, out
			int info);

		// C = LU where L is unit lower triangular and U is an upper triangular banded matrix (eventually tri-diagonal). Here A = [sub-diagonal|main-diagonal|super-diagonal].
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_dgtsv_([In] int N,
			[In] int nrhs,
			[In, Out] double[] dl,
			[In, Out] double[] dm,
			[In, Out] double[] du,
			[In, Out] double[] b,
			[In] int ldb,
			out int info);

		/// <summary>
		/// zgesdd destroys a on exit. The work, rwork and iwork sizes are set by the caller, and
		/// they must be at least the minimum needed for the chosen jobz.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_zgesdd_([In] char jobz,
			[In] int m,
			[In] int n,
			[In, Out] ComplexNumber[] a,
			[In] int lda,
			[In, Out] double[] s,
			[In, Out] ComplexNumber[] u,
			[In] int ldu,
			[In, Out] ComplexNumber[] vt,
			[In] int ldvt,
			[In, Out] ComplexNumber[] work,
			[In] int lwork,
			[In, Out] double[] rwork,
			[In, Out] int[] iwork,
			out int info);

		/// <summary>
		/// b must have room for max(M,N) rows, because the N-by-nrhs solution is written back into
		/// it. rank receives the effective rank found from rcond.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_zgelsd_([In] int m,
			[In] int n,
			[In] int nrhs,
			[In, Out] ComplexNumber[] a,
			[In] int lda,
			[In, Out] ComplexNumber[] b,
			[In] int ldb,
			[In, Out] double[] s,
			[In] double rcond,
			out int rank,
			[In, Out] ComplexNumber[] work,
			[In] int lwork,
			[In, Out] double[] rwork,
			[In, Out] int[] iwork,
			out int info);

		#endregion

		/// <summary>
		/// Computes a solution of a linear system of equations, A*X = B, where A is an n-by-n matrix and B is a constant vector.
		/// </summary>
		/// <remarks>This version accepts and returns standard 2D real arrays with no specified order of data.</remarks>
		/// <param name="Am">Display</param>
		/// <param name="bv">Display</param>
		/// <returns>Display</returns>
		public static double[] SolveLinear(double[,] Am, double[] bv)
		{
			// Only a single right-hand side is supported. bv gives both the system order n and the
			// length of the result.
			double[] Avect, bvect;

			// Get number of columns in the constants vector bv.
			int ncol_bv = bv.Length;

			// For this version we always assume that bv is a single column vector.
			int nrhs = 1;

			// Get array lengths.
			int n = ncol_bv;
			// For one right-hand side, the leading dimensions equal n, so a square matrix packs
			// with no padding.
			int ldb = ncol_bv;
			int lda = ncol_bv;

			// Set up array of integer pivot indices.
			int[] ipiv = new int[ncol_bv];

			// The routine does in-place calculations.
			int ldb_bv = ncol_bv;

			string message;

			// Am must hold exactly n*n elements. This checks the total count only, so a 2-by-8
			// array would pass for n = 4.
			if (Am.Length != ncol_bv * ncol_bv)
			{
				message = "dgesv_: Coefficient matrix and constant vector have incompatible dimensions.";
				throw new CLAPACKException(message);
			}

			// SGESV computes the solution to a real system of n linear equations A*X = B, where A is an n-by-n matrix and B is an nrhs constants vector.
			// The LU decomposition with partial pivoting and row interchanges is used to factor A as A = P * L * U, where P is a
			// permutation matrix, L is unit lower triangular matrix, and U is upper triangular matrix.  The factored form of A is then
			// used to solve the system of equations A * X = B.
			//
			//      SUBROUTINE SGESV( N, NRHS, A, LDA, IPIV, B, LDB, INFO )
			//      INTEGER            INFO, LDA, LDB, N, NRHS
			//      INTEGER            IPIV( * )
			//      REAL               A( LDA, * ), B( LDB, * )
			//
			//  N      Number of linear equations and number of rows of A; N >= 0.
			//  NRHS   Number of columns of B, i.e., number of right hand sides; NRHS >= 0.
			//  A      Array size = lda * n. On entry, A contains the n-by-n coefficient matrix A. On exit, the factors L and U from the factorization A = P*L*U;
			//         the unit diagonal elements of L are not stored.
			//  LDA    The leading dimension of the array A, lda >= max(1,N).
			//  IPIV   Array dimension = (nmodes). On exit it contains the pivot indices that define the permutation matrix P; row i of the matrix was
			//         interchanged with row IPIV(i).
			//  B      Array size = ldb * nrhs. O > n. On entry, the n-by-nrhs right hand side matrix B. On exit, if INFO = 0, the n-by-nrhs solution matrix
			//         B. The solution vectors are stored in the columns of the array B.
			//  LDB    The leading dimension of the array B (equal to the length of the RHS vector) >= max(1,N).
			//  INFO   = 0: successful exit.
			//         < 0: If INFO = -i, the i-th argument had an illegal value.
			//         > 0: If INFO = i, U(i,i) is exactly zero. The factorization has been completed, but the factor U is exactly singular, and the solution
			//        has not been computed.
			//
			// The returned array is the same, except that here b=x. On exit, if INFO=0, RHS matrix B is overwritten with the solution matrix X.

			int info;

			// Set up doubles arrays to pass to DGESV.
			Avect = MatrixToVector(Am, ncol_bv, ncol_bv, CBLAS_ORDER.CblasColMajor);
			// b is copied so that the in-place solve leaves the caller's bv unchanged.
			bvect = new double[ncol_bv];
			for (int i = 0; i < ncol_bv; i++)
			{
				bvect[i] = bv[i];
			}

			// The return value of the native call is ignored. Failure is reported only through
			// info.
			gardezo_dgesv_(n, nrhs, Avect, lda, ipiv, bvect, ldb_bv, out info);

			// A negative info marks a bad argument by its 1-based position. A positive info is the
			// 1-based index of a zero pivot on U's diagonal.
			if (info != 0)
			{
				if (info < 0)
				{
					message = "dgesv_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					message = "dgesv_: U(" + info.ToString() + "," + info.ToString() + ") is exactly zero. The factorization has been completed, but the factor U is exactly singular, so the solution could not be computed.";
				}
				throw new CLAPACKException(message);
			}

			// On success the copied right-hand side holds the solution x.
			return bvect;
		}
		/// <summary>
		/// Computes a solution of a complex linear system of equations, A*X = B, where A is an n-by-n matrix and B is a constant vector.
		/// </summary>
		public static ComplexMatrix SolveLinear(ComplexMatrix Am, ComplexMatrix bv)
		{
			// Arrays to pass to ZGESV.
			ComplexNumber[] Avect, bvect;

			// Get number of columns in the constants vector bv.
			int ncol_bv = bv.NumRows;	//If you change the constants vector data type from ComplexMatrix, change this.

			// For this version we always assume that bv is a single column vector.
			int nrhs = 1;

			// The routine does in-place calculations.
			int ldb_bv = ncol_bv;

			// Get LAPACK array lengths.
			int n = ncol_bv;
			int ldb = ncol_bv;
			int lda = ncol_bv;

			// Set up array of integer pivot indices.
			int[] ipiv = new int[ncol_bv];

			string message;

			ComplexMatrix x;

			// Make sure Am is square.
			if (Am.NumRows != Am.NumCols || Am.NumCols != bv.NumRows)
			{
				message = "zgesv_: Coefficient matrix and constant vector have incompatible dimensions.";
				throw new CLAPACKException(message);
			}

			// SGESV computes the solution to a real system of n linear equations A*X = B, where A is an n-by-n matrix and B is an nrhs constants vector.
			// The LU decomposition with partial pivoting and row interchanges is used to factor A as A = P * L * U, where P is a
			// permutation matrix, L is unit lower triangular matrix, and U is upper triangular matrix.  The factored form of A is then
			// used to solve the system of equations A * X = B.
			//
			//      SUBROUTINE ZGESV( N, NRHS, A, LDA, IPIV, B, LDB, INFO )
			//      INTEGER            INFO, LDA, LDB, N, NRHS
			//      INTEGER            IPIV( * )
			//      COMPLEX            A( LDA, * ), B( LDB, * )
			//
			//  N      Number of linear equations and number of rows of A; N >= 0.
			//  NRHS   Number of columns of B, i.e., number of right ("left") hand sides; NRHS >= 0.
			//  A      Array size = lda * n. On entry, A contains the n-by-n coefficient matrix A. On exit, the factors L and U from the factorization
			//         A = P*L*U; the unit diagonal elements of L are not stored.
			//  LDA    The leading dimension of the array A, lda >= max(1,N).
			//  IPIV   Array dimension = (nmodes). On exit it contains the pivot indices that define the permutation matrix P; row i of the matrix was
			//         interchanged with row IPIV(i).
			//  B      Array size = ldb * nrhs. 3x2, O>n. On entry, the n-by-nrhs right hand side matrix B. On exit, if INFO = 0, the n-by-nrhs solution matrix
			//         B. The solution vectors are stored in the columns of the array B.
			//  LDB    The leading dimension of the array B (equal to the length of the RHS vector) >= max(1,N).
			//  INFO   = 0: successful exit
			//         < 0: if INFO = -i, the i-th argument had an illegal value.
			//         > 0: if INFO = i, U(i,i) is exactly zero. The factorization
			//              has been completed, but the factor U is exactly
			//              singular, and the solution has not been computed.

			// The returned array is the same, except that here b=x. On exit, if INFO=0, RHS matrix B is overwritten with the solution matrix X.

			int info;

			// Set up complex arrays to pass to ZGESV.
			Avect = MatrixToVector(Am, CBLAS_ORDER.CblasColMajor);
			// The first column of bv is copied, so the in-place solve does not modify bv.
			bvect = new ComplexNumber[ncol_bv];
			for (int i = 0; i < ncol_bv; i++)
			{
				bvect[i] = bv[i, 0];
			}

			gardezo_zgesv_(n, nrhs, Avect, lda, ipiv, bvect, ldb_bv, out info);

			if (info != 0)
			{
				if (info < 0)
				{
					message = "zgesv_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					message = "zgesv_: U(" + info.ToString() + "," + info.ToString() + ") is exactly zero. The factorization has been completed, but the factor U is exactly singular, so the solution could not be computed.";
				}
				throw new CLAPACKException(message);
			}

			// The solution is returned as an n-by-1 column matrix, matching the shape of the
			// input.
			x = new ComplexMatrix(ncol_bv, 1);

			for (int i = 0; i < ncol_bv; i++)
			{
				x[i, 0] = bvect[i];
			}

			return x;
		}

		/// <summary>
		/// Computes a solution of a linear system of equations, A*X = B, where A is an n-by-n banded matrix and B is a constant vector.
		/// </summary>
		/// <remarks>This version accepts and returns standard 2D real arrays with no specified order of data.</remarks>
		/// <param name="Am">Display</param>
		/// <param name="bv">Display</param>
		/// <returns>Display</returns>
		public static double[] SolveLinearBanded(double[,] Am, double[] bv, int N, int KL, int KU)
		{
			// KL = number of subdiagonals, KU = number of superdiagonals.
			// The input array Am is stored in a column-major order banded matrix instead of in the low-level format with (Col_number + Row_number*Row_length) 1-column indexing:
			//
			//		---			x	x	0	0	0	---
			//		A = 		0	x	x	x	0	
			//					0	x	x	x	0
			//					0	0	x	x	x
			//		---			0	0	x	x	x	---
			//
			//	....would actually be stored in Am(KL+KU+1,N) as follows:
			//
			//		---	0	*	*	x	x	x	---
			//		Am = 	*	*	x	x	x	0	
			//				*	x	x	x	x	x
			//				0	x	x	x	0	*
			//		---		x	x	x	*	*	---
			//
			//	....where * entries are not referenced or changed by LAPACK.
			//
			double[] Avect, bvect;

			// Get number of columns in the constants vector bv.
			int ncol_bv = bv.Length;

			// For this version we always assume that bv is a single column vector.
			int nrhs = 1;

			// Get array lengths.
			int n = ncol_bv;
			int ldb = ncol_bv;
			// The band array needs 2*KL+KU+1 rows. KL+KU+1 rows hold A, and KL extra rows hold
			// fill-in from pivoting. Example: KL=1, KU=2 gives 5 rows.
			int lda = 2 * KL + KU + 1;
			int ldab = 2 * KL + KU + 1;

			// Set up array of integer pivot indices.
			int[] ipiv = new int[ncol_bv];

			// The routine does in-place calculations.
			int ldb_bv = ncol_bv;

			string message;

			int info;

			// DGBSV computes the solution to a real system of linear equations A * X = B,
			// where A is a band matrix of order N with KL subdiagonals and KU superdiagonals,
			// and X and B are N-by-NRHS matrices.
			//
			// The LU decomposition with partial pivoting and row interchanges is used to factor A as A = L * U, where L is a product of permutation
			// and unit lower triangular matrices with KL subdiagonals, and U is upper triangular with KL+KU superdiagonals.  The factored form of A
			// is then used to solve the system of equations A * X = B.
			//
			//      SUBROUTINE DGBSV( N, KL, KU, NRHS, AB, LDAB, IPIV, B, LDB, INFO )
			//      INTEGER            INFO, KL, KU, LDAB, LDB, N, NRHS
			//      INTEGER            IPIV( * )
			//      DOUBLE PRECISION   AB( LDAB, * ), B( LDB, * )
			//
			//  Arguments
			//  =========
			//
			//  N       (input) INTEGER
			//          The number of linear equations, i.e., the order of the matrix A.  N >= 0.
			//
			//  KL      (input) INTEGER
			//          The number of subdiagonals within the band of A.  KL >= 0.
			//
			//  KU      (input) INTEGER
			//          The number of superdiagonals within the band of A.  KU >= 0.
			//
			//  NRHS    (input) INTEGER
			//          The number of right hand sides, i.e., the number of columns of the matrix B.  NRHS >= 0.
			//
			//  AB      (input/output) DOUBLE PRECISION array, dimension (LDAB,N)
			//          On entry, the matrix A in band storage, in rows KL+1 to 2*KL+KU+1; rows 1 to KL of the array need not be set. The j-th column of A is
			//			stored in the j-th column of the array AB as follows:
			//          AB(KL+KU+1+i-j,j) = A(i,j) for max(1,j-KU) <= i <= min(N,j+KL)
			//
			//         On exit, details of the factorization: U is stored as an upper triangular band matrix with KL+KU superdiagonals in rows 1 to KL+KU+1,
			//         and the multipliers used during the factorization are stored in rows KL+KU+2 to 2*KL+KU+1. See below for further details.
			//
			//  LDAB    (input) INTEGER
			//          The leading dimension of the array AB.  LDAB >= 2*KL+KU+1.
			//
			//  IPIV    (output) INTEGER array, dimension (N)
			//          The pivot indices; for 1 <= i <= N, row i of the matrix was interchanged with row IPIV(i).
			//
			//  B       (input/output) DOUBLE PRECISION array, dimension (LDB,NRHS)
			//          On entry, the N-by-NRHS right hand side matrix B. On exit, if INFO = 0, the N-by-NRHS solution matrix X.
			//
			//  LDB     (input) INTEGER
			//          The leading dimension (equal to the length of the RHS vector) of the array B.  LDB >= MAX(1,N).

			//  INFO    (output) INTEGER
			//          = 0:  successful exit
			//          < 0:  if INFO = -i, the i-th argument had an illegal value
			//          > 0:  if INFO = i, U(i,i) is exactly zero.  The factorization has been completed, but the factor U is exactly singular, and the solution
			//						has not been computed.

			// Check inputs.
			if (N<0)
			{
				message = "dgbsv_: Matrix order must be greater than or equal to zero.";
				throw new CLAPACKException(message);
			}
			if (KL < 0)
			{
				message = "dgbsv_: Number of subdiagonals must be greater than or equal to zero.";
				throw new CLAPACKException(message);
			}
			if (KU < 0)
			{
				message = "dgbsv_: Number of superdiagonals must be greater than or equal to zero.";
				throw new CLAPACKException(message);
			}
			// N is checked against bv, but the local n above is taken from bv.Length. The two
			// agree only once this check passes.
			if (bv.Length != N)
			{
				message = "dgbsv_: The stated number of linear equations N is not equal to length of RHS vector bv.";
				throw new CLAPACKException(message);
			}
			// Am must already be in LAPACK band layout, with rows KL+1 to 2*KL+KU+1 filled. It is
			// not a dense N-by-N matrix.
			if (Am.GetLength(0) != 2*KL + KU + 1)
			{
				message = "dgbsv_: Coefficient matrix has wrong number of rows.";
				throw new CLAPACKException(message);
			}
			if (Am.GetLength(1) != N)
			{
				message = "dgbsv_: Coefficient matrix has wrong number of columns.";
				throw new CLAPACKException(message);
			}

			// Set up doubles arrays to pass to DGBSV.
			Avect = MatrixToVector(Am, ldab, N, CBLAS_ORDER.CblasColMajor);
			bvect = new double[N];
			for (int i = 0; i < N; i++)
			{
				bvect[i] = bv[i];
			}

			gardezo_dgbsv_(N, KL, KU, nrhs, Avect, ldab, ipiv, bvect, ldb_bv, out info);

			if (info != 0)
			{
				if (info < 0)
				{
					message = "dgbsv_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					message = "dgbsv_: U(" + info.ToString() + "," + info.ToString() + ") is exactly zero. The factorization has been completed, but the factor U is exactly singular, and the solution has not been computed.";
				}
				throw new CLAPACKException(message);
			}

			return bvect;
		}

		/// <summary>
		/// Computes the solution to system of linear equations A * X = B for a tridiagonal matrix A by Gaussian elimination with partial pivoting.
		/// </summary>
		/// <param name="subDiag">Display</param>
		/// <param name="mainDiag">Display</param>
		/// <param name="superDiag">Display</param>
		/// <param name="bv">Display</param>
		/// <returns>Display</returns>
		public static double[] SolveLinearTridiagonal(double[] subDiag, double[] mainDiag, double[] superDiag, double[] bv)
		{
			//For DGTSV:  A*x = b, where A is an N by N tridiagonal matrix, b and x are N by nrhs matrices.
			int N, nrhs, ldb_bv;

			//As with all other LAPACK routines, we use column-major order.
			double[] dl, d, du, b;

			//Tridiagonal matrix elements:
			//dl=subdiagonal, d=main diagonal, and du=superdiagonal.

			N = mainDiag.Length;
			nrhs = 1;
			int info;

			string message;

			int ldb = N;

			// Both off-diagonals must have N-1 entries. For N = 4, each needs 3.
			if (subDiag.Length != N-1)
			{
				message = "dgtsv_: Subdiagonal vector is the wrong length.";
				throw new CLAPACKException(message);
			}
			if (superDiag.Length != N-1)
			{
				message = "dgtsv_: Superdiagonal vector is the wrong length.";
				throw new CLAPACKException(message);
			}
			if (bv.Length != N)
			{
				message = "dgtsv_: Length of main diagonal vector is not equal to length of RHS vector bv.";
				throw new CLAPACKException(message);
			}

			ldb_bv = N;

			// On entry, DL must contain the (n-1) subdiagonal elements of A.
			// On exit, DL is overwritten by the (n-2) elements of the second superdiagonal of the upper triangular matrix U from the LU factorization of A,
			// in DL(1), ..., DL(n-2).
			dl = new double[N-1];

			// On entry, DU must contain the (n-1) superdiagonal elements of A.
			// On exit, DU is overwritten by the (n-1) elements of the first superdiagonal of U.
			du = new double[N-1];

			// On entry, D must contain the diagonal elements of A.
			// On exit, D is overwritten by the n diagonal elements of U.
			d = new double[N];

			// On entry, the n by nhrs right hand side matrix b (in the calling routine, b = bv).
			// On exit, if INFO = 0, the n by nrhs solution matrix x.
			b = new double[N];

			for (int i = 0; i < N-1; i++)
			{
				dl[i] = subDiag[i];
				du[i] = superDiag[i];
			}

			for (int i = 0; i < N; i++)
			{
				b[i] = bv[i];
				d[i] = mainDiag[i];
			}

			// On return, dl, d and du hold U's factors and are discarded. Only b, which now holds
			// the solution, is kept.
			gardezo_dgtsv_(N, nrhs, dl, d, du, b, ldb_bv, out info);

			if (info != 0)
			{
				if (info < 0)
				{
					message = "dgtsv_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					// For dgtsv a positive info means the solve stopped at the first zero pivot.
					// The wording differs from dgesv for this reason.
					message = "dgtsv_: U(" + info.ToString() + "," + info.ToString() + ") is exactly zero, and the solution has not been computed. The factorization has not been completed unless i = N.";
				}
				throw new CLAPACKException(message);
			}

			return b;
		}

		/// <summary>
		/// Computes the minimum-norm solution to a complex linear least squares problem: minimize 2-norm(| b - A*x |).
		/// </summary>
		/// <remarks>This routine uses the singular value decomposition of A, A = U * SIGMA * conjugate-transpose(V), where
		/// SIGMA is an M-by-N matrix which is zero except for its min(m,n) diagonal elements, U is an M-by-M orthogonal matrix, and V is an N-by-N orthogonal matrix.
		/// The diagonal elements of SIGMA are the singular values of A; they are real and nonnegative, and are returned in decreasing order.
		/// If a singular value is zero then A is singular, the solution is not unique and the minimal-norm solution is returned.  Least-norm problem uses back substitution.
		/// When the rank of A is very small, one uses SVD to truncate the system when the singular values are below a given threshold (R[1][1]).
		/// This routine may be replaced by QRD if speed is required and the matrix is well-conditioned.</remarks>
		/// <param name="Am">The M-by-N complex matrix A of the linear equation problem AX = B.</param>
		/// <param name="bv">An M-by-NRHS matrix of right hand side vectors for the system of equations.</param>
		/// <param name="rcond">An input parameter used to determine the effective rank of A.  If singular value S[i] <= RCOND * S[0], then A is treated as having rank equal to i-1.</param>
		/// <returns>Display</returns>
		public static ComplexMatrix SolveLinearLeastSquares(ComplexMatrix Am, ComplexMatrix bv, double rcond)
		{
			//In ZGELSD:  minimize 2-norm(| b - A*x |).
			//For ZGELSD:  A*x = b, where A is an M by N matrix, b and x are M by nrhs matrices.

			ComplexMatrix x, xvec;
			ComplexNumber[] Avect, xvect, work;
			double[] s, rwork;
			int M, N, nrhs, lda, ldb, resultRank, lwork;
			int info;
			string message;

			//Variables for rwork and iwork.
			int blocksize, nlvl;
			int sizearray_rwork;
			int sizearray_iwork;

			M = Am.NumRows;
			N = Am.NumCols;
			nrhs = bv.NumCols;
			// ldb must cover both M input rows and N solution rows. Example: M=3, N=5 gives ldb=5.
			lda = Math.Max(1, M);
			ldb = Math.Max(Math.Max(1, M), N);

			if (M >= N)
			{
				// The base workspace scales with min(M,N). It is doubled below to leave extra
				// room.
				lwork = 2 * N + (N * nrhs);
			}
			else
			{
				lwork = 2 * M + (M * nrhs);
			}
			//Multiplying by 2.0 because the ZGELSD code has a bug in the formula which causes it to return a value too small by a factor of approx. 1.7x.
			lwork = lwork * 2;
			work = new ComplexNumber[lwork];	//dimension (LWORK);  On exit, if INFO = 0, WORK(1) returns the optimal LWORK.

			//The greatest contribution to the size of the rwork array is RWORK(3) = N*(nlvl+1) + ncc*(smlsiz+1) + nrr*(smlsiz+1), where NSYSX=1 for square coefficient matrices.
			//Both ncc & nrr can be approximated by N. The block size is used in place of smlsiz.
			//nlvl = max[0, INT(LOG(MINMN/(SMLSIZ+1))/Log(2)) + 1]; where MINMN = MIN(M,N).
			blocksize = 50;	//CPU-specific blocksize value.  Value = 50 is a reasonable default.
			// This uses the base-2 log truncated toward zero, as in the formula above. Example:
			// min(M,N)=200 gives log2(200/51)≈1.97, which truncates to 1, so nlvl is 2.
			nlvl = Math.Max(0, (int)Math.Log(Convert.ToDouble(Math.Min(M, N)) / Convert.ToDouble(blocksize + 1), 2) + 1);
			if (M >= N)
			{
				// The rwork estimate grows with min(M,N) and nrhs, and with the larger of
				// (blocksize+1)^2 and N*(1+nrhs)+2*nrhs. Example: N=10, nrhs=1, nlvl=1 gives 100+1000+80+150+2601 =
				// 3931.
				sizearray_rwork = 10 * N + 2 * N * blocksize + 8 * N * nlvl + 3 * blocksize * nrhs + Math.Max((blocksize + 1) * (blocksize + 1), N * (1 + nrhs) + 2 * nrhs);
			}
			else
			{
				sizearray_rwork = 10 * M + 2 * M * blocksize + 8 * M * nlvl + 3 * blocksize * nrhs + Math.Max((blocksize + 1) * (blocksize + 1), N * (1 + nrhs) + 2 * nrhs);
			}
			rwork = new double[sizearray_rwork];

			//The greatest contribution to the size of the iwork array is IWORK(1) = (3*MINMN*nlvl + 11*MINMN), where MINMN = MIN(M, N).
			sizearray_iwork = (3 * Math.Min(M, N) * nlvl + 11 * Math.Min(M, N)) * 2;
			int[] iwork = new int[sizearray_iwork];

			s = new double[Math.Min(M, N)];	//SV's dim=min(M,N).
			Avect = MatrixToVector(Am, CBLAS_ORDER.CblasColMajor);	//Arrays to pass to ZGELSD.

			//B must have leading dimension ldb, since it returns the N-by-NRHS solution.
			xvect = new ComplexNumber[ldb * nrhs];
			for (int j = 0; j < nrhs; j++)
			{
				for (int i = 0; i < bv.NumRows; i++)
				{
					// Element (i,j) goes to index i + j*ldb, so each column starts at a multiple
					// of ldb.
					xvect[i + j * ldb] = bv[i, j];
				}
			}

			//ZGELSD computes the minimum-norm solution to a complex linear least squares problem:
			//     minimize 2-norm(| b - A*x |)
			//		using the singular value decomposition (SVD) of A. A is an M-by-N matrix which may be rank-deficient.
			//
			//     Several right hand side vectors b and solution vectors x can be handled in a single call. They are stored as the columns of the
			//		M-by-NRHS right hand side matrix B and the N-by-NRHS solution matrix X.
			//
			//     The problem is solved in three steps: (1) Reduce the coefficient matrix A to bidiagonal form with Householder transformations,
			//		reducing the original problem into a "bidiagonal least squares problem" (BLS)
			//     (2) Solve the BLS using a divide and conquer approach.
			//     (3) Apply back all the Householder tranformations to solve the original least squares problem.

			gardezo_zgelsd_(M, N, nrhs, Avect, lda, xvect, ldb, s, rcond, out resultRank, work, lwork, rwork, iwork, out info);

			if(info != 0)
			{
				if (info < 0)
				{
					message = "zgelsd_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					message = "zgelsd_: The algorithm for computing the SVD failed to converge.  " + info.ToString() + " off-diagonal elements of an intermediate bidiagonal form did not converge to zero.";
				}
				throw new CLAPACKException(message);
			}

			// The whole ldb-by-nrhs buffer is rebuilt as a matrix. Only its first N rows are the
			// solution.
			xvec = VectorToMatrix(xvect, ldb, nrhs, CBLAS_ORDER.CblasColMajor);

			//IMPORTANT:  Since data in some arrays is out of order (meaning, it is no longer simply ldb-by-rhs or rank M-by-N), you will need to be careful when using this routine!
			x = new ComplexMatrix(N, nrhs);
			for (int i = 0; i < x.NumRows; i++)
			{
				for (int j = 0; j < x.NumCols; j++)
				{
					x[i, j] = xvec[i, j];
				}
			}

			return x;
		}

		/// <summary>
		/// Computes the singular value decomposition of a complex M-by-N matrix A, A = U * SIGMA * conjugate-transpose(V).
		/// </summary>
		/// <param name="job">'A': all columns of U and rows of VT; 'S': the first min(M,N) columns of U and rows of VT;
		/// 'O': only U (if M &lt; N) or only VT (otherwise); 'N': neither U nor VT.</param>
		/// <param name="Am">The M-by-N complex matrix A.</param>
		/// <param name="Um">The left singular vectors.</param>
		/// <param name="Sv">The singular values in decreasing order.</param>
		/// <param name="Vtm">The conjugate-transposed right singular vectors.</param>
		public static void SingularValueDecomposition(char job, ComplexMatrix Am, out ComplexMatrix Um, out double[] Sv, out ComplexMatrix Vtm)
		{
			ComplexNumber[] Avect, Uvect, Vtvect, work;
			double[] rwork;
			int lda, ldu, ldvt, ucol, vtcol, lwork, lrwork, info;
			int M = Am.NumRows;
			int N = Am.NumCols;
			int minMN = Math.Min(M, N);
			int maxMN = Math.Max(M, N);
			// lda = M fails in LAPACK when M is 0, because LAPACK requires lda >= 1.
			lda = M;
			Sv = new double[minMN];
			Avect = MatrixToVector(Am, CBLAS_ORDER.CblasColMajor);
			int[] iwork;
			string message;

			// ucol and vtcol are the column counts of the U and VT buffers, and ldu and ldvt are
			// their leading dimensions. An unused output gets a leading dimension of 1 and zero
			// columns.
			switch (job)
			{
				case 'A':
					ucol = M;
					ldu = M;
					vtcol = N;
					ldvt = N;
					lwork = minMN * minMN + 2 * minMN + maxMN;
					lrwork = Math.Max(5 * minMN * minMN + 5 * minMN, 2 * maxMN * minMN + 2 * minMN * minMN + minMN);
					break;
				case 'S':
					ucol = minMN;
					ldu = M;
					// With 'S', VT has min(M,N) rows across N columns, so ldvt = minMN.
					vtcol = N;
					ldvt = minMN;
					lwork = minMN * minMN + 2 * minMN + maxMN;
					lrwork = Math.Max(5 * minMN * minMN + 5 * minMN, 2 * maxMN * minMN + 2 * minMN * minMN + minMN);
					break;
				// With 'O', the smaller factor overwrites A inside LAPACK and is not copied back.
				// Only the other factor returns, and the skipped one comes back with zero columns.
				case 'O':
					if (M < N)
					{
						ucol = M;
						ldu = M;
						vtcol = 0;
						ldvt = 1;
					}
					else
					{
						ucol = 0;
						ldu = 1;
						vtcol = N;
						ldvt = N;
					}
					lwork = 2 * minMN * minMN + 2 * minMN + maxMN;
					lrwork = Math.Max(5 * minMN * minMN + 5 * minMN, 2 * maxMN * minMN + 2 * minMN * minMN + minMN);
					break;
				case 'N':
					ucol = 0;
					ldu = 1;
					vtcol = 0;
					ldvt = 1;
					// With 'N', no vectors are computed, so the smallest lwork and lrwork apply.
					lwork = 2 * minMN + maxMN;
					lrwork = 7 * minMN;
					break;
				default:
					message = "zgesdd_: Invalid job parameter.";
					throw new CLAPACKException(message);
			}

			Uvect = new ComplexNumber[ldu * ucol];
			Vtvect = new ComplexNumber[ldvt * vtcol];
			// The workspace is allocated at twice the computed minimum.
			lwork = lwork * 2;
			work = new ComplexNumber[lwork];
			rwork = new double[lrwork];
			// iwork needs 8*min(M,N) entries for every job.
			iwork = new int[8 * minMN];

			gardezo_zgesdd_(job, M, N, Avect, lda, Sv, Uvect, ldu, Vtvect, ldvt, work, lwork, rwork, iwork, out info);

			if (info != 0)
			{
				if (info < 0)
				{
					message = "zgesdd_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					message = "zgesdd_: The updating process of DBDSDC did not converge.";
				}
				throw new CLAPACKException(message);
			}

			// An empty factor becomes a matrix with zero columns, not null.
			Um = VectorToMatrix(Uvect, ldu, ucol, CBLAS_ORDER.CblasColMajor);
			Vtm = VectorToMatrix(Vtvect, ldvt, vtcol, CBLAS_ORDER.CblasColMajor);
		}

		/// <summary>
		/// Rebuilds a matrix from its singular value decomposition, keeping only the first rank singular values.
		/// </summary>
		/// <param name="Umat">The left singular vectors.</param>
		/// <param name="Svect">The singular values.</param>
		/// <param name="Vtmat">The conjugate-transposed right singular vectors.</param>
		/// <param name="rank">Number of singular values to keep.</param>
		/// <returns>The rank-limited approximation U * SIGMA * VT.</returns>
		public static ComplexMatrix LowRankApproximation(ComplexMatrix Umat, double[] Svect, ComplexMatrix Vtmat, int rank)
		{
			int nrows = Umat.NumRows;
			ComplexMatrix Sm;
			int ncols = Vtmat.NumCols;

			// Sm has size nrows-by-ncols and zeros off the diagonal. Only the first rank diagonal
			// entries are set, so rank must not exceed Svect.Length or min(nrows, ncols).
			Sm = new ComplexMatrix(nrows, ncols);
			for (int i = 0; i < rank; i++)
			{
				Sm[i, i] = ComplexMath.GetNumber(Svect[i], 0.0);
			}

			// The product is U * SIGMA_rank * VT. Inner dimensions agree when U has nrows columns
			// and VT has ncols rows, as with a full ('A') SVD.
			return Umat * Sm * Vtmat;
		}
		#endregion


		#region EIGENVALUES AND EIGENVECTORS

		#region P/Invokes

		/// <summary>
		/// a is destroyed on exit. vl and vr may be empty arrays when the matching job is 'N', and
		/// LAPACK does not read them in that case.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		private extern static int gardezo_zgeev_([In] char jobvl,
			[In] char jobvr,
			[In] int n,
			[In, Out] ComplexNumber[] a,
			[In] int lda,
			[In, Out] ComplexNumber[] w,
			[In, Out] ComplexNumber[] vl, [In] int ldvl,
			[In, Out] ComplexNumber[] vr, [In] int ldvr,
			[In, Out] ComplexNumber[] work,
			[In] int lwork,
			[In, Out] double[] rwork,
			out int info);

		#endregion

		/// <summary>
		/// Computes the eigenvalues and, optionally, the left and/or right eigenvectors of a complex n-by-n matrix A.
		/// </summary>
		public static void Eigensystem(ComplexMatrix Am, char jobvl, char jobvr,
			out ComplexNumber[] Eigv, out ComplexMatrix Vleftm, out ComplexMatrix Vrightm)
		{
			//jobvl = 'V' to compute the left eigenvectors of A (which are the right eigenvectors of A'), 'N' if not.
			//jobvr = 'V' to compute the right eigenvectors of A, 'N' if not.
			//A = a(,).
			//vl: The left eigenvectors u(j) are stored one after another in the columns of vl, in the same order as their eigenvalues.
			//vr(,): The right eigenvectors v(j) are stored one after another in the columns of vr, in the same order as their eigenvalues.
			int n, lda, ldvl, ldvr;
			ComplexNumber[] a, vl, vr;
			ComplexNumber[] work;
			double[] rwork;
			string message;

			int lwork;
			int info;

			// zgeev needs a square matrix. This check runs before any native call.
			if (Am.NumRows != Am.NumCols)
			{
				message = "Eigensystem:  Input matrix must be square.";
				throw new CLAPACKException(message);
			}

			n = Am.NumRows;
			lda = Math.Max(1, n);
			ldvl = n;
			ldvr = n;

			// lwork has a floor of 1, so n = 0 still passes a legal size.
			lwork = Math.Max(1, 2 * n);

			a = MatrixToVector(Am, CBLAS_ORDER.CblasColMajor);
			//IN: a complex vector of dimension NxN;  OUT on return, contents destroyed.

			Eigv = new ComplexNumber[n];	//o(), the vector of length n in dimension;  On exit, W contains the eigenvalues.

			if (jobvl == 'V')
			{
				vl = new ComplexNumber[ldvl * n];
			}
			else
			{
				// An empty array is passed when the eigenvectors are not requested.
				vl = new ComplexNumber[0];
			}
			if (jobvr == 'V')
			{
				vr = new ComplexNumber[ldvr * n];
			}
			else
			{
				vr = new ComplexNumber[0];
			}

			lwork = lwork * 2;	//Multiplying by 2.0 because the code returns a value that doesn't work.
			work = new ComplexNumber[lwork];	//IN: on entry work is a dummy array of dim work.

			// zgeev needs rwork of length 2*n.
			rwork = new double[2 * n];	//IN: real work array, on entry rwork is a dummy array of dimension n.

			//ZGEEV computes for an N-by-N complex nonsymmetric matrix A, the eigenvalues and, optionally,
			//		the left and/or right eigenvectors.  The right eigenvector v(j) of A satisfies
			//                 A * v(j) = lambda(j) * v(j)
			//		where lambda(j) is its eigenvalue.  The left eigenvector u(j) of A satisfies
			//                 uH(j) * A = lambda(j) * uH(j)
			//		where uH(j) denotes the conjugate transpose of u(j).
			//
			//		The computed eigenvectors are normalized to have Euclidean norm equal to 1 and largest component real.

			gardezo_zgeev_(jobvl, jobvr, n, a, lda, Eigv, vl, ldvl, vr, ldvr, work, lwork, rwork, out info);

			if (info != 0)
			{
				if (info < 0)
				{
					message = "zgeev_: Argument #" + (-info).ToString() + " had an illegal value.";
				}
				else
				{
					// When info > 0, only eigenvalues info+1 to n have converged, and Eigv holds
					// them at those 1-based positions.
					message = "zgeev_: The QR algorithm failed to compute all the eigenvalues, and no eigenvectors have been computed; ";
					message = message + "elements and " + (info + 1).ToString() + ":" + n.ToString() + " of W contain eigenvalues which have converged.";
				}
				throw new CLAPACKException(message);
			}

			if (jobvl == 'V')
			{
				Vleftm = VectorToMatrix(vl, ldvl, n, CBLAS_ORDER.CblasColMajor);
			}
			else
			{
				// An eigenvector output comes back null, not empty, when its job is not 'V'.
				Vleftm = null;
			}
			if (jobvr == 'V')
			{
				Vrightm = VectorToMatrix(vr, ldvr, n, CBLAS_ORDER.CblasColMajor);
			}
			else
			{
				Vrightm = null;
			}
		}

		/// <summary>
		/// This routine uses the polynomial routine to factor any polynomial into the form Product_of(m) (1 + s/ (1/(Eig[j]))).
		/// </summary>
		/// <param name="coeffs">Array of coefficients of a polynomial in descending order of powers (p[0]*s^n .... p[n]).</param>
		/// <returns>Display</returns>
		public static ComplexNumber[] FactorPolynomial(ComplexNumber[] coeffs)
		{
			ComplexNumber[] Eigv, C;
			ComplexMatrix A, Vleftm, Vrightm;
			int N = coeffs.Length;

			// Dividing by the leading coefficient makes the polynomial monic. coeffs[0] must be
			// nonzero.
			C = new ComplexNumber[N];
			for (int i = 0; i < N; i++)
			{
				C[i] = coeffs[i] / coeffs[0];	//All coefficients expressed as a fraction of the highest power coefficient.
			}

			// This builds the companion matrix, whose eigenvalues are the roots. Ones go on the
			// subdiagonal and the negated coefficients go in the last column. Example: s^2+3s+2
			// gives [[0,-2],[1,-3]], with roots -1 and -2.
			A = new ComplexMatrix(N - 1, N - 1);
			for(int i = 1; i < (N - 1); i++)
			{
				A[i, i-1] = ComplexMath.GetNumber(1.0, 0.0);
			}
			for (int i = 0; i < (N - 1); i++)
			{
				// Row i of the last column gets -C[N-1-i], so the constant term lands in row 0.
				A[i, N - 2] = -1.0 * C[N - 1 - i];
			}

			// Only eigenvalues are needed, so both eigenvector jobs are 'N' and the matrix outputs
			// are null.
			Eigensystem(A, 'N', 'N', out Eigv, out Vleftm, out Vrightm);

			return Eigv;
		}
		#endregion


		#region MATRIX MULTIPLICATION

		#region P/Invokes

		/// <summary>
		/// c is overwritten with alpha*op(a)*op(b) + beta*c. a and b are not modified.
		/// </summary>
		[DllImport("clapack_cpp_wrap", CallingConvention = CallingConvention.Cdecl)]
		extern static int gardezo_zgemm_([In] char transa,
			[In] char transb,
			[In] int m,
			[In] int n,
			[In] int k,
			[In] ComplexNumber alpha,
			[In] ComplexNumber[] a,
			[In] int lda,
			[In] ComplexNumber[] b,
			[In] int ldb,
			[In] ComplexNumber beta,
			[In, Out] ComplexNumber[] c,
			[In] int ldc);

		#endregion

		#region REFERENCE TEXT
		// Low-level BLAS routines used by LAPACK (ZGETRF & ZGETRS):
		//      SUBROUTINE ZTRSM(SIDE,UPLO,TRANSA,DIAG,M,N,ALPHA,A,LDA,B,LDB)
		//c     .. Scalar Arguments ..
		//      DOUBLE COMPLEX ALPHA
		//      INTEGER LDA,LDB,M,N
		//      CHARACTER DIAG,SIDE,TRANSA,UPLO
		//c     .. Array Arguments ..
		//      DOUBLE COMPLEX A(LDA,*),B(LDB,*)
		//c     ..
		//c
		//c  Purpose
		//c  =======
		//c
		//c  ZTRSM  solves one of the matrix equations
		//c
		//c     op( A )*X = alpha*B,   or   X*op( A ) = alpha*B,
		//c
		//c  where alpha is a scalar, X and B are m by n matrices, A is a unit, or
		//c  non-unit,  upper or lower triangular matrix  and  op( A )  is one  of
		//c
		//c     op( A ) = A   or   op( A ) = A'.
		//c
		//c  The matrix X is overwritten on B.
		//c
		//c  Parameters
		//c  ==========
		//c
		//c  side   - CHARACTER*1.
		//c            On entry, SIDE specifies whether op( A ) appears on the left
		//c            or right of X as follows:
		//c
		//c               SIDE = 'L' or 'l'   op( A )*X = alpha*B.
		//c
		//c               SIDE = 'R' or 'r'   X*op( A ) = alpha*B.
		//c
		//c            Unchanged on exit.
		//c
		//c  uplo   - CHARACTER*1.
		//c            On entry, UPLO specifies whether the matrix A is an upper or
		//c            lower triangular matrix as follows:
		//c
		//c               UPLO = 'U' or 'u'   A is an upper triangular matrix.
		//c
		//c               UPLO = 'L' or 'l'   A is a lower triangular matrix.
		//c
		//c            Unchanged on exit.
		//c
		//c  transa - CHARACTER*1.
		//c            On entry, TRANSA specifies the form of op( A ) to be used in
		//c            the matrix multiplication as follows:
		//c
		//c               TRANSA = 'N' or 'n'   op( A ) = A.
		//c
		//c               TRANSA = 'T' or 't'   op( A ) = A'.
		//c
		//c               TRANSA = 'C' or 'c'   op( A ) = A'.
		//c
		//c            Unchanged on exit.
		//c
		//c  diag   - CHARACTER*1.
		//c            On entry, DIAG specifies whether or not A is unit triangular
		//c            as follows:
		//c
		//c               DIAG = 'U' or 'u'   A is assumed to be unit triangular.
		//c
		//c               DIAG = 'N' or 'n'   A is not assumed to be unit triangular.
		//c
		//c            Unchanged on exit.
		//c
		//c  m      - INTEGER.
		//c            On entry, M specifies the number of rows of B. M must be at
		//c            least zero.
		//c            Unchanged on exit.
		//c
		//c  n      - INTEGER.
		//c            On entry, N specifies the number of columns of B.  N must be
		//c            at least zero.
		//c            Unchanged on exit.
		//c
		//c  alpha  - COMPLEX*16      .
		//c            On entry,  ALPHA specifies the scalar  alpha. When  alpha is
		//c            zero then  A is not referenced and  B need not be set before
		//c            entry.
		//c            Unchanged on exit.
		//c
		//c  a      - COMPLEX*16       array of DIMENSION ( lda, k ), where k is m
		//c            when  SIDE = 'L' or 'l'  and is  n  when  SIDE = 'R' or 'r'.
		//c            Before entry  with  UPLO = 'U' or 'u',  the leading  k by k
		//c            upper triangular part of the array  A must contain the upper
		//c            triangular matrix  and the strictly lower triangular part of
		//c            A is not referenced.
		//c            Before entry  with  UPLO = 'L' or 'l',  the leading  k by k
		//c            lower triangular part of the array  A must contain the lower
		//c            triangular matrix  and the strictly upper triangular part of
		//c            A is not referenced.
		//c            Note that when  DIAG = 'U' or 'u',  the diagonal elements of
		//c            A  are not referenced either,  but are assumed to be  unity.
		//c            Unchanged on exit.
		//c
		//c  lda    - INTEGER.
		//c            On entry, LDA specifies the first dimension of A as declared
		//c            in the calling (sub) program.  When  SIDE = 'L' or 'l'  then
		//c            LDA  must be at least  max( 1, m ),  when  SIDE = 'R' or 'r'
		//c            then LDA must be at least max( 1, n ).
		//c            Unchanged on exit.
		//c
		//c  b      - COMPLEX*16       array of DIMENSION ( ldb, n ).
		//c            Before entry,  the leading  m by n part of the array  B must
		//c            contain  the  right-hand  side  matrix  B,  and  on exit  is
		//c            overwritten by the solution matrix  X.
		//c
		//c  ldb    - INTEGER.
		//c            On entry, LDB specifies the first dimension of B as declared
		//c            in  the  calling  (sub)  program.   LDB  must  be  at  least
		//c            max( 1, m ).
		//c            Unchanged on exit.
		//c
		//c
		//c  Level 3 Blas routine.
		//c
		//
		//[above is for information only - not compiled]
		//
		//      SUBROUTINE ZGEMM(TRANSA,TRANSB,M,N,K,ALPHA,A,LDA,B,LDB,BETA,C,LDC)
		//c     .. Scalar Arguments ..
		//      COMPLEX*16 ALPHA,BETA
		//      INTEGER K,LDA,LDB,LDC,M,N
		//      CHARACTER TRANSA,TRANSB
		//c     ..
		//c     .. Array Arguments ..
		//      COMPLEX*16 A(LDA,*),B(LDB,*),C(LDC,*)
		//c     ..
		//c
		//c  Purpose
		//c  =======
		//c
		//c  ZGEMM  performs one of the matrix-matrix operations
		//c
		//c     C := alpha*op( A )*op( B ) + beta*C,
		//c
		//c  where  op( X ) is one of
		//c
		//c     op( X ) = X   or   op( X ) = X'   or   op( X ) = conjg( X' ),
		//c
		//c  alpha and beta are scalars, and A, B and C are matrices, with op( A )
		//c  an m by k matrix,  op( B )  a  k by n matrix and  C an m by n matrix.
		//c
		//c  Parameters
		//c  ==========
		//c
		//c  transa - CHARACTER*1.
		//c           On entry, TRANSA specifies the form of op( A ) to be used in
		//c           the matrix multiplication as follows:
		//c
		//c              TRANSA = 'N' or 'n',  op( A ) = A.
		//c
		//c              TRANSA = 'T' or 't',  op( A ) = A'.
		//c
		//c              TRANSA = 'C' or 'c',  op( A ) = conjg( A' ).
		//c
		//c           Unchanged on exit.
		//c
		//c  transb - CHARACTER*1.
		//c           On entry, TRANSB specifies the form of op( B ) to be used in
		//c           the matrix multiplication as follows:
		//c
		//c              TRANSB = 'N' or 'n',  op( B ) = B.
		//c
		//c              TRANSB = 'T' or 't',  op( B ) = B'.
		//c
		//c              TRANSB = 'C' or 'c',  op( B ) = conjg( B' ).
		//c
		//c           Unchanged on exit.
		//c
		//c  m      - INTEGER.
		//c           On entry,  M  specifies  the number  of rows  of the  matrix
		//c           op( A )  and of the  matrix  C.  M  must  be at least  zero.
		//c           Unchanged on exit.
		//c
		//c  n      - INTEGER.
		//c           On entry,  N  specifies the number  of columns of the matrix
		//c           op( B ) and the number of columns of the matrix C. N must be
		//c           at least zero.
		//c           Unchanged on exit.
		//c
		//c  k      - INTEGER.
		//c           On entry,  K  specifies  the number of columns of the matrix
		//c           op( A ) and the number of rows of the matrix op( B ). K must
		//c           be at least  zero.
		//c           Unchanged on exit.
		//c
		//c  alpha  - COMPLEX*16      .
		//c           On entry, ALPHA specifies the scalar alpha.
		//c           Unchanged on exit.
		//c
		//c  a      - COMPLEX*16       array of DIMENSION ( lda, ka ), where ka is
		//c           k  when  TRANSA = 'N' or 'n',  and is  m  otherwise.
		//c           Before entry with  TRANSA = 'N' or 'n',  the leading  m by k
		//c           part of the array  A  must contain the matrix  A,  otherwise
		//c           the leading  k by m  part of the array  A  must contain  the
		//c           matrix A.
		//c           Unchanged on exit.
		//c
		//c  lda    - INTEGER.
		//c           On entry, LDA specifies the first dimension of A as declared
		//c           in the calling (sub) program. When  TRANSA = 'N' or 'n' then
		//c           LDA must be at least  max( 1, m ), otherwise  LDA must be at
		//c           least  max( 1, k ).
		//c           Unchanged on exit.
		//c
		//c  b      - COMPLEX*16       array of DIMENSION ( ldb, kb ), where kb is
		//c           n  when  TRANSB = 'N' or 'n',  and is  k  otherwise.
		//c           Before entry with  TRANSB = 'N' or 'n',  the leading  k by n
		//c           part of the array  B  must contain the matrix  B,  otherwise
		//c           the leading  n by k  part of the array  B  must contain  the
		//c           matrix B.
		//c           Unchanged on exit.
		//c
		//c  ldb    - INTEGER.
		//c           On entry, LDB specifies the first dimension of B as declared
		//c           in the calling (sub) program. When  TRANSB = 'N' or 'n' then
		//c           LDB must be at least  max( 1, k ), otherwise  LDB must be at
		//c           least  max( 1, n ).
		//c           Unchanged on exit.
		//c
		//c  beta   - COMPLEX*16      .
		//c           On entry,  BETA  specifies the scalar  beta.  When  BETA  is
		//c           supplied as zero then C need not be set on input.
		//c           Unchanged on exit.
		//c
		//c  c      - COMPLEX*16       array of DIMENSION ( ldc, n ).
		//c           Before entry, the leading  m by n  part of the array  C must
		//c           contain the matrix  C,  except when  beta  is zero, in which
		//c           case C need not be set on entry.
		//c           On exit, the array  C  is overwritten by the  m by n  matrix
		//c           ( alpha*op( A )*op( B ) + beta*C ).
		//c
		//c  ldc    - INTEGER.
		//c           On entry, LDC specifies the first dimension of C as declared
		//c           in  the  calling  (sub)  program.   LDC  must  be  at  least
		//c           max( 1, m ).
		//c           Unchanged on exit.
		//c
		//c
		//c  Level 3 Blas routine.
		//c
		//
		//[above is for information only - not compiled]

		#endregion

		/// <summary>
		/// MatrixMultiply:  c := alpha*op(a)*op(b) + beta*c
		/// </summary>
		/// <param name="Am">Matrix m-by-n.</param>
		/// <param name="Bm">Matrix n-by-p.</param>
		/// <param name="Cm">Matrix m-by-p to contain the product, output.</param>
		/// <param name="transa">Form of op(a): 'N'->op(a) = A; 'T'->op(a) = transpose(A); 'C'->op(a) = conjtrans(A).</param>
		/// <param name="transb">Form of op(b): 'N'->op(b) = B; 'T'->op(b) = transpose(B); 'C'->op(b) = conjtrans(B).</param>
		/// <param name="alpha">The scalar alpha.</param>
		/// <param name="beta">The scalar beta.</param>
		/// <returns>The matrix resulting from the product.</returns>
		public static ComplexMatrix MatrixMultiply(ComplexMatrix Am, ComplexMatrix Bm, ComplexMatrix Cm, char transa, char transb, ComplexNumber alpha, ComplexNumber beta)
		{
			ComplexNumber[] Avect, Bvect, Cvect;
			int am, an, bm, bn, lda, ldb;

			// Op(a) M-by-K matrix, op(b) K-by-N matrix and c M-by-N matrix.
			switch (transa)
			{
				// am and an are the rows and columns of op(A). lda is always the stored row count
				// of Am.
				case 'N':
					am = Am.NumRows;
					an = Am.NumCols;
					lda = Math.Max(1, am);
					break;
				case 'T':
					am = Am.NumCols;
					an = Am.NumRows;
					lda = Math.Max(1, an);
					break;
				case 'C':
					am = Am.NumCols;
					an = Am.NumRows;
					lda = Math.Max(1, an);
					break;
				default:
					throw new CLAPACKException("zgemm_: Invalid transa parameter.");
			}
			// bm and bn are the rows and columns of op(B). ldb must be the stored row count of Bm.
			switch (transb)
			{
				case 'N':
					bn = Bm.NumCols;
					bm = Bm.NumRows;
					// With 'N', ldb is taken from an. This equals Bm's row count only once the an
					// == bm check below passes.
					ldb = Math.Max(1, an);
					break;
				case 'T':
					bn = Bm.NumRows;
					bm = Bm.NumCols;
					ldb = Math.Max(1, bn);
					break;
				case 'C':
					bn = Bm.NumRows;
					bm = Bm.NumCols;
					ldb = Math.Max(1, bn);
					break;
				default:
					throw new CLAPACKException("zgemm_: Invalid transb parameter.");
			}
			// The inner dimensions must agree, so op(A)'s columns must equal op(B)'s rows.
			if (an != bm)
			{
				throw new CLAPACKException("zgemm_: op(A) & op(B) matrices have incompatible dimensions.");
			}

			// ldc is C's stored row count, which must be at least op(A)'s row count. C's column
			// count is not checked against bn.
			int ldc = Cm.NumRows;
			if (ldc < Math.Max(1, am))
			{
				throw new CLAPACKException("zgemm_: Dimensions of C matrix are incompatible with alpha*op(A)*op(B).");
			}

			Avect = MatrixToVector(Am, CBLAS_ORDER.CblasColMajor);
			Bvect = MatrixToVector(Bm, CBLAS_ORDER.CblasColMajor);
			// C is copied in because a nonzero beta reads its existing values.
			Cvect = MatrixToVector(Cm, CBLAS_ORDER.CblasColMajor);

			//ZGEMM  performs one of the matrix-matrix operations
			//
			//     C := alpha*op( A )*op( B ) + beta*C,
			//
			// where op( X ) is one of
			//
			//    op( X ) = X   or   op( X ) = X'   or   op( X ) = conjg( X' ),
			//
			// alpha and beta are scalars, and A, B and C are matrices, with op( A ) an m by k matrix,  op( B )  a  k by n matrix and  C an m by n matrix.
			gardezo_zgemm_(transa, transb, am, bn, an, alpha, Avect, lda, Bvect, ldb, beta, Cvect, ldc);

			// The result has ldc rows and bn columns. Cm itself is not changed.
			return VectorToMatrix(Cvect, ldc, bn, CBLAS_ORDER.CblasColMajor);
		}
		#endregion


		#region MATRIX AND VECTOR CONVERSION

		/// <summary>
		/// Copies a real matrix into a one-dimensional array in the given storage order.
		/// </summary>
		private static double[] MatrixToVector(double[,] Mat, int nrows, int ncols, CBLAS_ORDER order)
		{
			// The output has exactly nrows*ncols elements. Mat must be at least that large in both
			// dimensions or indexing throws.
			double[] vect = new double[nrows * ncols];

			if (order == CBLAS_ORDER.CblasColMajor)
			{
				for (int j = 0; j < ncols; j++)
				{
					for (int i = 0; i < nrows; i++)
					{
						// Column-major: element (i,j) goes to index i + j*nrows. Example: for 3
						// rows, (1,2) goes to 7.
						vect[i + j * nrows] = Mat[i, j];
					}
				}
			}
			else
			{
				for (int i = 0; i < nrows; i++)
				{
					for (int j = 0; j < ncols; j++)
					{
						// Row-major: element (i,j) goes to index j + i*ncols.
						vect[j + i * ncols] = Mat[i, j];
					}
				}
			}

			return vect;
		}

		/// <summary>
		/// Copies a complex matrix into a one-dimensional array in the given storage order.
		/// </summary>
		private static ComplexNumber[] MatrixToVector(ComplexMatrix Mat, CBLAS_ORDER order)
		{
			ComplexNumber[] vect;
			int nrows = Mat.NumRows;
			int ncols = Mat.NumCols;

			vect = new ComplexNumber[nrows * ncols];

			if (order == CBLAS_ORDER.CblasColMajor)
			{
				for (int j = 0; j < ncols; j++)
				{
					for (int i = 0; i < nrows; i++)
					{
						vect[i + j * nrows] = Mat[i, j];
					}
				}
			}
			else
			{
				for (int i = 0; i < nrows; i++)
				{
					for (int j = 0; j < ncols; j++)
					{
						vect[j + i * ncols] = Mat[i, j];
					}
				}
			}

			return vect;
		}

		/// <summary>
		/// Builds a real matrix from a one-dimensional array stored in the given order.
		/// </summary>
		private static double[,] VectorToMatrix(double[] Vect, int nrows, int ncols, CBLAS_ORDER order)
		{
			double[,] mat = new double[nrows, ncols];

			if (order == CBLAS_ORDER.CblasColMajor)
			{
				for (int j = 0; j < ncols; j++)
				{
					for (int i = 0; i < nrows; i++)
					{
						// This is the inverse of the column-major packing. Vect must hold at least
						// nrows*ncols elements.
						mat[i, j] = Vect[i + j * nrows];
					}
				}
			}
			else
			{
				for (int i = 0; i < nrows; i++)
				{
					for (int j = 0; j < ncols; j++)
					{
						mat[i, j] = Vect[j + i * ncols];
					}
				}
			}

			return mat;
		}

		/// <summary>
		/// Builds a complex matrix from a one-dimensional array stored in the given order.
		/// </summary>
		private static ComplexMatrix VectorToMatrix(ComplexNumber[] Vect, int nrows, int ncols, CBLAS_ORDER order)
		{
			ComplexMatrix mat = new ComplexMatrix(nrows, ncols);

			if (order == CBLAS_ORDER.CblasColMajor)
			{
				for (int j = 0; j < ncols; j++)
				{
					for (int i = 0; i < nrows; i++)
					{
						// Column-major unpacking uses nrows as the leading dimension, so padded
						// LAPACK buffers are read with their full row count.
						mat[i, j] = Vect[i + j * nrows];
					}
				}
			}
			else
			{
				for (int i = 0; i < nrows; i++)
				{
					for (int j = 0; j < ncols; j++)
					{
						mat[i, j] = Vect[j + i * ncols];
					}
				}
			}

			return mat;
		}

		#endregion
	}
}
