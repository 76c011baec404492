/*
 * Mutable two-dimensional point contract with double-precision X and Y coordinates.
 */
namespace Mirotix.Platform
{
  public interface IPointD
  {
    double X { get; set; }
    double Y { get; set; }
  }
}
