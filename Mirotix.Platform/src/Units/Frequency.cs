namespace Mirotix.Platform.Units
{
  /// <summary>
  /// Frequency conversions for this stack's Unit, handed on to Gardezo.Platform.Units.Frequency
  /// by member name (Hz, kHz, MHz, GHz).
  /// </summary>
  public static class Frequency
  {
    public static double Convert(Unit toUnit, double value, Unit fromUnit)
    {
      return Gardezo.Platform.Units.Frequency.Convert(Enum.Parse<Gardezo.Platform.Units.Unit>(toUnit.ToString()), value, Enum.Parse<Gardezo.Platform.Units.Unit>(fromUnit.ToString()));
    }
  }
}
