/*
 * Fits a second-order polynomial, by linear least squares, to filter rejection measured at
 * frequency offsets and returns its coefficients.
 */
using Gardezo.Lapack;
using Gardezo.Platform;
namespace Gardezo.Maths.SpectralAnalysis
{ 
	public class LeastSquaresPolyFit
	{
        // NOTE: Trying different orders of polynomials shows that a 2 order shows good results.
        private const int PolynomialOrder = 2;

        public struct FilterRejection
        {
            public double FreqOffset_kHz;
            public double Rejection;
        }

        public double[] CalculateLeastSquaresPolyFit(FilterRejection[] filterResponse)
        {
            int numPts = filterResponse.Length;

            // Three points are the minimum for three coefficients; fewer throw ArgumentException.
            if (numPts < PolynomialOrder+1)
            {
                throw new ArgumentException("Error:  At least " + (PolynomialOrder + 1).ToString() + " frequency points are needed for this operation.", nameof(numPts));
            }
            // Row i of A is [1, x, x²] for that point's offset x, so b solves A·b ≈ y and the
            // returned array is in ascending power: rejection ≈ poly[0] + poly[1]·x + poly[2]·x².
            // For offsets 0, 1 and 2 with rejections 1, 2 and 5, the fit is exact with
            // coefficients 1, 0 and 1.
            ComplexMatrix A = new ComplexMatrix(numPts, PolynomialOrder + 1);
            for (int row = 0; row < numPts; row++)
            {
                for (int pow = 0; pow <= PolynomialOrder; pow++)
                {
                    A[row, pow] = new ComplexNumber(Math.Pow(filterResponse[row].FreqOffset_kHz, Convert.ToDouble(pow)), 0.0);
                }
            }
            ComplexMatrix y = new ComplexMatrix(numPts, 1);
            for (int row = 0; row < numPts; row++)
            {
                y[row, 0] = new ComplexNumber(filterResponse[row].Rejection, 0.0);
            }

            ComplexMatrix b = CLAPACK.SolveLinearLeastSquares(A, y, -1.0);
            var poly = new double[PolynomialOrder + 1];
            for (int pow = 0; pow <= PolynomialOrder; pow++)
            {
                poly[pow] = b[pow, 0].Real;
            }
            return poly;
        }
    }
}
