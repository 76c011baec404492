/*
 * Checks how MeasurementData merges polled updates. An update built with true seeds the point
 * ring, and one built with false appends new indices or overwrites known ones. A later update
 * built with true throws away everything before it.
 */
using Gardezo.BpimCommon;

namespace BpimCommon.Tests;

public class MeasurementDataTests
{
    /// <summary>
    /// Wraps one MeasurementPoint with the given index and Y. The same index is also passed to the
    /// Segment, so each call addresses that slot.
    /// </summary>
    private static Segment<MeasurementPoint> One(double y, int index) => new(new MeasurementPoint(index, y), index, 0);

    [Fact]
    public void Poll_updates_merge_into_the_ring_and_a_reset_starts_over()
    {
        var data = new MeasurementData(true);
        var first = new MeasurementData(true);
        first.Points[0] = new Segment<MeasurementPoint>([new(0, 10), new(1, 11), new(2, 12)], 0, 2, 0);
        data.Update(first);

        var next = new MeasurementData(false) { Finished = true };
        next.Points[0] = One(13, 3);   // a new index is appended
        data.Update(next);
        next.Points[0] = One(21, 1);   // a known index is overwritten in place
        data.Update(next);

        Assert.True(data.Finished);
        // Index 1 holds 21 from the second partial update, and index 3 was appended after 12.
        Assert.Equal([10.0, 21, 12, 13], data.Points[0].Linearised.Select(p => p.Y));
        Assert.Equal(3, data.Points[0].Last);

        var reset = new MeasurementData(true);
        reset.Points[0] = One(30, 0);
        data.Update(reset);
        Assert.Equal([30.0], data.Points[0].Linearised.Select(p => p.Y));
    }
}
