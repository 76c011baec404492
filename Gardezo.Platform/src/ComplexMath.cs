/*
 * Static helpers for ComplexNumber: construction, magnitude and phase, elementary and inverse
 * trigonometric functions, a direct inverse DFT, and interpolation of sampled real or complex
 * data. Every method is stateless and returns new values without changing its inputs. The IDFT and
 * the interpolators build their sums from the ComplexNumber operator overloads, such as double
 * times complex and complex plus double. Four Interpolate overloads share one algorithm: clamp
 * outside the sample range, find the bracketing interval, then choose linear or three-point
 * Lagrange interpolation from the spacing ratio of the nearby samples. The fifth overload applies
 * the complex one to a list of points.
 */
namespace Gardezo.Platform;

public static class ComplexMath
{
    /// <summary>
    /// Sets the two fields one by one; the result is the same as the two-argument constructor.
    /// </summary>
    public static ComplexNumber GetNumber(double real, double imag)
    {
        ComplexNumber res;

        res.Real = real;
        res.Imag = imag;

        return res;
    }

    /// <summary>
    /// Euclidean modulus, the square root of Norm; for example 3 + j4 gives 5.
    /// </summary>
    public static double Mag(ComplexNumber x)
    {
        return Math.Sqrt(x.Real * x.Real + x.Imag * x.Imag);
    }

    /// <summary>
    /// Squared modulus without the square root; the division operators use it as their denominator,
    /// so 3 + j4 gives 25.
    /// </summary>
    public static double Norm(ComplexNumber x)
    {
        return x.Real * x.Real + x.Imag * x.Imag;
    }

    /// <summary>
    /// Negates only the imaginary part, so x times Conj(x) is real and equals Norm(x).
    /// </summary>
    public static ComplexNumber Conj(ComplexNumber x)
    {
        ComplexNumber res;

        res.Real = x.Real;
        res.Imag = -x.Imag;

        return res;
    }

    /// <summary>
    /// Principal argument in radians from Atan2(Imag, Real), within [-π, π]; for example -1 + j0
    /// gives π and 0 + j1 gives π/2.
    /// </summary>
    public static double Phase(ComplexNumber x)
    {
        return Math.Atan2(x.Imag, x.Real);
    }

    /// <summary>
    /// Unsigned angle between x and y treated as 2-D vectors: the dot product over the product of
    /// magnitudes, passed to Acos, so the result lies in [0, π] and does not show which input
    /// leads. For 1 + j0 and 0 + j1 the ratio is 0 and the result is π/2. If either input is zero
    /// the ratio is 0/0 and the result is NaN; rounding that pushes the ratio just past ±1 also
    /// gives NaN.
    /// </summary>
    public static double PhaseDiff(ComplexNumber x, ComplexNumber y)
    {
        return Math.Acos((x.Real * y.Real + x.Imag * y.Imag) / (ComplexMath.Mag(x) * ComplexMath.Mag(y)));
    }

    /// <summary>
    /// Inverse DFT by direct summation, O(L²) for output length L = (int)(rhovect.Length ×
    /// zeropad). The input is copied into an L-long buffer and zero-filled past its end, then each
    /// output k sums X[n]·e^{+j2πnk/L} and divides by L. With 4 samples and zeropad 2, L is 8 and
    /// X[4..7] are zero. A zeropad below 1 truncates instead, dropping trailing input samples, and
    /// an L of 0 returns an empty array.
    /// </summary>
    public static ComplexNumber[] IDFT(ComplexNumber[] rhovect, double zeropad)
    {
        int lbound;
        ComplexNumber[] Xvect;
        ComplexNumber[] X;
        // The cast truncates, so 5 samples with zeropad 1.5 give L = 7.
        lbound = (int)(rhovect.Length * zeropad);
        Xvect = new ComplexNumber[lbound];
        X = new ComplexNumber[lbound];

        for (int i = 0; i < lbound; i++)
        {
            // Indexes at or past the input length form the zero padding.
            if (i > rhovect.Length - 1)
            {
                X[i] = GetNumber(0, 0);
            }
            else
            {
                X[i] = rhovect[i];
            }
        }

        for (int k = 0; k < lbound; k++)
        {
            Xvect[k] = GetNumber(0, 0);

            for (int n = 0; n < lbound; n++)
            {
                // cos + j·sin is e^{+jθ}, built with the double and complex operator overloads; θ
                // = 2πnk/L uses the padded length L, so the frequency grid follows the padding.
                Xvect[k] = Xvect[k] + (X[n] * (Math.Cos(2 * Math.PI * n * k / lbound) + GetNumber(0, 1) * Math.Sin(2 * Math.PI * n * k / lbound)));
            }

            // The 1/L scaling belongs to the inverse transform; a single input of 1 at n = 0 with
            // L = 8 yields 0.125 in every output bin.
            Xvect[k] = Xvect[k] / lbound;
        }

        return Xvect;
    }

