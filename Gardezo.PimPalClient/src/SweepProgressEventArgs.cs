/*
 * Event data for sweep progress: a progress value and a completion flag.
 */
using System;

namespace Gardezo.PimPalClient
{
    public class SweepProgressEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public bool Finished { get; set; }
    }
}
