namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Six-way filter bank switch positions (control bits in the name).
    /// </summary>
    public enum FilterBankSixWaySwitch
    {
        A_000,
        B_100,
        C_010,
        D_110,
        E_001,
        F_101,
        Off_011
    }
}
