namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Eight-way filter bank switch positions (control bits in the name).
    /// </summary>
    public enum FilterBankEightWaySwitch
    {
        A_0000,
        B_0100,
        C_0010,
        D_0110,
        E_0001,
        F_0101,
        G_0011,
        H_0111
    }
}
