/*
 * Holds the state and outcome of one production measurement: pass flag, status, progress and the
 * peak and lead points, while receiver ranges and raw points are kept out of JSON.
 */
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Gardezo.BpimCommon.Production
{
    public class Result
    {
        public Result()
        {
            // Both collections start empty so callers can add to them straight away.
            this.RxRanges_kHz = new List<Range>();
            this.MeasurementPoints = new Dictionary<int, List<MeasurementPoint>>() { };
        }
        public bool? Pass { get; set; }

        public Status Status { get; set; }

        public double Progress { get; set; }

        public MeasurementPoint Peak { get; set; }

        public MeasurementPoint Lead { get; set; }

        [JsonIgnore]
        public List<Range> RxRanges_kHz { get; set; }
        [JsonIgnore]
        public Dictionary<int, List<MeasurementPoint>> MeasurementPoints { get; set; }
                

        public override string ToString()
        {
            // A missing Peak or Lead prints as "null" instead of throwing when reading Y.
            return String.Format("Progress: {0}, Peak_dBm: {1}, Lead_dBm: {2}",
                    Progress,
                    Peak == null ? "null" : Peak.Y.ToString(),
                    Lead == null ? "null" : Lead.Y.ToString());
        }
    }
}
