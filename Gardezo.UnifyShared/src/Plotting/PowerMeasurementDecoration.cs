/*
 * Shows a power measurement as a shaded band over its frequency range plus a label with the
 * measured power. One handler follows the definition's label and range, and the other follows the
 * result's validity and power reading. Both update the two annotations and ask the plot decorator
 * to redraw. The constructor subscribes the handlers, replays Label, Range_kHz, IsValid and
 * Power_dBm to set the current state, and stores the handlers for PlotDecorator.
 */
using System.ComponentModel;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using OxyPlot;
using OxyPlot.Annotations;
using Gardezo.Platform.Plots;

namespace Gardezo.UnifyShared.Plotting;
public class PowerMeasurementDecoration : Decoration
{
	public PowerMeasurementDecoration(PlotDecorator plotDecorator, PowerMeasurementResult powerResult) : base (plotDecorator)
	{
		// Only X bounds are ever set, so the band keeps the annotation's default Y extent.
		var upperShadedRegion = new RectangleAnnotation()
			{
				Stroke = OxyColors.Transparent,
				StrokeThickness = 0,
				Layer = AnnotationLayer.BelowAxes,
			};
		var textLabel = new PowerMeasurementDataAnnotation();

		var powerMeasurement = powerResult.Definition;
		// Spectral density is shortened to "Mod" when the plot is taller than it is wide. The text
		// is not used as a format string, so braces in a label appear as typed.
		var GetInfoText = () => powerMeasurement.Label + ": " + ((powerResult.Definition.Type == PowerMeasurementType.Modulated && (m_plotDecorator.PlotModel.Width < m_plotDecorator.PlotModel.Height))  ? "Mod" : powerResult.Definition.Type.ToString()) + ": ";

		var powerMeasurementChangedHandler = new PropertyChangedEventHandler((s, e)=>
			{
				switch (e.PropertyName)
				{
					case nameof(powerMeasurement.Label):
						textLabel.Text = GetInfoText();
						m_plotDecorator.InvalidatePlot();
						break;

					case nameof(powerMeasurement.Range_kHz):
						// The range is repositioned only when the X display unit is a frequency unit.
						// Otherwise the region keeps its previous bounds.
						if (m_plotDecorator.XDisplayUnit.GetCategory() == UnitCategory.Frequency)
						{
							// Min and max let a reversed range work, and conversion goes from kHz
							// into the X display unit.
							var lowerX = m_plotDecorator.XDisplayUnit.Convert(Math.Min(powerMeasurement.Range_kHz.Start, powerMeasurement.Range_kHz.End), Unit.kHz, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
	                        var upperX = m_plotDecorator.XDisplayUnit.Convert(Math.Max(powerMeasurement.Range_kHz.Start, powerMeasurement.Range_kHz.End), Unit.kHz, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
							// Infinite converted ends are replaced by double.MinValue or
							// double.MaxValue, so the band keeps finite bounds.
							upperShadedRegion.MinimumX = double.IsNegativeInfinity(lowerX) ? double.MinValue : lowerX;
							upperShadedRegion.MaximumX = double.IsPositiveInfinity(upperX) ? double.MaxValue : upperX;
						}

						m_plotDecorator.InvalidatePlot();
						break;
				}
			});

		// The region and the label take the valid or invalid colours of the result.
		var ShowValidity = () =>
			{
				upperShadedRegion.Fill = powerResult.IsValid ? m_plotDecorator.LimitValidColorTransparent : m_plotDecorator.LimitInvalidColorTransparent;
				textLabel.Color = powerResult.IsValid ? m_plotDecorator.LimitValidColorSolid : m_plotDecorator.LimitInvalidColorSolid;
			};

		var ResultChangeHandler = new PropertyChangedEventHandler((s, e)=>
			{
				switch (e.PropertyName)
				{
					// The band and label are recoloured first, then the label and range are
					// replayed so both are rebuilt after a validity change.
					case nameof(powerResult.IsValid):
						ShowValidity();
						powerMeasurementChangedHandler(null, new PropertyChangedEventArgs(nameof(powerMeasurement.Label)));
						powerMeasurementChangedHandler(null, new PropertyChangedEventArgs(nameof(powerMeasurement.Range_kHz)));
						break;

					case nameof(powerResult.Power_dBm):
						// An infinite reading shows "---". Otherwise dBm is converted to the Y
						// display unit and written in "E2" scientific notation, or as "0.00" when
						// the unit is dBm, with the unit text following directly; with dBm
						// display, -3.5 gives "-3.50".
						textLabel.Text = GetInfoText() + " " + (double.IsInfinity(powerResult.Power_dBm) ?  "---" : Power.Convert(m_plotDecorator.YDisplayUnit, powerResult.Power_dBm, Unit.dBm).ToString(m_plotDecorator.YDisplayUnit != Unit.dBm ? "E2" : "0.00") + m_plotDecorator.YDisplayUnit.ToString());
						ShowValidity();
						m_plotDecorator.InvalidatePlot();
						break;
				}
			});

		powerMeasurement.PropertyChanged += powerMeasurementChangedHandler;
		powerResult.PropertyChanged += ResultChangeHandler;

		powerMeasurementChangedHandler(null, new PropertyChangedEventArgs(nameof(powerMeasurement.Label)));
		powerMeasurementChangedHandler(null, new PropertyChangedEventArgs(nameof(powerMeasurement.Range_kHz)));
		// Replaying IsValid also replays Label and Range_kHz, so the Power_dBm replay after it
		// sets the final label text.
		ResultChangeHandler(null, new PropertyChangedEventArgs(nameof(powerResult.IsValid)));
		ResultChangeHandler(null, new PropertyChangedEventArgs(nameof(powerResult.Power_dBm)));

		Annotations = new Annotation[] { upperShadedRegion, textLabel };
		LimitChangeHandler = powerMeasurementChangedHandler;
		this.ResultChangeHandler = ResultChangeHandler;
	}
}
