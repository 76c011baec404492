namespace Gardezo.CaaCommon
{
    /// <summary>
    /// Side of the RF frequency the local oscillator is injected on. Low and High keep the
    /// numbering of the protocols' LOInjectionSide, which the receivers cast to directly; the
    /// other names are the spellings the calibration data uses for the same two sides.
    /// </summary>
    public enum LoInjectionSide
    {
        Low = 0,
        High = 1,
        Off = 2,
        LowSide = Low,
        HighSide = High,
        HighSide0 = High,
        LO_BELOW_RF = Low,
        LO_ABOVE_RF = High
    }
}
