/*
 * Defines a limit for one measurement type: an optional X range with a flag to use it, a Y value
 * with ripple and tolerance, a limit type, and units for both axes.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class Limit
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Range XRange { get; set; }
        public double? Y { get; set; }
        public double? Ripple { get; set; }
        public double? Tolerance { get; set; }
        public LimitType? Type { get; set; }
        public MeasurementType? MeasurementType { get; set; }
        public Unit? XUnit { get; set; }
        public Unit? YUnit { get; set; }
        public bool? UseXRange { get; set; }
    }
}
