/*
 * Shades the area below a minimum limit and labels its result. One change handler follows the
 * limit definition and moves the region's bounds or rebuilds the label text. The other follows the
 * result and updates the label text, label colour and region style. Both ask the plot decorator to
 * redraw. The constructor subscribes both handlers, then replays property names through them so
 * the annotations match the current values. It also stores the handlers so PlotDecorator can
 * replay or detach them later.
 */
using System.ComponentModel;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using OxyPlot;
using OxyPlot.Annotations;

namespace Gardezo.UnifyShared.Plotting;
public class MinimumLimitDecoration : Decoration
{
	public MinimumLimitDecoration (PlotDecorator plotDecorator, LimitResult limitResult) : base (plotDecorator)
	{
		var limit = limitResult.Definition;
		// Return loss limits get the high-contrast flag, which is passed to each
		// GetShadedRegionStyle call.
		var highContrast = limit.MeasurementType == MeasurementType.ReturnLoss;
		var GetInfoText = () => GetLimitString(limitResult);

		var lowerShadedRegion = new RectangleAnnotation()
		{
			Layer = AnnotationLayer.BelowAxes,
		};
		var textLabel = new LimitDataAnnotation();

		var limitChangedHandler = new PropertyChangedEventHandler((s, e)=>
			{
				switch (e.PropertyName)
				{
					case nameof(limit.Label):
						textLabel.Text = GetInfoText();
						m_plotDecorator.InvalidatePlot();
						break;

					case nameof(limit.X1):
					case nameof(limit.X2):
					case nameof(limit.XUnit):
						// Bounds move only while the result is valid; otherwise the region keeps
						// its previous X range.
						if (limitResult.IsValid)
						{
							if (limit.IsInfiniteX || limitResult.IsTimeMode)
							{
								lowerShadedRegion.MinimumX = double.MinValue;
								lowerShadedRegion.MaximumX = double.MaxValue;
							}
							else
							{
								// Taking the min and max lets X1 and X2 come in either order: X1 =
								// 500 and X2 = 100 shade 100 to 500 before conversion to the
								// display unit.
								lowerShadedRegion.MinimumX = m_plotDecorator.XDisplayUnit.Convert(Math.Min(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
								lowerShadedRegion.MaximumX = m_plotDecorator.XDisplayUnit.Convert(Math.Max(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
							}

							m_plotDecorator.InvalidatePlot();
						}
						break;

					case nameof(limit.Y1):
					case nameof(limit.YUnit):
						if (limitResult.IsValid)
						{
							// The region runs from the bottom of the axis up to Y1, so the shading
							// covers values below the minimum.
							lowerShadedRegion.MinimumY = double.MinValue;
							lowerShadedRegion.MaximumY = m_plotDecorator.YDisplayUnit.Convert(limit.Y1, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
							m_plotDecorator.InvalidatePlot();
						}
						break;
				}
			});

		var ResultChangeHandler = new PropertyChangedEventHandler((s, e)=>
			{
				switch (e.PropertyName)
				{
					case nameof(limitResult.IsValid):
						// When validity changes, the style is reapplied and the label and both
						// bound groups are replayed, because the limit handler skips bounds while
						// the result is invalid.
						GetShadedRegionStyle(limitResult, lowerShadedRegion,highContrast);
						limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.Label)));
						limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.X1)));
						limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.Y1)));
						break;

					case nameof(limitResult.Minimum):
					case nameof(limitResult.IsPassing):
					case nameof(limitResult.IsSelected):
						textLabel.Text = GetInfoText();
						GetShadedRegionStyle(limitResult, lowerShadedRegion,highContrast);
						// ?? binds tighter than ?:, so a null IsPassing counts as failing and gets
						// the fail colour.
						textLabel.Color = limitResult.IsPassing ?? false ? m_plotDecorator.PassColorSolid : m_plotDecorator.FailColorSolid;
						m_plotDecorator.InvalidatePlot();
						break;
				}
			});

		limit.PropertyChanged += limitChangedHandler;
		limitResult.PropertyChanged += ResultChangeHandler;

		limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.Label)));
		limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.X1)));
		limitChangedHandler(null, new PropertyChangedEventArgs(nameof(limit.Y1)));
		ResultChangeHandler(null, new PropertyChangedEventArgs(nameof(limitResult.Minimum)));
		ResultChangeHandler(null, new PropertyChangedEventArgs(nameof(limitResult.IsPassing)));

		Annotations = new Annotation[] { lowerShadedRegion, textLabel };
		// These are kept so PlotDecorator can detach them on unbind and replay positions in
		// RedrawDecorations.
		LimitChangeHandler = limitChangedHandler;
		this.ResultChangeHandler = ResultChangeHandler;
	}
}
