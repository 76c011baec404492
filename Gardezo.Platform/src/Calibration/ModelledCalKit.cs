/*
 * Gives open, short and load reflection coefficients from a model instead of measured data. The
 * polynomial coefficients and offsets live in dictionaries that callers fill through the exposed
 * getters. Offset_s must hold an entry for any standard that is queried, because it is read before
 * the switch.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform.Calibration
{
    /*
	 * Uses the following coefficients:
	 * 
	 * Offset_s
	 * Coefficients[Open]
	 */
    public class ModelledCalKit : ICalKit<OslStandard>
    {
        Dictionary<OslStandard, double[]> m_coefficients = new Dictionary<OslStandard, double[]>();
        public Dictionary<OslStandard, double[]> Coefficients { get { return m_coefficients; } }

        Dictionary<OslStandard, double> m_offset_s = new Dictionary<OslStandard, double>();
        public Dictionary<OslStandard, double> Offset_s { get { return m_offset_s; } }

        public ModelledCalKit()
        {
        
        }

        public ComplexNumber GetReflectionCoefficient(OslStandard standard, double frequency_kHz)
        {
            // frequency_kHz is scaled by 1e3, e.g. 2.5 becomes 2500.
            double omega = frequency_kHz * 1e3; // convert to Hz
            double[] c = m_coefficients.ContainsKey(standard) ? m_coefficients[standard] : null;
            // Throws KeyNotFoundException when no offset has been set for this standard, even for
            // Short and Load.
            var offset_s = Offset_s[standard];
            var z0 = 50.0;

            switch (standard)
            {
                case OslStandard.Open:
                    var Zo = ResolvePolynomial(omega, c);
                    var yOpen = 1.0;
                    // The imaginary part is 2π times the scaled frequency times 50; an input of 1
                    // kHz gives 2π·1000·50 ≈ 314159.
                    var betaOpen = 2 * Math.PI * omega * z0;
                    return new ComplexNumber(yOpen, betaOpen);
                case OslStandard.Short:
                    // Short and Load both return a default-constructed ComplexNumber.
                    return new ComplexNumber();
                case OslStandard.Load:
                    return new ComplexNumber();
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Evaluates c[0] + c[1]x + c[2]x² + …, returning x itself for null or empty coefficients;
        /// e.g. c = {1, 2} at x = 3 gives 7.
        /// </summary>
        double ResolvePolynomial(double x, double[] c)
        {
            if (c == null || c.Length == 0)
            {
                return x;
            }
            else
            {
                double y = 0;
                for (int i = 0; i < c.Length; i++)
                {
                    y += c[i] * Math.Pow(x, i);
                }
                return y;
            }
        }
    }
}
