namespace Gardezo.BpimBackEnd.Production.Reports;

/// <summary>
/// Unit factors used when plotting report traces.
/// </summary>
public static class Constants
{
    public const double KHZ_PER_MHZ = 1000.0;
}
