using Gardezo.Lapack;
using Gardezo.Platform;

namespace Lapack.Tests;

/// <summary>
/// Each LAPACK family once, through the native wrapper, on small systems solved by hand.
/// </summary>
public class ClapackTests
{
    private static ComplexNumber C(double re, double im = 0) => new(re, im);

    private static void AssertClose(ComplexNumber expected, ComplexNumber actual, int digits = 10)
    {
        Assert.Equal(expected.Real, actual.Real, digits);
        Assert.Equal(expected.Imag, actual.Imag, digits);
    }

    [Fact]
    public void SolveLinear_Real_SolvesAndRejectsSingular()
    {
        // 2x + y = 5, x + 3y = 10  ->  x = 1, y = 3
        double[] x = CLAPACK.SolveLinear(new double[,] { { 2, 1 }, { 1, 3 } }, new double[] { 5, 10 });
        Assert.Equal(1.0, x[0], 12);
        Assert.Equal(3.0, x[1], 12);

        var ex = Assert.Throws<CLAPACKException>(() => CLAPACK.SolveLinear(new double[,] { { 1, 2 }, { 2, 4 } }, new double[] { 1, 1 }));
        Assert.StartsWith("dgesv_: U(2,2)", ex.Message);
    }

    [Fact]
    public void SolveLinear_Complex()
    {
        // x1 + x2 = 3, j*x2 = 2j  ->  x2 = 2, x1 = 1
        var A = new ComplexMatrix(2, 2) { [0, 0] = C(1), [0, 1] = C(1), [1, 1] = C(0, 1) };
        var b = new ComplexMatrix(new[] { C(3), C(0, 2) });
        ComplexMatrix x = CLAPACK.SolveLinear(A, b);
        AssertClose(C(1), x[0, 0]);
        AssertClose(C(2), x[1, 0]);
    }

    [Fact]
    public void SolveLinear_BandedAndTridiagonal()
    {
        // [[2,1,0],[1,2,1],[0,1,2]] x = [3,4,3]  ->  x = [1,1,1]
        double[] tri = CLAPACK.SolveLinearTridiagonal(new double[] { 1, 1 }, new double[] { 2, 2, 2 }, new double[] { 1, 1 }, new double[] { 3, 4, 3 });
        Assert.Equal(new[] { 1.0, 1.0, 1.0 }, tri.Select(v => Math.Round(v, 12)));

        // The same matrix in LAPACK band storage (KL = KU = 1): row 0 is fill-in space, row 1 the
        // superdiagonal, row 2 the diagonal, row 3 the subdiagonal.
        double[,] band =
        {
            { 0, 0, 0 },
            { 0, 1, 1 },
            { 2, 2, 2 },
            { 1, 1, 0 },
        };
        double[] banded = CLAPACK.SolveLinearBanded(band, new double[] { 3, 4, 3 }, 3, 1, 1);
        Assert.Equal(new[] { 1.0, 1.0, 1.0 }, banded.Select(v => Math.Round(v, 12)));
    }

    [Fact]
    public void SolveLinearLeastSquares_FitsLine()
    {
        // Points (0,0), (1,1), (2,1): the normal equations [[3,3],[3,5]] [a,b] = [2,3] give
        // a = 1/6, b = 1/2.
        var A = new ComplexMatrix(3, 2);
        for (int i = 0; i < 3; i++)
        {
            A[i, 0] = C(1);
            A[i, 1] = C(i);
        }
        var y = new ComplexMatrix(new[] { C(0), C(1), C(1) });
        ComplexMatrix x = CLAPACK.SolveLinearLeastSquares(A, y, -1);
        Assert.Equal(2, x.NumRows);
        AssertClose(C(1.0 / 6.0), x[0, 0]);
        AssertClose(C(0.5), x[1, 0]);
    }

    [Fact]
    public void SolveLinearLeastSquares_ManyColumnsAndRightHandSides()
    {
        // 400 columns and 400 right-hand sides (B = I, so x is A's inverse): ZGELSD's real
        // workspace must hold the N*(1+NRHS) term; a shorter one is overrun and the process dies.
        const int n = 400;
        var A = new ComplexMatrix(n, n);
        var B = new ComplexMatrix(n, n);
        for (int i = 0; i < n; i++)
        {
            A[i, i] = C(2);
            B[i, i] = C(1);
            if (i + 1 < n)
                A[i, i + 1] = C(0, 1);
        }
        ComplexMatrix x = CLAPACK.SolveLinearLeastSquares(A, B, -1);
        GC.Collect();
        AssertClose(C(0.5), x[n - 1, n - 1]);
    }

