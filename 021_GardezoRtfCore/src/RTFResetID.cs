using System;

namespace Gardezo.RtfCore
{
    /// <summary>
    /// Causes of a prior reset, as the single-bit flags of the protocol poll.
    /// </summary>
    [Flags]
    public enum RTFResetID
    {
        None = 0,
        BrownOutReset = 0x01,
        WDTTimedOut = 0x02,
        SWReset = 0x04,
        ExternalReset = 0x08,
        IllegalOpReset = 0x10,
        TrapReset = 0x20,
    }
}
