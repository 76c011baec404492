/*
 * Holds an optional minimum, maximum and value; the shared Null instance has all three set to
 * null.
 */
namespace Gardezo.Platform.Pim
{
	public class Alarm
	{
		public Alarm(double? minimum, double? maximum, double? value)
		{
			Minimum = minimum;
			Maximum = maximum;
			Value = value;
		}

		public double? Minimum { get; private set; }

		public double? Maximum { get; private set; }

		public double? Value { get; private set; }

		public static readonly Alarm Null = new Alarm(null, null, null);
	}
}
