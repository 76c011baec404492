/*
 * Holds one limit's outcome: its minimum and maximum points, the average, a pass flag that may be
 * null, and a validity flag.
 */
namespace Gardezo.UnifyApi
{
    public class LimitResult
    {        
        public string LimitId { get; set; }
        public Point Minimum { get; set; }
        public Point Maximum { get; set; }
        public double? Average { get; set; }
        public bool? Pass { get; set; }
        public bool Valid { get; set; }
    }
}
