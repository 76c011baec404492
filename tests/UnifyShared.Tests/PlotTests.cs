/*
 * Checks how PlotDecorator draws limit and power-measurement labels on an OxyPlot model. It also
 * checks that editing a trace's span switches the trace to centre-span mode. Each binding is
 * expected to add exactly one annotation of its type to the plot.
 */
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Plotting;
using OxyPlot;

namespace UnifyShared.Tests;

public class PlotTests
{
    public PlotTests() => App.Start();

    [Fact]
    public void ALimitLabelWithABraceIsDrawnAsTyped()
    {
        var plot = new PlotModel();
        var decorator = new PlotDecorator(plot, "x", "y") { YDisplayUnit = Unit.dB };
        var limit = new Limit("brace")
        {
            Label = "Band {B}", Type = LimitType.Maximum, MeasurementType = MeasurementType.ReturnLoss,
            X1 = 100, X2 = 200, XUnit = Unit.kHz, Y1 = -15, Y2 = -15, YUnit = Unit.dB
        };

        decorator.BindLimitResult(new LimitResult(limit));

        var label = Assert.Single(plot.Annotations.OfType<LimitDataAnnotation>());
        // The braces must reach the label unchanged. Only the prefix up to the colon is checked,
        // not the text after it.
        Assert.StartsWith("Band {B}: ", label.Text);
    }

    [Fact]
    public void APowerLabelStaysInTheTopRowWhenItsTypeChanges()
    {
        var plot = new PlotModel();
        var decorator = new PlotDecorator(plot, "x", "y");
        var power = new PowerMeasurement("power", new Gardezo.Platform.Range(100, 200)) { Label = "P", Type = PowerMeasurementType.CW };
        decorator.BindPowerMeasurementResult(new PowerMeasurementResult(power));

        // A change of type unbinds the result and binds it again.
        power.Type = PowerMeasurementType.Modulated;
        // After the round trip the type is CW again, with the result bound a second time.
        power.Type = PowerMeasurementType.CW;

        var label = Assert.Single(plot.Annotations.OfType<PowerMeasurementDataAnnotation>());
        // A YPos of 0 is the top row. Binding again must neither add a second label nor move this
        // one down.
        Assert.Equal(0, label.YPos);
    }

    [Fact]
    public void ASpanEditKeepsTheTraceInCentreSpanMode()
    {
        var state = AppResources.ConfigurationManager.CreateSweepTestingUserState();
        var trace = state.Modes.First().Item2.Channels[0].Traces[0];
        // Starting from false lets the test show that the span edit itself turns the mode on.
        trace.CenterSpanMode = false;

        trace.FrequencySpan = trace.FrequencySpan / 2;

        Assert.True(trace.CenterSpanMode);
        // Both the trace and its underlying model must report the change.
        Assert.True(trace.Model.CenterSpanMode);
    }
}
