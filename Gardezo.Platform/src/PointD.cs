/*
 * Holds a 2D point of doubles that round-trips through the text "X,Y". ToString writes both
 * coordinates in the invariant culture, with a dot decimal, and Parse splits on the comma and
 * reads each half back the same way.
 */
using System.ComponentModel;
using System.Globalization;

namespace Gardezo.Platform
{
    /// <summary>
    /// A 2D point with double coordinates; written as "X,Y" in the invariant culture, which Parse
    /// reads back.
    /// </summary>
    [TypeConverter(typeof(PointDConverter))]
    public struct PointD : IPointD
    {
        public double X { get; set; }
        public double Y { get; set; }

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static PointD Parse(string s)
        {
            var values = s.Split(',');
            // Any count of parts other than two fails before either half is parsed, e.g. "1,2,3"
            // or "12".
            if (values.Length != 2)
                throw new FormatException($"Unable to parse '{s}'. PointD format is 'X,Y'");
            return new PointD(double.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture));
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);

        public override bool Equals(object obj) => obj is PointD p && this == p;

        public override int GetHashCode() => HashCode.Combine(X, Y);

        /// <summary>
        /// Coordinates are compared exactly, with no tolerance.
        /// </summary>
        public static bool operator ==(PointD a, PointD b) => a.X == b.X && a.Y == b.Y;

        public static bool operator !=(PointD a, PointD b) => !(a == b);
    }
}
