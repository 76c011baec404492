/*
 * Stores a reflection coefficient as decibels and degrees, built from a complex value or converted
 * back through EstimatorUtils.
 */
using System;
using Gardezo.Maths.SpectralAnalysis;
using Mirotix.Platform;

namespace Gardezo.RTFCore
{
    public struct ReflectionCoefficient
    {
        public double Magnitude_dB;
        public double Phase_deg;

        public ReflectionCoefficient(double mag_dB, double phase_deg)
        {
            this.Magnitude_dB = mag_dB;
            this.Phase_deg = phase_deg;
        }

        public ReflectionCoefficient(ComplexNumber c)
        {
            // Twenty times log10 of the value ComplexMath.Mag returns, so 0.1 gives -20 dB and 0
            // gives negative infinity.
            this.Magnitude_dB = 20.0 * Math.Log10(ComplexMath.Mag(c));
            this.Phase_deg = ComplexMath.Phase(c) *180.0 / Math.PI;
        }

        public ComplexNumber ToComplexNumber()
        {
            return EstimatorUtils.ToComplexRL(Magnitude_dB, Phase_deg);
        }
    }
}
