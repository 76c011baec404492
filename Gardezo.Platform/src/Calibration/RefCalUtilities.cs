/*
 * Derives and applies a three-term correction from open/short/load calibration measurements.
 * CalculateConstants solves for A, B and C from the known reflections of the standards and their
 * measured values. GetReflectionCoefficient then maps a raw measured reflection to a corrected one
 * using those constants. Interpolate estimates constants between calibration frequencies with
 * piecewise quadratic Lagrange interpolation, falling back to linear when neighbouring intervals
 * differ greatly in width.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform.Calibration
{
	public class RefCalUtilities
	{
		public static RefCalConstants CalculateConstants(Dictionary<OslStandard, ComplexNumber> rhoStd, Dictionary<OslStandard, ComplexNumber> rhom)
		{
			// Each dictionary must hold exactly three entries; the Open, Short and Load lookups
			// below throw if any of them is absent.
			if (rhoStd.Count != 3)
			{
				throw new ArgumentException("OSL standard reflection coefficient(s) missing");
			}
			else if (rhom.Count != 3)
			{
				throw new ArgumentException("Measurement reflection coefficient(s) missing");
			}
			else
			{
				ComplexNumber rhoO = rhoStd[OslStandard.Open];
				ComplexNumber rhoS = rhoStd[OslStandard.Short];
				ComplexNumber rhoL = rhoStd[OslStandard.Load];
				
				// This is like BSC calibration where the mismatch on the three ports is included as terms in the equation
				ComplexNumber commonTerm = rhom[OslStandard.Open] * rhoO * (rhoS-rhoL) + rhom[OslStandard.Short] * rhoS * (rhoL-rhoO) + rhom[OslStandard.Load] * rhoL * (rhoO-rhoS);
				// Solves rhom·(1 + C·rho) = A + B·rho, written once per standard, as three linear
				// equations in A, B and C by Cramer's rule, with commonTerm as the shared
				// determinant. Example: if every measured value equals its standard's value, A =
				// 0, B = 1 and C = 0.
				ComplexNumber A = (rhom[OslStandard.Open]*rhom[OslStandard.Short]* rhoL * (rhoS-rhoO) + rhom[OslStandard.Short]*rhom[OslStandard.Load]*rhoO*(rhoL-rhoS) +
				                   rhom[OslStandard.Open]*rhom[OslStandard.Load]*rhoS*(rhoO-rhoL));
				A /= commonTerm;
				
				ComplexNumber B = rhom[OslStandard.Open]*rhom[OslStandard.Short] * (rhoO-rhoS) + rhom[OslStandard.Short]*rhom[OslStandard.Load] * (rhoS-rhoL) +
					rhom[OslStandard.Load]*rhom[OslStandard.Open] * (rhoL-rhoO);
				B /= commonTerm;
				
				ComplexNumber C = rhom[OslStandard.Load] * (rhoS-rhoO) + rhom[OslStandard.Short] * (rhoO-rhoL) + rhom[OslStandard.Open] * (rhoL-rhoS);
				C /= commonTerm;
				
				return new RefCalConstants(A, B, C);
			}
		}
			
		/// <summary>
		/// Inverts rhom = (A + B·rho)/(1 + C·rho) for rho; with A = 0, B = 1 and C = 0 it returns
		/// rhom unchanged.
		/// </summary>
		public static ComplexNumber GetReflectionCoefficient(RefCalConstants c, ComplexNumber rhom)
		{
			return (rhom-c.A)/(c.B-c.C*rhom);
		}
		
		/// <summary>
		/// xv must be ascending and match yv in length. Points outside the table clamp to the first
		/// or last entry, and those entries are returned as the same objects rather than copies.
		/// </summary>
		public static RefCalConstants Interpolate(double xpt, IList<double> xv, IList<RefCalConstants> yv)
		{
			int N = xv.Count;
			RefCalConstants res = new RefCalConstants();
			int degree = 2;

            if (N == 1) // table degenerates to constant function
                res = yv[0];
            else if (xpt < xv[0]) // extrapolation below the first point
                res = yv[0];
            else if (xpt >= xv[N - 1]) // extrapolation after the last point
                res = yv[N - 1];
            else
            {
                double[] x = new double[3];
                RefCalConstants[] y = new RefCalConstants[3];

                // Intervals are half-open and disjoint, so at most one iteration of this loop
                // writes res.
                for (int i = 0; i < N - 1; i++)
                {
                    if ((xpt >= xv[i]) && (xpt < xv[i + 1]))
                    {
                        // The nodes are xv[i..i+2] when a point lies beyond the interval,
                        // otherwise xv[i-1..i+1]; e.g. xv = {1, 2, 4, 5} with xpt = 4.5 gives i =
                        // 2 and nodes 2, 4, 5. With N = 2 neither branch applies and x stays all
                        // zero.
                        if (i < N - 2)
                        {
                            x[0] = xv[i];
                            x[1] = xv[i + 1];
                            x[2] = xv[i + 2];
                            y[0] = yv[i];
                            y[1] = yv[i + 1];
                            y[2] = yv[i + 2];
                        }
                        else if (i > 0)
                        {
                            x[0] = xv[i - 1];
                            x[1] = xv[i];
                            x[2] = xv[i + 1];
                            y[0] = yv[i - 1];
                            y[1] = yv[i];
                            y[2] = yv[i + 1];
                        }

						// Given certain intervals, the paraboloic fit can fail spectactularly
                        double relativeSeparation = Math.Abs((x[2] - x[1]) / (x[1] - x[0]));

                        if (N < 3 || relativeSeparation < 0.2 || relativeSeparation > 5.0)
                        {
                            // Linear fallback between the bracketing points: relPos is 0 at xv[i]
                            // and approaches 1 at xv[i+1].
                            double relPos = (xpt - xv[i]) / (xv[i + 1] - xv[i]);

                            res.A = (relPos) * (yv[i + 1].A - yv[i].A) + yv[i].A;
                            res.B = (relPos) * (yv[i + 1].B - yv[i].B) + yv[i].B;
                            res.C = (relPos) * (yv[i + 1].C - yv[i].C) + yv[i].C;
                        }
                        else
                        {
                            double L;

                            // The Lagrange weight L_k is the product over j ≠ k of (xpt −
                            // x_j)/(x_k − x_j), and each constant is the sum of the weights times
                            // the node values; nodes 1, 2, 4 at xpt = 3 give weights −1/3, 1 and
                            // 1/3.
                            for (int k = 0; k <= degree; k++)
                            {
                                L = 1.0;

                                for (int j = 0; j < k; j++)
                                {
                                    L *= (xpt - x[j]) / (x[k] - x[j]);
                                }

                                for (int j = k + 1; j <= degree; j++)
                                {
                                    L *= (xpt - x[j]) / (x[k] - x[j]);
                                }

                                var lk = new ComplexNumber(L, 0.0);
                                res.A += lk * y[k].A;
                                res.B += lk * y[k].B;
                                res.C += lk * y[k].C;
                            }
                        }
                    }
                }
			}
			
			return res;
		}
	}
}
