using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
	public static class EstimatorUtils
	{
        /// <summary>
        /// Calculates the complex value of Return Loss or the complex square root of PIM, given the phase and log magnitude.
        /// </summary>
        /// <param name="logMag">The return loss (dB) or the square root of PIM power (dBm)</param>
        /// <param name="phase_deg">RF phase (deg)</param>
        public static ComplexNumber ToComplexRL(double logMag, double phase_deg)
		{
			// z0 is unused for return loss, so 0.0 is passed.
			return ToComplex(DataType.RETURN_LOSS, 0.0, logMag, phase_deg);
		}
		public static ComplexNumber ToComplexPIM(double z0, double logMag, double phase_deg)
		{
			return ToComplex(DataType.PIM, z0, logMag, phase_deg);
		}
		public static ComplexNumber ToComplex(DataType type, double z0, double logMag, double phase_deg)
		{
			double mag = 0.0;

			if (type == DataType.PIM)
			{
				// Inverts P_mW = |v|²/(2·Z0) with dBm changed to mW. For example 0 dBm and Z0 = 50
				// give √0.1 ≈ 0.316.
				mag = Math.Sqrt(2.0 * z0 * Math.Pow(10.0, logMag / 10.0) / 1000.0);
			}
			else
			{
				// The dB value is an amplitude ratio, so it is divided by 20. For example -20 dB
				// gives 0.1.
				mag = Math.Pow(10.0, logMag / 20.0);
			}
			return mag * ComplexMath.ExpJ(phase_deg * Math.PI / 180.0);
		}

        public static double ToLogMag(DataType type, double z0, ComplexNumber cn)
        {
            return type switch
            {
                DataType.PIM =>
                // PIM
                10.0 * Math.Log10(1000.0 * ComplexMath.Norm(cn) / 2.0 / z0),
                _ =>
                // RL
                20.0 * Math.Log10(ComplexMath.Mag(cn)),
            };
        }
    }
}
