/*
 * Enumerations for plot limit kinds and marker placement modes.
 */
namespace Mirotix.Platform.Plots
{
  public enum LimitType
  {
    Minimum,
    Maximum,
    Tolerance,
    Ripple
  }

  public enum MarkerType
  {
    Value,
    Max,
    Min,
    LocalMax,
    LocalMin,
    Absolute
  }
}
