namespace Gardezo.BpimBackEnd.Production.Reports;

/// <summary>
/// Report bundle format the production report is written for. The report formatter takes it in
/// its decimal-places slot: the 2.2.0 format shows values with two decimal places.
/// </summary>
public static class BundleVersion
{
    public const int VERSION_2_2_0 = 2;
}
