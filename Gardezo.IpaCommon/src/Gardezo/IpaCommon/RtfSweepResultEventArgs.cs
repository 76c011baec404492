/*
 * Event data for an RTF sweep result, carrying the swept points or an error message string.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
    public class RtfSweepResultEventArgs : EventArgs
    {
        public List<RtfSweepPoint> Points { get; set; }

        public string Error { get; set; }
    }
}
