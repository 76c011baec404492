/*
 * Tracks one calibration step on a front port: the ordered sweeps to run, which one is running and
 * how far it has got, the ACE identity, and the results collected. Callers fill Sweeps, then
 * advance SweepIndex and update CurrentSweepProgress as each sweep runs. Progress and Completed
 * are read from those two values, and Clear resets the step so it can be run again.
 */
using Gardezo.Platform.Pim;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.BpimCommon.PimPal
{
    public class Step
    {
        public FrontPort Port { get; }
        public StandardType Standard { get; }
        public CalStepId CalStepId { get; }
        public List<(PimPalClient.SweepType type, PimPalClient.Sweep sweep)> Sweeps { get; }
        /// <summary>
        /// Gets or sets the index of the currently running sweep (0 based)
        /// </summary>
        public int SweepIndex { get; set; }
        /// <summary>
        /// Gets or sets the progress of the running sweep (0-100)
        /// </summary>
        public double CurrentSweepProgress { get; set; }
        public string AceSerialNumber { get; set; }
        public string AceModel { get; set; }
        public PimPalClient.ResultCollection Results { get; }

        public Step(FrontPort port, CalStepId stepId, StandardType standard)
        {
            this.Port = port;
            this.CalStepId = stepId;
            this.Standard = standard;
            this.Sweeps = new List<(PimPalClient.SweepType type, PimPalClient.Sweep sweep)>();
            this.SweepIndex = 0;
            this.CurrentSweepProgress = 0;
            Results = new PimPalClient.ResultCollection();
            // A Load standard collects only residual PIM results, and any other standard collects
            // standard PIM and noise floor results, so the lists for the other case stay null.
            if (Standard == StandardType.Load)
            {
                Results.ResidualPimResults = new List<PimPalClient.ResidualPimResult> { };
            }
            else
            {
                Results.StandardPimResults = new List<PimPalClient.StandardPimResult> { };

                Results.NoiseFloorResults = new List<PimPalClient.NoiseFloorResult> { };
            }
        }
        public double Progress
        {
            get
            {
                // Each sweep weighs 100 / Sweeps.Count percent; for example 4 sweeps, SweepIndex 1
                // and CurrentSweepProgress 50 give 25 + 12.5 = 37.5. With no sweeps the step
                // reports 100.
                return Sweeps.Count > 0 ? (100.0 * SweepIndex / Sweeps.Count + CurrentSweepProgress / Sweeps.Count) : 100.0;
            }
        }
        public bool Completed
        {
            get
            {
                return SweepIndex >= Sweeps.Count;
            }
        }
        public (PimPalClient.SweepType type, PimPalClient.Sweep sweep) Current
        {
            get
            {
                // Valid only while Completed is false; once SweepIndex reaches Sweeps.Count the
                // list indexer throws ArgumentOutOfRangeException.
                return Sweeps[SweepIndex];
            }
        }
        public void Clear()
        {
            Sweeps.Clear();
            SweepIndex = 0;
            CurrentSweepProgress = 0;
            AceSerialNumber = null;
            AceModel = null;
            // Null-conditional because the constructor allocates only the result lists that match
            // the standard type.
            Results.ResidualPimResults?.Clear();
            Results.StandardPimResults?.Clear();
            Results.NoiseFloorResults?.Clear();
        }
    }

    public enum StepStatus
    {
        Waiting,
        InProgress,
        Complete
    }
}
