/*
 * A value-type point that pairs an integer Index with X and Y coordinates under IPointD; Equals
 * and the equality operators compare all three exactly, and the hash combines all three.
 */
using Mirotix.Platform;

namespace Mirotix.Platform {
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public struct IndexPointD : IPointD {
        public int Index;
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Chaining to this() zeroes the backing fields first, which the compiler requires before
        /// the X and Y property setters can run in a struct constructor.
        /// </summary>
        public IndexPointD(int index, double x, double y)
            : this() {
            Index = index;
            X = x;
            Y = y;
        }

        /// <summary>
        /// Compares all three fields exactly; a NaN coordinate makes a point unequal to itself.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is IndexPointD && this == (IndexPointD)obj;
        }

        public override int GetHashCode() {
            return Index.GetHashCode() ^ X.GetHashCode() ^ Y.GetHashCode();
        }

        public static bool operator ==(IndexPointD a, IndexPointD b) {
            return a.Index == b.Index && a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(IndexPointD a, IndexPointD b) {
            return !(a == b);
        }
    }
}
