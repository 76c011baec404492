namespace Gardezo.RTFCore
{
    using ProtoMan.RTF;
    using System;

    /// <summary>
    /// Enumeration describing the possibilities of a prior reset
    /// </summary>
    [Flags]
    public enum RTFResetID
    {
        /// <summary>
        /// No reset was reported
        /// </summary>
        None = 0,

        /// <summary>
        /// The RTF was reset by the brown-out circuitry
        /// </summary>
        BrownOutReset = (int)ResetFlags.BrownOutReset,

        /// <summary>
        /// The RTF was reset by the watchdog timer
        /// </summary>
        WDTTimedOut = (int)ResetFlags.WDTTimedOut,

        /// <summary>
        /// The RTF reset by itself (or a reset command was issued)
        /// </summary>
        SWReset = (int)ResetFlags.SWReset,

        /// <summary>
        /// The RTF was reset by external reset circuitry
        /// </summary>
        ExternalReset = (int)ResetFlags.ExternalReset,

        /// <summary>
        /// The RTF was reset by an illegal op code being detected
        /// </summary>
        IllegalOpReset = (int)ResetFlags.IllegalOpReset,

        /// <summary>
        /// The RTF was reset by a trap memory register being detected
        /// </summary>
        TrapReset = (int)ResetFlags.TrapReset,
    }
}
