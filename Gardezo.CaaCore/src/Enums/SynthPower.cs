namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer output power in dBm (-4, -1, +2, +5).
    /// </summary>
    public enum SynthPower
    {
        Neg4,
        Neg1,
        Pos2,
        Pos5
    }
}
