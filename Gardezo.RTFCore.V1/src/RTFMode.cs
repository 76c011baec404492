namespace Gardezo.RTFCore
{
    /// <summary>
    /// An enumeration of possible operating modes used for the RTF's Switches and Filters
    /// </summary>

    public enum RTFMode : byte
    {
        /// <summary>
        /// RTF boots into the default state
        /// </summary>
        Default = 0,

        /// <summary>
        /// Useful for V-band path A
        /// </summary>
        PIM_1 = 1,

        /// <summary>
        /// Useful for V-band path B
        /// </summary>
        PIM_2 = 2,

        /// <summary>
        /// Useful for Y-band path A 
        /// </summary>
        RL_1 = 3,

        /// <summary>
        /// Useful for Y-band path B
        /// </summary>
        RL_2 = 4,

        /// <summary>
        /// Useful for path alignment for V-band
        /// </summary>
        PCAL_1 = 5,

        /// <summary>
        /// Useful for path alignment for Y-band
        /// </summary>
        PCAL_2 = 6,

        /// <summary>
        /// Custom mode useful when manually controlling switch/filters. This
        /// mode setting is not a valid value to set the RTF, only read back.
        /// </summary>
        Custom = 7,

    }
}
