/*
 * Angle conversion and wrapping, plus searches over indexed point lists that return each match's
 * Index field rather than its list position.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.Platform
{
    public static class Maths
    {
        /// <summary>
        /// Wraps an angle into [-180, 180): 190 gives -170, -190 gives 170, and 540 gives -180.
        /// </summary>
        public static double ReducePhase(double phase_deg)
        {
            var negative = phase_deg < 0;
            phase_deg = Math.Abs(phase_deg) % 360;
            phase_deg *= negative ? -1 : 1;

            if (phase_deg >= 180)
                return phase_deg - 360;
            else if (phase_deg < -180)
                return phase_deg + 360;

            return phase_deg;
        }

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        public static List<int> ExtractPeaks(List<IndexPointD> points)
        {
            return ExtractPeaks(points, double.NaN);
        }

        public static List<int> ExtractPeaks(List<IndexPointD> points, double minThreshold)
        {
            var ignoreMinThreshold = double.IsNaN(minThreshold);

            var result = new List<int>();

            if (points == null)
                return result;

            int count = points.Count;
            if (count == 0)
                return result;

            // The list is treated as circular, so the first point's left neighbour is the last and
            // the last point's right neighbour is the first. A peak must exceed its left neighbour
            // and at least match its right, so for Y values 1, 3, 3, 1 only the first 3 counts and
            // a lone point never does.
            int index0 = count - 1, index2 = 1;
            foreach (var p1 in points)
            {
                if (points[index0 % count].Y < p1.Y && points[index2 % count].Y <= p1.Y)
                {
                    // NaN disables the threshold; otherwise a peak must lie strictly above it.
                    if (ignoreMinThreshold || p1.Y > minThreshold)
                        result.Add(p1.Index);
                }

                index0++;
                index2++;
            }

            return result;
        }

        public static List<int> ExtractSteps(List<IndexPointD> points, double step)
        {
            return ExtractSteps(points, step, double.NaN);
        }

        /// <summary>
        /// Expects ascending X. The first target is the step grid, shifted by alignX, at or just
        /// above the first X: first X 3.2 with step 1 gives 4, or 3.5 with alignX 0.5.
        /// </summary>
        public static List<int> ExtractSteps(List<IndexPointD> points, double step, double alignX)
        {
            var result = new List<int>();

            if (points == null)
                return result;

            int count = points.Count;
            if (count == 0)
                return result;

            var minX = points[0].X;
            var nextX = minX - (minX % step);

            if (!double.IsNaN(alignX))
                nextX += alignX % step;

            while (nextX < minX)
                nextX += step;

            while (nextX - minX >= step)
                nextX -= step;

            var index = 1;
            foreach (var p in points)
            {
                // A point is picked when it lies on the target or the next point passes it,
                // normally the last point before each grid line; the final point is picked only on
                // an exact match.
                if (p.X == nextX || (index < count && points[index].X > nextX))
                {
                    result.Add(p.Index);
                    nextX += step;
                }

                index++;
            }

            return result;
        }

        /// <summary>
        /// Ties keep the earliest point; an empty list gives default(T).
        /// </summary>
        public static T FindMaximum<T>(List<T> points) where T : IPointD
        {
            var first = true;
            T result = default;
            foreach (var p in points)
            {
                if (first || result.Y < p.Y)
                {
                    first = false;
                    result = p;
                }
            }

            return result;
        }

        public static T FindMinimum<T>(List<T> points) where T : IPointD
        {
            var first = true;
            T result = default;
            foreach (var p in points)
            {
                if (first || result.Y > p.Y)
                {
                    first = false;
                    result = p;
                }
            }

            return result;
        }
    }
}
