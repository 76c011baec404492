namespace Gardezo.Platform.Units
{
	public static class Distance
	{
		/// <summary>
		/// Feet per metre: 10 m becomes about 32.81 ft.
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
			else
			{
				// Only metres and feet are supported; other pairs throw.
				throw new System.ArgumentException("Unknown distance unit: " + fromUnit.ToString());
			}
		}
	}
}