    /// <summary>
    /// Power through polar form, r^n·(cos nθ + j sin nθ) with θ from Phase, so a fractional n gives
    /// the principal branch. Pow(0 + j1, 2) has r = 1 and θ = π/2, and returns about -1 + j0 with a
    /// tiny rounding residue in Imag.
    /// </summary>
    public static ComplexNumber Pow(ComplexNumber x, double n)
    {
        ComplexNumber res;
        double r, th;

        r = ComplexMath.Mag(x);
        th = ComplexMath.Phase(x);
        res.Real = Math.Pow(r, n) * Math.Cos(n * th);
        res.Imag = Math.Pow(r, n) * Math.Sin(n * th);

        return res;
    }

    /// <summary>
    /// Unit phasor e^{jθ}; θ = π/2 gives approximately 0 + j1.
    /// </summary>
    public static ComplexNumber ExpJ(double theta_rad)
    {
        return GetNumber(Math.Cos(theta_rad), Math.Sin(theta_rad));
    }

    /// <summary>
    /// Real inverse hyperbolic cosine, ln(x + sqrt(x² - 1)), defined for x ≥ 1, and ArcCosh(1) is
    /// 0. Smaller arguments throw, because sqrt of a negative value would otherwise turn the result
    /// into NaN.
    /// </summary>
    public static double ArcCosh(double x)
    {
        if (x < 1)
        {
            throw new ArgumentException("ArcCosh argument must be greater than or equal to one.", "x");
        }

        return Math.Log(x + Math.Sqrt(x * x - 1.0));
    }

    /// <summary>
    /// Uses sin(a + jb) = sin a·cosh b + j cos a·sinh b; for a real input the imaginary part is
    /// zero and the real part matches Math.Sin.
    /// </summary>
    public static ComplexNumber Sin(ComplexNumber x)
    {
        double xr;
        double xi;
        ComplexNumber res;

        xr = x.Real;
        xi = x.Imag;
        res.Real = Math.Sin(xr) * Math.Cosh(xi);
        res.Imag = Math.Cos(xr) * Math.Sinh(xi);
        return res;
    }

    /// <summary>
    /// Uses cos(a + jb) = cos a·cosh b - j sin a·sinh b, which is where the minus sign on the
    /// imaginary part comes from.
    /// </summary>
    public static ComplexNumber Cos(ComplexNumber x)
    {
        double xr;
        double xi;
        ComplexNumber res;

        xr = x.Real;
        xi = x.Imag;
        res.Real = Math.Cos(xr) * Math.Cosh(xi);
        res.Imag = -Math.Sin(xr) * Math.Sinh(xi);

        return res;
    }

    /// <summary>
    /// Closed form from the half-sum and half-difference of the distances to +1 and -1. r2 &gt;= 1
    /// by the triangle inequality, so the log argument stays real. The imaginary part takes the
    /// sign of the input's Imag.
    /// </summary>
    public static ComplexNumber ArcSin(ComplexNumber x)
    {
        ComplexNumber res;
        double r1;
        double r2;
        double xr;
        double xi;

        xr = x.Real;
        xi = x.Imag;
        // r1 = (|x + 1| - |x - 1|)/2 stays within [-1, 1] by the triangle inequality, so Math.Asin
        // always receives a valid argument; for a real x in [-1, 1] it equals x.
        r1 = (Math.Sqrt((1.0 + xr) * (1.0 + xr) + xi * xi) - Math.Sqrt((1.0 - xr) * (1.0 - xr) + xi * xi)) * 0.5;
        r2 = (Math.Sqrt((1.0 + xr) * (1.0 + xr) + xi * xi) + Math.Sqrt((1.0 - xr) * (1.0 - xr) + xi * xi)) * 0.5;
        res.Real = Math.Asin(r1);
        // Worked case x = 2 + j0: the distances are 3 and 1, so r1 = 1 and r2 = 2, giving π/2 +
        // j·ln(2 + √3) ≈ 1.5708 + j1.3170. For real x in [-1, 1], r2 is 1 and the log term
        // vanishes.
        res.Imag = (xi < 0 ? -1 : 1) * Math.Log(r2 + Math.Sqrt(r2 * r2 - 1.0));
        return res;
    }

