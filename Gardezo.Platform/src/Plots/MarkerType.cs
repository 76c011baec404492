/*
 * Marker kinds with explicit values 0 to 6, so reordering members keeps each number.
 */
namespace Gardezo.Platform.Plots;

public enum MarkerType
{
    Value = 0,

    Max = 1,

    Min = 2,

    LocalMax = 3,

    LocalMin = 4,

    Absolute = 5,

    Arrow = 6
}
