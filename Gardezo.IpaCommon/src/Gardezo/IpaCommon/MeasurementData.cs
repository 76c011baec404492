/*
 * Carries one batch of plot measurement data. It holds a flag named Clear and an X range that is
 * serialized through RangeJsonConverter. It also holds three dictionaries keyed by an int, for
 * point lists, a single peak point and lists of peak indices.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class MeasurementData
    {
        public bool Clear { get; set; }

        [JsonConverter(typeof(RangeJsonConverter))]
        public Range XRange { get; set; }

        public Dictionary<int, List<IndexPointD>> Points { get; set; }

        public Dictionary<int, PointD> Peak { get; set; }

        public Dictionary<int, List<int>> PeakIndices { get; set; }

        /// <summary>
        /// Starts all three dictionaries empty, so callers can add keys without checking for null
        /// first.
        /// </summary>
        public MeasurementData(bool clear, Range xRange)
        {
            Clear = clear;
            XRange = xRange;
            Points = new Dictionary<int, List<IndexPointD>>();
            Peak = new Dictionary<int, PointD>();
            PeakIndices = new Dictionary<int, List<int>>();
        }
    }
}