    [Fact]
    public void SingularValueDecomposition_AndLowRankApproximation()
    {
        // diag(3, 4) has singular values 4 and 3; keeping one leaves diag(0, 4).
        var A = new ComplexMatrix(2, 2) { [0, 0] = C(3), [1, 1] = C(4) };
        CLAPACK.SingularValueDecomposition('A', A, out ComplexMatrix U, out double[] s, out ComplexMatrix Vt);
        Assert.Equal(4.0, s[0], 12);
        Assert.Equal(3.0, s[1], 12);

        ComplexMatrix full = CLAPACK.LowRankApproximation(U, s, Vt, 2);
        ComplexMatrix rank1 = CLAPACK.LowRankApproximation(U, s, Vt, 1);
        AssertClose(C(3), full[0, 0]);
        AssertClose(C(4), full[1, 1]);
        AssertClose(C(0), rank1[0, 0]);
        AssertClose(C(4), rank1[1, 1]);
        AssertClose(C(0), rank1[0, 1]);
    }

    [Fact]
    public void Eigensystem_RightVectorsSatisfyAv()
    {
        // [[2,1],[1,2]] has eigenvalues 1 and 3.
        var A = new ComplexMatrix(2, 2) { [0, 0] = C(2), [0, 1] = C(1), [1, 0] = C(1), [1, 1] = C(2) };
        CLAPACK.Eigensystem(A, 'N', 'V', out ComplexNumber[] w, out ComplexMatrix vl, out ComplexMatrix vr);
        Assert.Null(vl);
        Assert.Equal(new[] { 1.0, 3.0 }, w.Select(e => Math.Round(e.Real, 10)).OrderBy(e => e));
        for (int j = 0; j < 2; j++)
        {
            for (int i = 0; i < 2; i++)
            {
                ComplexNumber av = A[i, 0] * vr[0, j] + A[i, 1] * vr[1, j];
                AssertClose(w[j] * vr[i, j], av);
            }
        }
        Assert.Throws<CLAPACKException>(() => CLAPACK.Eigensystem(new ComplexMatrix(2, 3), 'N', 'N', out _, out _, out _));
    }

    [Fact]
    public void FactorPolynomial_FindsRoots()
    {
        // 2s^2 + 6s + 4 = 2(s + 1)(s + 2)
        ComplexNumber[] roots = CLAPACK.FactorPolynomial(new[] { C(2), C(6), C(4) });
        Assert.Equal(new[] { -2.0, -1.0 }, roots.Select(r => Math.Round(r.Real, 10)).OrderBy(r => r));
        Assert.All(roots, r => Assert.Equal(0.0, r.Imag, 10));
    }

    [Fact]
    public void MatrixMultiply_PlainAndConjugateTransposed()
    {
        // [[1, j],[0, 1]] * [1, j]^T = [1 + j*j, j] = [0, j]
        var A = new ComplexMatrix(2, 2) { [0, 0] = C(1), [0, 1] = C(0, 1), [1, 1] = C(1) };
        var v = new ComplexMatrix(new[] { C(1), C(0, 1) });
        ComplexMatrix Av = A * v;
        AssertClose(C(0), Av[0, 0]);
        AssertClose(C(0, 1), Av[1, 0]);

        // A^H * A = [[1, j],[-j, 2]]
        ComplexMatrix AhA = CLAPACK.MatrixMultiply(A, A, new ComplexMatrix(2, 2), 'C', 'N', C(1), C(0));
        AssertClose(C(1), AhA[0, 0]);
        AssertClose(C(0, 1), AhA[0, 1]);
        AssertClose(C(0, -1), AhA[1, 0]);
        AssertClose(C(2), AhA[1, 1]);

        Assert.Throws<CLAPACKException>(() => new ComplexMatrix(2, 3) * new ComplexMatrix(2, 1));
    }

    [Fact]
    public void FFT_MatchesHandDftAndFourierMatrix()
    {
        // X[k] of [1, 2, 3]: X0 = 6, X1 = 1 + 2w + 3w^2 with w = exp(-j*2*pi/3) = -1.5 + j*sqrt(3)/2.
        var x = new ComplexMatrix(new[] { C(1), C(2), C(3) });
        ComplexMatrix X = ComplexMatrixMath.FFT(x, 1, ComplexMatrixMath.FFTDirection.Forward);
        AssertClose(C(6), X[0, 0]);
        AssertClose(C(-1.5, Math.Sqrt(3) / 2), X[1, 0]);

        // Padded to 6 points (not a power of two) and inverse: same as the DFT matrix product.
        ComplexMatrix fast = ComplexMatrixMath.FFT(x, 2, ComplexMatrixMath.FFTDirection.Inverse);
        ComplexMatrix slow = ComplexMatrixMath.FourierMatrix(3, 2, ComplexMatrixMath.FFTDirection.Inverse) * x;
        Assert.Equal(6, fast.NumRows);
        AssertClose(C(2), fast[0, 0]);
        for (int k = 0; k < 6; k++)
        {
            AssertClose(slow[k, 0], fast[k, 0]);
        }
    }
}
