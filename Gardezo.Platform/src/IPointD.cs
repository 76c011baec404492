/*
 * Mutable two-dimensional point with double X and Y coordinates.
 */
namespace Gardezo.Platform;

public interface IPointD
{
	public double X { get; set; }
	public double Y { get; set; }
}
