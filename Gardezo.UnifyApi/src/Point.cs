/*
 * One point with its index and its X and Y coordinates.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class Point
    {
        public int Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
