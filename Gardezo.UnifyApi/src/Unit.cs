/*
 * Twenty units with implicit values 0 to 19; Settings remarks list which subset each unit property
 * accepts.
 */
namespace Gardezo.UnifyApi
{
    public enum Unit
    {
        dBc,
        dBm,
        mW,
        W,
        dB,
        VSWR,
        Mag,
        m,
        ft,
        Hz,
        kHz,
        MHz,
        GHz,
        deg,
        rad,
        Real,
        Imaginary,
        ms,
        s,
        min
    }
}
