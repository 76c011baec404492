/*
 * Event data for a sweep result: SweepType names the sweep, and there is one property per result
 * kind plus an Error string. Nothing here enforces which of them are set, so readers should not
 * assume any is non-null.
 */
using System;

namespace Gardezo.PimPalClient
{
    public class SweepResultEventArgs : EventArgs
    {
        public SweepType SweepType { get; set; }
        public NoiseFloorResult NoiseFloorResult { get; set; }
        public ResidualPimResult ResidualPimResult { get; set; }
        public StandardPimResult StandardPimResult { get; set; }
        public AnalyserBandpassResult AnalyserBandpassResult { get; set; }
        public RtfPimBandpassResult RtfPimBandpassResult { get; set; }
        public RtfRlBandpassResult RtfRlBandpassResult { get; set; }
        public string Error { get; set; }
    }
}
