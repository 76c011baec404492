/*
 * Draws a tolerance limit result as a solid target line at Y1. Shaded regions sit above Y1 +
 * |Tolerance| and below Y1 - |Tolerance|, with a dashed line on the lower edge and a text label.
 * Local annotations are captured by PropertyChanged handlers on the limit definition and on its
 * result. The limit handler moves geometry, the result handler restyles the annotations and
 * refreshes the label, and each change ends with a plot invalidation. The constructor subscribes
 * the handlers, including one on the application's experimental settings, replays property names
 * to draw the initial state, and stores the annotations and handlers on the base class.
 */
using System;
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Annotations;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.UnifyShared.Plotting;

public class ToleranceLimitDecoration : Decoration
{
	#region Public Methods

	public ToleranceLimitDecoration(PlotDecorator plotDecorator, LimitResult limitResult) : base(plotDecorator)
	{
        var limit = limitResult.Definition;
        // Transmission measurements are flagged high contrast. The flag is only passed to
        // GetLineStyle and GetShadedRegionStyle.
        var highContrast = limit.MeasurementType == MeasurementType.Transmission;

        // Plot annotations
        var lowerLine =         new LineAnnotation() { Layer = AnnotationLayer.AboveSeries, Type = LineAnnotationType.Horizontal, LineStyle = LineStyle.Dash };
        var centerLine =        new LineAnnotation() { Layer = AnnotationLayer.AboveSeries, Type = LineAnnotationType.Horizontal, LineStyle = LineStyle.Solid };
        // No colors are set here. The look of the lines and rectangles comes from the style
        // helpers the result handler calls.
        var lowerShadedRegion = new RectangleAnnotation() { Layer = AnnotationLayer.AboveSeries };
        var upperShadedRegion = new RectangleAnnotation() { Layer = AnnotationLayer.AboveSeries };
        var textLabel =         new LimitDataAnnotation();

        Func<string> GetInfoText = () => GetLimitString(limitResult);

        // Limit changed
        PropertyChangedEventHandler limitChangedHandler = (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(Limit.Label):
                        textLabel.Text = GetInfoText();
                        m_plotDecorator.InvalidatePlot();
                        break;

                    case nameof(Limit.X1):
                    case nameof(Limit.X2):
                    case nameof(Limit.XUnit):
                        // While the result is invalid the X extent keeps its previous values. The
                        // IsValid case replays this branch later.
                        if (limitResult.IsValid)
                        {
                            double dx1min, dx1max;

                            // Calculate display value(s) of X1 if not using special instructions
                            // i.e. isTimeMode = Infinite Width; infiniteX = Infinite Height
                            if (limit.IsInfiniteX
                             || limitResult.IsTimeMode)
                            {
                                dx1min = double.MinValue;
                                dx1max = double.MaxValue;
                            }
                            else
                            {
                                // Min and Max make the order of X1 and X2 irrelevant: X1 = 5 and
                                // X2 = 2 give a window from the display value of 2 to that of 5.
                                dx1min = m_plotDecorator.XDisplayUnit.Convert(Math.Min(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                dx1max = m_plotDecorator.XDisplayUnit.Convert(Math.Max(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            }

                            // Both rectangles share the same horizontal extent. The horizontal
                            // lines get no X extent here.
                            lowerShadedRegion.MinimumX = dx1min;
                            lowerShadedRegion.MaximumX = dx1max;
                            upperShadedRegion.MinimumX = dx1min;
                            upperShadedRegion.MaximumX = dx1max;

                            m_plotDecorator.InvalidatePlot();
                        }
                        break;

                    case nameof(Limit.Y1):
                    case nameof(Limit.Y2):
                    case nameof(Limit.YUnit):
                        if (limitResult.IsValid)
                        {                                                // Calculate display value(s) of Y1
                            // The band is built from Y1 and Tolerance only, and Y2 just triggers a
                            // recompute. Example: Y1 = -3 and Tolerance = -0.5 give bounds -2.5
                            // and -3.5 before conversion, with the center line at -3.
                            var dy1 = m_plotDecorator.YDisplayUnit.Convert(limit.Y1 + Math.Abs(limit.Tolerance), limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            var dy2 = m_plotDecorator.YDisplayUnit.Convert(limit.Y1 - Math.Abs(limit.Tolerance), limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            var centerY = m_plotDecorator.YDisplayUnit.Convert(limit.Y1, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);

                            // The upper rectangle runs from the converted upper bound to the top
                            // of the axis. An infinite bound is clamped so the edge stays finite.
                            upperShadedRegion.MaximumY = double.MaxValue;
                            upperShadedRegion.MinimumY = double.IsPositiveInfinity(dy1) ? double.MaxValue : dy1;

                            lowerShadedRegion.MaximumY = double.IsNegativeInfinity(dy2) ? double.MinValue : dy2;
                            lowerShadedRegion.MinimumY = double.MinValue;

                            // The dashed line copies the lower rectangle's top after clamping, so
                            // the two always coincide.
                            lowerLine.Y = lowerShadedRegion.MaximumY;
                            centerLine.Y = centerY;
                            m_plotDecorator.InvalidatePlot();
                        }
                        break;

                    default:
                        break;
                }
            };

        // LimitResult changed
        PropertyChangedEventHandler resultChangedHandler = (s, e) =>
            {
                switch (e.PropertyName)
                {
                    // A change in validity restyles all lines and rectangles. It then replays
                    // Label, X1 and Y1, whose geometry branches are skipped while the result is
                    // invalid.
                    case nameof(LimitResult.IsValid):
                        GetLineStyle(limitResult, lowerLine, highContrast);
                        GetLineStyle(limitResult, centerLine, highContrast);

                        GetShadedRegionStyle(limitResult, lowerShadedRegion, highContrast);
                        GetShadedRegionStyle(limitResult, upperShadedRegion, highContrast);
                        
                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Label)));
                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.X1)));
                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Y1)));
                        break;

                    // These names change only the text and styling, not the geometry.
                    case nameof(LimitResult.Minimum):
                    case nameof(LimitResult.Maximum):
                    case nameof(LimitResult.IsPassing):
                    case nameof(LimitResult.IsSelected):
                        textLabel.Text = GetInfoText();

                        GetLineStyle(limitResult, lowerLine, highContrast);
                        GetLineStyle(limitResult, centerLine, highContrast);
                        GetShadedRegionStyle(limitResult, lowerShadedRegion, highContrast);
                        GetShadedRegionStyle(limitResult, upperShadedRegion, highContrast);

                        // A null IsPassing shows the fail color.
                        textLabel.Color = limitResult.IsPassing.GetValueOrDefault() ? m_plotDecorator.PassColorSolid : m_plotDecorator.FailColorSolid;
                        m_plotDecorator.InvalidatePlot();
                        break;

                    default:
                        break;
                }
            };

        // Experimental Settings changed
        PropertyChangedEventHandler experimentalSettingsChangedHandler = (s, e) =>
            {
                var name = e.PropertyName;
            };

        // Subscribe to events
        limit.PropertyChanged += limitChangedHandler;
        limitResult.PropertyChanged += resultChangedHandler;
        AppResources.ConfigurationManager.AppState.ExperimentalSettings.PropertyChanged += experimentalSettingsChangedHandler;

        // Show by default
        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Label)));
        // The X1 and Y1 replays set the geometry. Minimum and IsPassing then apply the styles, the
        // label text and the label color.
        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.X1)));
        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Y1)));
        resultChangedHandler(null, new PropertyChangedEventArgs(nameof(LimitResult.Minimum)));
        resultChangedHandler(null, new PropertyChangedEventArgs(nameof(LimitResult.IsPassing)));

        // Add to plotModel
        Annotations = new Annotation[]
        {
            upperShadedRegion,
            lowerShadedRegion,
            lowerLine,
            centerLine,
            textLabel
        };

        // Save handlers for garbage collection on dispose
        LimitChangeHandler = limitChangedHandler;
        ResultChangeHandler = resultChangedHandler;
        ExperimentalSettingsChangeHandler = experimentalSettingsChangedHandler;
	}

    #endregion
}
