/*
 * Holds one trace's data: its index and points, the unit and unit category of each axis, the
 * marker and limit results, and an overall pass flag that may be null.
 */
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    public class MeasurementResult
    {
        public int TraceIndex { get; set; }

        public IList<Point> Points { get; set; }

        public Unit? XUnit { get; set; }
        public Unit? YUnit { get; set; }

        public UnitCategory? XUnitCategory { get; set; }
        public UnitCategory? YUnitCategory { get; set; }

        public IList<MarkerResult> MarkerResults { get; set; }
        public IList<LimitResult> LimitResults { get; set; }

        public bool? Pass { get; set; }
    }
}
