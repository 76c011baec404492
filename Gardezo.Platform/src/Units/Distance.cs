/*
 * Converts distances among metres, feet and kilometres. Metres and feet convert directly by a
 * fixed factor, and kilometres are first turned into metres; any other pair throws.
 */
namespace Gardezo.Platform.Units
{
	public static class Distance
	{
		/// <summary>
		/// Feet per metre: 10 m is 32.808399 ft.
		/// </summary>
		private const double FT_IN_M = 3.2808399;

#pragma warning disable IDE0055 // Fix formatting
		public static readonly Unit[] Units = [ Unit.m, Unit.ft ];
#pragma warning restore

		public static double Convert(Unit toUnit, double value, Unit fromUnit)
		{
			if (toUnit == fromUnit)
			{
				return value;
			}
			else if (fromUnit == Unit.m && toUnit == Unit.ft)
			{
				return value * FT_IN_M;
			}
			else if (fromUnit == Unit.ft && toUnit == Unit.m)
			{
				return value / FT_IN_M;
			}
			else if (fromUnit == Unit.kilometre)
			{
				// Kilometres go through metres, so 2 km to ft is 2000 m, which gives about 6561.68
				// ft.
				return Convert(toUnit, value * 1000.0, Unit.m);
			}
			else if (toUnit == Unit.kilometre)
			{
				return Convert(Unit.m, value, fromUnit) / 1000.0;
			}
			else
			{
				// Only metres, feet and kilometres are supported; other pairs throw.
				throw new System.ArgumentException("Unknown distance unit: " + fromUnit.ToString());
			}
		}
	}
}
