/*
 * Checks that LimitViewModel and its Limit stay in step: a level change followed at once by a type
 * change keeps the new level, and a Y edit on a nanosecond time limit writes through while the end
 * X validator stays valid.
 */
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.ViewModels;

namespace UnifyShared.Tests;

public class ViewModelFaults42B
{
    public ViewModelFaults42B() => App.Start();

    [Fact]
    public void ALimitLevelSetOnTheModelIsKeptWhenItsTypeChangesRightAfter()
    {
        var limit = new Limit("level")
        {
            Type = LimitType.Maximum, MeasurementType = MeasurementType.ReturnLoss,
            X1 = double.NegativeInfinity, X2 = double.PositiveInfinity, Y1 = -15, Y2 = -15,
            Tolerance = 10, Ripple = 1, YUnit = Unit.dB
        };
        using var vm = new LimitViewModel(limit);

        // The level moved as the mouse wheel moves it, then the type changed within the 0.5 s.
        limit.Y = -20;
        // Changing the type just after the level change must not restore the old -15 level.
        limit.Type = LimitType.Minimum;

        Assert.Equal(-20, limit.Y1);
        Assert.Equal(-20, vm.Y);
    }

    [Fact]
    public void ATimeLimitOverItsDefault300NsRangeIsValidAndUpdatesTheModel()
    {
        var limit = new Limit("time")
        {
            Type = LimitType.Maximum, MeasurementType = MeasurementType.PIMFinder,
            X1 = 0, X2 = 300, XUnit = Unit.Nanoseconds, Y1 = -80, Y2 = -80, Tolerance = 10, Ripple = 1, YUnit = Unit.dBm
        };
        using var vm = new LimitViewModel(limit);

        // Setting Y on the view model must reach the model as Y1.
        vm.Y = -70;

        Assert.True(vm.EndXValidator.IsValid);
        Assert.Equal(-70, limit.Y1);
    }
}
