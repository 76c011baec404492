/*
 * Tracks one calibration step on a front port as an ordered list of sweeps. SweepIndex marks the
 * sweep in progress and CurrentSweepProgress how far it has got; Progress, Completed and Current
 * are all derived from those two. Results is built once from the standard, and Clear resets
 * everything else for reuse.
 */
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Gardezo.BpimCommon.PimPal;

public class PimPalStep(FrontPort port, CalStepId stepId, StandardType standard)
{
    public FrontPort Port { get; } = port;
    public StandardType Standard { get; } = standard;
    public CalStepId CalStepId { get; } = stepId;

    public List<(SweepType Type, Sweep Sweep)> Sweeps { get; } = [];

    public int SweepIndex { get; set; } = 0;
    public double CurrentSweepProgress { get; set; } = 0;

    public string? AceSerialNumber { get; set; } = null;
    public string? AceModel { get; set; } = null;

    /// <summary>
    /// Load steps collect residual PIM results; other standards collect standard PIM and
    /// noise floor results.
    /// </summary>
    public ResultCollection Results { get; } = standard == StandardType.Load
        ? new ResultCollection { ResidualPimResults = new() }
        : new ResultCollection { StandardPimResults = new(), NoiseFloorResults = new() };

    /// <summary>
    /// Each sweep is an equal share of 100, with CurrentSweepProgress on a 0–100 scale: 4 sweeps,
    /// index 1, current 50 gives 25 + 12.5 = 37.5. No sweeps reports 100.
    /// </summary>
    public double Progress => Sweeps is { Count: > 0 }
        ? 100.0 * SweepIndex / Sweeps.Count + CurrentSweepProgress / Sweeps.Count
        : 100;

    /// <summary>
    /// Determines whether all the sweeps are completed.
    /// </summary>
    public bool Completed => SweepIndex >= Sweeps.Count;

    /// <summary>
    /// Gets the current sweep.
    /// </summary>
    public (SweepType Type, Sweep Sweep) Current => Sweeps[SweepIndex];

    public void Clear()
    {
        Sweeps.Clear();
        SweepIndex = 0;
        CurrentSweepProgress = 0;
        AceSerialNumber = null;
        AceModel = null;

        // The ?. skips any result collection that is null; Results itself is kept, not replaced.
        Results.ResidualPimResults?.Clear();
        Results.StandardPimResults?.Clear();
        Results.NoiseFloorResults?.Clear();
    }
}
