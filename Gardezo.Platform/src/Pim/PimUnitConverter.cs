namespace Gardezo.Platform.Pim;

public class PimUnitConverter
{
    /// <summary>
    /// dBc is taken against the mean of the two carrier powers in dBm, e.g. -110 dBm with carriers
    /// of 43 and 43 dBm gives -153 dBc.
    /// </summary>
    public static double ToDBc(double pim_dBm, double p1_dBm, double p2_dBm) => pim_dBm - (p1_dBm + p2_dBm) / 2.0;
    public static double ToDBm(double pim_dBc, double p1_dBm, double p2_dBm) => pim_dBc + (p1_dBm + p2_dBm) / 2.0;
    /// <summary>
    /// 0 dBm is 1 mW, so 43 dBm is about 20 W.
    /// </summary>
    public static double DBmToWatts(double x_dBm) => Math.Pow(10, x_dBm / 10.0) / 1000.0;
    public static double WattsToDbm(double x_W) => (10.0 * Math.Log10(x_W * 1000.0));
}
