/*
 * An interval given by Start and End, either of which may be null.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class Range
    {
        public double? Start { get; set; }
        public double? End { get; set; }
    }
}
