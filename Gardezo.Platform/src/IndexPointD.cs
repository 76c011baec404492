/*
 * A value-type point pairing an integer index with X and Y coordinates, equal only when all three
 * fields match exactly.
 */
namespace Gardezo.Platform
{
    public struct IndexPointD : IPointD
    {
        public int Index { get; set; }

        public double X { get; set; }
        public double Y { get; set; }

        public IndexPointD(int index, double x, double y)
        {
            Index = index;
            X = x;
            Y = y;
        }
        
        public override bool Equals(object obj)
        {
            return obj is IndexPointD && this == (IndexPointD)obj;
        }

        public override int GetHashCode()
        {
            // XOR of the three field hashes, so equal points hash alike.
            return Index.GetHashCode() ^ X.GetHashCode() ^ Y.GetHashCode();
        }

        public static bool operator ==(IndexPointD a, IndexPointD b)
        {
            // Doubles compare with ==, so a NaN coordinate makes a point unequal even to itself.
            return a.Index == b.Index && a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(IndexPointD a, IndexPointD b)
        {
            return !(a == b);
        }
    }
}