    /// <summary>
    /// Same closed form as ArcSin, with Acos(r1) as the real part, which therefore lies in [0, π].
    /// For x = 2 + j0 the result is 0 - j1.3170, because xi = 0 selects the negative sign.
    /// </summary>
    public static ComplexNumber ArcCos(ComplexNumber x)
    {
        ComplexNumber res;
        double r1;
        double r2;
        double xr;
        double xi;

        xr = x.Real;
        xi = x.Imag;
        r1 = (Math.Sqrt((1.0 + xr) * (1.0 + xr) + xi * xi) - Math.Sqrt((1.0 - xr) * (1.0 - xr) + xi * xi)) * 0.5;
        r2 = (Math.Sqrt((1.0 + xr) * (1.0 + xr) + xi * xi) + Math.Sqrt((1.0 - xr) * (1.0 - xr) + xi * xi)) * 0.5;
        // Shares r1/r2 with ArcSin. The imaginary part is the log term with the opposite sign to
        // the input's Imag.
        res.Real = Math.Acos(r1);
        res.Imag = (xi < 0 ? 1 : -1) * Math.Log(r2 + Math.Sqrt(r2 * r2 - 1.0));
        return res;
    }

    /// <summary>
    /// Interpolates real samples at xpt. Points at or beyond either end are clamped to the first or
    /// last y, with no extrapolation. Two samples use a straight line. Otherwise the interval
    /// [xv[i], xv[i+1]) that holds xpt is found and a three-point window is chosen around it. xv
    /// must be non-empty and ascending, and yv at least as long; a single sample returns yv[0] for
    /// every xpt through the clamps.
    /// </summary>
    public static double Interpolate(double xpt, IList<double> xv, IList<double> yv)
    {
        int N;
        int m;
        // m is the highest Lagrange index, so xk and yk form a three-point, quadratic window.
        m = 2;
        double r;
        double res;
        double[] xk = new double[3];
        double[] yk = new double[3];

        N = xv.Count;
        res = 0;
        if (xpt <= xv[0])
        {
            res = yv[0];
        }
        else if (xpt >= xv[N - 1])
        {
            res = yv[N - 1];
        }
        else if (N == 2)
        {
            res = (xpt - xv[0]) / (xv[1] - xv[0]) * (yv[1] - yv[0]) + yv[0];
        }
        else
        {
            // Every interval is scanned without stopping at the match; with ascending xv at most
            // one interval holds xpt, and an interval between equal neighbours is empty and never
            // matches.
            for (int i = 0; i < N - 1; i++)
            {
                if (xpt >= xv[i] && xpt < xv[i + 1])
                {
                    // The window starts at i, except in the last interval, where it shifts back
                    // one so all three points stay inside the arrays; N ≥ 3 here, so i - 1 is
                    // valid.
                    if (i < N - 2)
                    {
                        xk[0] = xv[i];
                        xk[1] = xv[i + 1];
                        xk[2] = xv[i + 2];
                        yk[0] = yv[i];
                        yk[1] = yv[i + 1];
                        yk[2] = yv[i + 2];
                    }
                    else
                    {
                        xk[0] = xv[i - 1];
                        xk[1] = xv[i];
                        xk[2] = xv[i + 1];
                        yk[0] = yv[i - 1];
                        yk[1] = yv[i];
                        yk[2] = yv[i + 1];
                    }

                    // delta1 is the ratio of the window's second spacing to its first. A negative
                    // value means the window is out of order and throws; a repeated x makes it 0
                    // or +∞, which both fall to the linear branch. For xv = {0, 1, 10} the ratio
                    // is 9, so the quadratic is skipped.
                    double delta1 = (xk[2] - xk[1]) / (xk[1] - xk[0]);
                    if (delta1 < 0)
                    {
                        throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                    }
                    else if (delta1 < 0.2 || delta1 > 5)
                    {
                        // When the two spacings differ by more than a factor of five, only the
                        // bracketing pair is used, as a straight line through xv[i] and xv[i+1].
                        res = (xpt - xv[i]) / (xv[i + 1] - xv[i]) * (yv[i + 1] - yv[i]) + yv[i];
                    }
                    else
                    {
                        // Lagrange form: the weight r for point j is the product over the other
                        // two points of (xpt - xk[l])/(xk[j] - xk[l]), and res accumulates r·yk[j]
                        // from its initial 0. With xv = {0, 1, 2}, yv = {0, 1, 4} and xpt = 1.5,
                        // the weights are -0.125, 0.75 and 0.375, giving 2.25, which is 1.5².
                        for (int j = 0; j <= m; j++)
                        {
                            r = 1;
                            for (int k = 0; k < j; k++)
                            {
                                r = r * (xpt - xk[k]) / (xk[j] - xk[k]);
                            }

                            for (int l = j + 1; l <= m; l++)
                            {
                                r = r * (xpt - xk[l]) / (xk[j] - xk[l]);
                            }

                            res = res + r * yk[j];
                        }
                    }
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Same algorithm as the real overload, but yv is untyped and each element is converted through
    /// d when it is read. d runs again on every read, so the linear branches convert the same
    /// element more than once, and d should return the same value each time for a given element.
    /// </summary>
    public static double Interpolate(double xpt, IList<double> xv, System.Collections.IList yv, Func<object, double> d)
    {
        int N;
        int m;
        m = 2;
        double r;
        double res;
        double[] xk = new double[3];
        double[] yk = new double[3];

        N = xv.Count;
        res = 0;
        if (xpt <= xv[0])
        {
            res = d(yv[0]);
        }
        else if (xpt >= xv[N - 1])
        {
            res = d(yv[N - 1]);
        }
        else if (N == 2)
        {
            res = (xpt - xv[0]) / (xv[1] - xv[0]) * (d(yv[1]) - d(yv[0])) + d(yv[0]);
        }
        else
        {
            for (int i = 0; i < N - 1; i++)
            {
                if (xpt >= xv[i] && xpt < xv[i + 1])
                {
                    if (i < N - 2)
                    {
                        xk[0] = xv[i];
                        xk[1] = xv[i + 1];
                        xk[2] = xv[i + 2];
                        yk[0] = d(yv[i]);
                        yk[1] = d(yv[i + 1]);
                        yk[2] = d(yv[i + 2]);
                    }
                    else
                    {
                        xk[0] = xv[i - 1];
                        xk[1] = xv[i];
                        xk[2] = xv[i + 1];
                        yk[0] = d(yv[i - 1]);
                        yk[1] = d(yv[i]);
                        yk[2] = d(yv[i + 1]);
                    }

                    double delta1 = (xk[2] - xk[1]) / (xk[1] - xk[0]);
                    if (delta1 < 0)
                    {
                        throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                    }
                    else if (delta1 < 0.2 || delta1 > 5)
                    {
                        res = (xpt - xv[i]) / (xv[i + 1] - xv[i]) * (d(yv[i + 1]) - d(yv[i])) + d(yv[i]);
                    }
                    else
                    {
                        for (int j = 0; j <= m; j++)
                        {
                            r = 1;
                            for (int k = 0; k < j; k++)
                            {
                                r = r * (xpt - xk[k]) / (xk[j] - xk[k]);
                            }

                            for (int l = j + 1; l <= m; l++)
                            {
                                r = r * (xpt - xk[l]) / (xk[j] - xk[l]);
                            }

                            res = res + r * yk[j];
                        }
                    }
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Complex variant with the same clamping, interval search and spacing test; the real Lagrange
    /// or linear weights apply to complex samples, so real and imaginary parts are interpolated
    /// independently with identical weights.
    /// </summary>
    public static ComplexNumber Interpolate(double xpt, IList<double> xv, IList<ComplexNumber> yv)
    {
        int N;
        int m;
        m = 2;
        double r;
        ComplexNumber res;
        double[] xk = new double[3];
        ComplexNumber[] yk = new ComplexNumber[3];

        N = xv.Count;
        res = GetNumber(0, 0);
        if (xpt <= xv[0])
        {
            res = yv[0];
        }
        else if (xpt >= xv[N - 1])
        {
            res = yv[N - 1];
        }
        else if (N == 2)
        {
            res = (xpt - xv[0]) / (xv[1] - xv[0]) * (yv[1] - yv[0]) + yv[0];
        }
        else
        {
            for (int i = 0; i < N - 1; i++)
            {
                if (xpt >= xv[i] && xpt < xv[i + 1])
                {
                    if (i < N - 2)
                    {
                        xk[0] = xv[i];
                        xk[1] = xv[i + 1];
                        xk[2] = xv[i + 2];
                        yk[0] = yv[i];
                        yk[1] = yv[i + 1];
                        yk[2] = yv[i + 2];
                    }
                    else
                    {
                        xk[0] = xv[i - 1];
                        xk[1] = xv[i];
                        xk[2] = xv[i + 1];
                        yk[0] = yv[i - 1];
                        yk[1] = yv[i];
                        yk[2] = yv[i + 1];
                    }

                    double delta1 = (xk[2] - xk[1]) / (xk[1] - xk[0]);
                    if (delta1 < 0)
                    {
                        throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                    }
                    else if (delta1 < 0.2 || delta1 > 5)
                    {
                        res = (xpt - xv[i]) / (xv[i + 1] - xv[i]) * (yv[i + 1] - yv[i]) + yv[i];
                    }
                    else
                    {
                        for (int j = 0; j <= m; j++)
                        {
                            r = 1;
                            for (int k = 0; k < j; k++)
                            {
                                r = r * (xpt - xk[k]) / (xk[j] - xk[k]);
                            }

                            for (int l = j + 1; l <= m; l++)
                            {
                                r = r * (xpt - xk[l]) / (xk[j] - xk[l]);
                            }

                            // The real weight is lifted to r + j0 before the complex multiply,
                            // which scales both parts of yk[j] by r.
                            res = res + GetNumber(r, 0) * yk[j];
                        }
                    }
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Evaluates the single-point complex overload at each xpts entry and returns results in the
    /// same order; an empty xpts gives an empty list.
    /// </summary>
    public static List<ComplexNumber> Interpolate(IList<double> xpts, IList<double> xv, IList<ComplexNumber> yv)
    {
        List<ComplexNumber> res = new List<ComplexNumber>();
        foreach (double xpt in xpts)
        {
            res.Add(ComplexMath.Interpolate(xpt, xv, yv));
        }
        return res;
    }

    /// <summary>
    /// Differs from the other overloads: a single point is accepted and returned for any x. x
    /// equal to xv[0] goes through the search instead of the clamp.
    /// </summary>
    public static ComplexNumber Interpolate(double xpt, IList<double> xv, System.Collections.IList yv, Func<object, ComplexNumber> cn)
    {
        int N;
        int m;
        m = 2;
        double r;
        ComplexNumber res;
        double[] xk = new double[3];
        ComplexNumber[] yk = new ComplexNumber[3];

        N = xv.Count;
        res = GetNumber(0, 0);

        if (N == 1)
        {
            res = cn(yv[0]);
        }
        else if (xpt < xv[0])
        {
            res = cn(yv[0]);
        }
        else if (xpt >= xv[N - 1])
        {
            res = cn(yv[N - 1]);
        }
        else if (N == 2)
        {
            // cn converts on every read, so here yv[0] is converted twice.
            res = (xpt - xv[0]) / (xv[1] - xv[0]) * (cn(yv[1]) - cn(yv[0])) + cn(yv[0]);
        }
        else
        {
            for (int i = 0; i < N - 1; i++)
            {
                if (xpt >= xv[i] && xpt < xv[i + 1])
                {
                    if (i < N - 2)
                    {
                        xk[0] = xv[i];
                        xk[1] = xv[i + 1];
                        xk[2] = xv[i + 2];
                        yk[0] = cn(yv[i]);
                        yk[1] = cn(yv[i + 1]);
                        yk[2] = cn(yv[i + 2]);
                    }
                    else
                    {
                        xk[0] = xv[i - 1];
                        xk[1] = xv[i];
                        xk[2] = xv[i + 1];
                        yk[0] = cn(yv[i - 1]);
                        yk[1] = cn(yv[i]);
                        yk[2] = cn(yv[i + 1]);
                    }

                    double delta1 = (xk[2] - xk[1]) / (xk[1] - xk[0]);
                    if (delta1 < 0)
                    {
                        throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                    }
                    else if (delta1 < 0.2 || delta1 > 5)
                    {
                        res = (xpt - xv[i]) / (xv[i + 1] - xv[i]) * (cn(yv[i + 1]) - cn(yv[i])) + cn(yv[i]);
                    }
                    else
                    {
                        for (int j = 0; j <= m; j++)
                        {
                            r = 1;
                            for (int k = 0; k < j; k++)
                            {
                                r = r * (xpt - xk[k]) / (xk[j] - xk[k]);
                            }

                            for (int l = j + 1; l <= m; l++)
                            {
                                r = r * (xpt - xk[l]) / (xk[j] - xk[l]);
                            }

                            res = res + GetNumber(r, 0) * yk[j];
                        }
                    }
                }
            }
        }

        return res;
    }
}
