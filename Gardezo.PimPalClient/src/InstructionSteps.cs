/*
 * Bit flags for corrective steps; values combine with OR, and None means no step.
 */
using System;

namespace Gardezo.PimPalClient
{
    [Flags]
    public enum InstructionSteps
    {
        None = 0,
        PowerCycle = 1 << 0,
        RunSpectrumMonitor = 1 << 1,
        CleanConnectors = 1 << 2
    }
}
