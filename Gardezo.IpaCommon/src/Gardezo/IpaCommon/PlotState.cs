/*
 * Captures a plot's view state: display language, X range and two Y ranges with their unit
 * strings, marker positions per trace type, and an optional Enhanced flag. ToString turns all of
 * it into one line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class PlotState
    {
        public string Language;
        public Range XRange;
        public Range Y0Range;
        public Range Y1Range;	
        public string XUnits;
        public string Y0Units;
        public string Y1Units;
        public Dictionary<DtpTraceType, List<double>> TraceMarkers;
        public bool? Enhanced;

        public override string ToString()
        {
            // Stays empty when TraceMarkers is null, so the summary then ends its marker part with
            // nothing after the label.
            var traceMarkers = "";
            if (TraceMarkers != null)
            {
                // Each entry renders as the key, a colon and its values joined by commas in
                // brackets, e.g. values 1.5 and 2 give "[1.5,2]"; a null list prints NULL.
                var s = TraceMarkers.Select(d => string.Format("{0}: [{1}]", d.Key,
                    d.Value == null ? "NULL" : string.Join(",", d.Value)));
                traceMarkers = "{" + String.Join(", ", s) + "}";
            }
             
            return string.Format("Language: {0}, XRange: {1}, XUnits: {2}, Y0Range: {3}, Y0Units: {4}, Y1Range: {5}, Y1Units: {6}, TraceMarkers: {7}, Enhanced: {8}",
                Language, XRange, XUnits, Y0Range, Y0Units, Y1Range, Y1Units, traceMarkers, Enhanced);
        }
    }
}
