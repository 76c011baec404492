using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// TX power level setting.
    /// These values are intended to map onto the SYNTH_PWRSET setting of the TX.
    /// </summary>
    public enum TxPowerLevel
    {
        /// <summary>
        /// Members have implicit values 0, 1 and 2 in declaration order; inserting a level shifts
        /// every later value.
        /// </summary>
        High,
        Low,
        SuperLow
    }

    /// <summary>
    /// The settings for each of the power levels.
    /// These values are intended to map onto the SYNTH_PWRSET register settings.
    /// </summary>
    public enum TxPowerLevelValues
    {
        /// <summary>
        /// Members run from 0 to 3 in declaration order, so keep the order if the numbers map onto
        /// register settings.
        /// </summary>
        Neg4,
        Neg1,
        Pos2,
        Pos5
    }
}
