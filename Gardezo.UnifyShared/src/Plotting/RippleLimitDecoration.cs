/*
 * Draws a ripple limit result on an OxyPlot chart as a band. The band has two rectangles shaded
 * above and below an allowed window, a horizontal center line, two vertical edge lines and a text
 * label. Two PropertyChanged handlers capture these local annotations, one on the limit definition
 * and one on its result. Each later change to either object therefore moves or recolors the same
 * annotation instances and then invalidates the plot. The constructor subscribes both handlers,
 * replays property names through them to draw the initial state, and stores the annotations and
 * handlers on the base class.
 */
using System;
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Annotations;
using Gardezo.Platform.Units;
using Gardezo.Platform.Plots;

namespace Gardezo.UnifyShared.Plotting;

public class RippleLimitDecoration : Decoration
{
    #region Public Methods

    public RippleLimitDecoration(PlotDecorator plotDecorator, LimitResult limitResult) : base(plotDecorator)
    {
        var limit = limitResult.Definition;

        // Plot annotations
        var upperShadedRegion = new RectangleAnnotation() { Stroke = OxyColors.Transparent, MaximumY = double.MaxValue, Fill = OxyColors.Transparent, StrokeThickness = 0, Layer = AnnotationLayer.AboveSeries };
        // Both rectangles start with transparent fill and stroke. The upper one is open to
        // double.MaxValue and the lower one to double.MinValue. The handlers set only the inner Y
        // edge of each, so the unshaded gap between them is the allowed window.
        var lowerShadedRegion = new RectangleAnnotation() { Stroke = OxyColors.Transparent, MinimumY = double.MinValue, Fill = OxyColors.Transparent, StrokeThickness = 0, Layer = AnnotationLayer.AboveSeries };
        var centerLine =        new LineAnnotation() { Color = OxyColors.Transparent, Type = LineAnnotationType.Horizontal, StrokeThickness = 1, LineStyle = LineStyle.Solid, Layer = AnnotationLayer.AboveSeries };
        // The edge lines start in the subtitle color, but the result handler overwrites them with
        // the region color during construction.
        var leftXLine =         new LineAnnotation() { Color = m_plotDecorator.PlotModel.SubtitleColor, Type = LineAnnotationType.Vertical, StrokeThickness = 1, LineStyle = LineStyle.Solid, Layer = AnnotationLayer.AboveSeries };
        var rightXLine =        new LineAnnotation() { Color = m_plotDecorator.PlotModel.SubtitleColor, Type = LineAnnotationType.Vertical, StrokeThickness = 1, LineStyle = LineStyle.Solid, Layer = AnnotationLayer.AboveSeries };
        var textLabel =         new LimitDataAnnotation();

        Func<string> GetInfoText = () => GetLimitString(limitResult);

        // Stays transparent until the result has an Average. After that, IsPassing picks the pass
        // or fail translucent color, and a null IsPassing counts as failing through
        // GetValueOrDefault.
        Func<OxyColor> GetRegionColor = () => limitResult.Average.HasValue
            ? (limitResult.IsPassing.GetValueOrDefault() ? m_plotDecorator.PassColorTransparent : m_plotDecorator.FailColorTransparent)
            : OxyColors.Transparent;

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
                        // While the result is invalid the X edges keep their previous values. The
                        // IsValid case below replays this branch so the edges catch up when
                        // validity changes.
                        if (limitResult.IsValid)
                        {                                                // Calculate display value(s) of X1
                            // Infinite-X limits and time-mode results span the whole axis.
                            // Otherwise Min and Max make the order of X1 and X2 irrelevant: X1 = 5
                            // and X2 = 2 give a window from the display value of 2 to that of 5.
                            var (DX1min, DX1max) = limit.IsInfiniteX || limitResult.IsTimeMode
                                ? (double.MinValue, double.MaxValue)
                                : (m_plotDecorator.XDisplayUnit.Convert(Math.Min(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm),
                                   m_plotDecorator.XDisplayUnit.Convert(Math.Max(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm));

                            // The rectangles, the center line and both edge lines get the same
                            // horizontal extent, so they line up.
                            upperShadedRegion.MinimumX = lowerShadedRegion.MinimumX = centerLine.MinimumX = leftXLine.X = DX1min;
                            upperShadedRegion.MaximumX = lowerShadedRegion.MaximumX = centerLine.MaximumX = rightXLine.X = DX1max;

                            m_plotDecorator.InvalidatePlot();
                        }
                        break;

                    case nameof(Limit.Ripple):
                    case nameof(Limit.YUnit):
                        if (limitResult.IsValid)
                        {
                            // This branch recenters the window on the midpoint of the measured
                            // extremes. It does not use Average or the pass state, and it needs
                            // both Maximum and Minimum to move anything.
                            if (limitResult.Maximum.HasValue && limitResult.Minimum.HasValue)
                            {
                                // The bounds are computed between two opposite Convert calls. The
                                // measured extremes go through limit.YUnit.Convert with the
                                // display unit as argument, and the results go back through
                                // YDisplayUnit.Convert with limit.YUnit, the same form used for
                                // the X display values.
                                var ymax = limit.YUnit.Convert(limitResult.Maximum.Value.Y, m_plotDecorator.YDisplayUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                var ymin = limit.YUnit.Convert(limitResult.Minimum.Value.Y, m_plotDecorator.YDisplayUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);

                                // The window is symmetric, with half the absolute ripple on each
                                // side, so a negative Ripple acts like its magnitude. Example:
                                // ymax = 2, ymin = -1 and Ripple = 4 give midpoint 0.5, upper 2.5
                                // and lower -1.5.
                                var yr = Math.Abs(limit.Ripple) / 2;

                                var upper = (ymax + ymin) / 2 + yr;
                                var lower = (ymax + ymin) / 2 - yr;

                                upper = m_plotDecorator.YDisplayUnit.Convert(upper, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                lower = m_plotDecorator.YDisplayUnit.Convert(lower, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);

                                // An infinite converted bound is replaced by double.MaxValue or
                                // double.MinValue so the rectangle gets a finite edge.
                                if (double.IsPositiveInfinity(upper)) { upper = double.MaxValue; }
                                if (double.IsNegativeInfinity(lower)) { lower = double.MinValue; }

                                // Only the inner edges move. The upper rectangle begins at the
                                // window top and the lower one ends at the window bottom.
                                upperShadedRegion.MinimumY = upper;
                                lowerShadedRegion.MaximumY = lower;
                            }

                            m_plotDecorator.InvalidatePlot();
                        }
                        break;

                    default:
                        // Ignore
                        break;
                }
            };

        // LimitResult changed
        PropertyChangedEventHandler resultChangedHandler = (s, e) =>
            {
                switch (e.PropertyName)
                {
                    // Average is the case that positions the band in Y and recolors everything.
                    // The edges and center line move only when Maximum, Minimum and Average are
                    // all present, but the text and colors are refreshed either way.
                    case nameof(LimitResult.Average):
                        if (limitResult.IsValid)
                        {
                            if (limitResult.Maximum.HasValue && limitResult.Minimum.HasValue && limitResult.Average.HasValue)
                            {
                                var ymax = limit.YUnit.Convert(limitResult.Maximum.Value.Y, m_plotDecorator.YDisplayUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                var ymin = limit.YUnit.Convert(limitResult.Minimum.Value.Y, m_plotDecorator.YDisplayUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);

                                var yr = Math.Abs(limit.Ripple) / 2;

                                double upper, lower;
                                // A passing result centers the window on the converted Average. A
                                // failing or unknown result takes the else branch.
                                if (limitResult.IsPassing.GetValueOrDefault())
                                {
                                    var avg = limit.YUnit.Convert(limitResult.Average.Value, m_plotDecorator.YDisplayUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                    upper = avg + yr;
                                    lower = avg - yr;

                                    #region NOTE: Adjust range if trace data is outside limit ripple range.
                                    // The window shifts instead of widening, so its height stays 2
                                    // * yr. Example: avg = 10 and yr = 2 give 8..12. With ymax =
                                    // 13 the window moves to 9..13. If ymin were then 8.5, the
                                    // second check moves it to 8.5..12.5, so the lower check wins
                                    // when the trace spans more than the ripple.
                                    if (ymax > upper)
                                    {
                                        lower += ymax - upper;
                                        upper = ymax;
                                    }

                                    if (ymin < lower)
                                    {
                                        upper -= lower - ymin;
                                        lower = ymin;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    #region NOTE: Adjust range to middle of Measured Minimum and Maximum Y values.
                                    // A failing result centers on the midpoint of the measured
                                    // extremes, as the Ripple branch above does.
                                    var avg = (ymax + ymin) / 2;
                                    upper = avg + yr;
                                    lower = avg - yr;
                                    #endregion
                                }

                                upper = m_plotDecorator.YDisplayUnit.Convert(upper, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                lower = m_plotDecorator.YDisplayUnit.Convert(lower, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);

                                if (double.IsPositiveInfinity(upper)) { upper = double.MaxValue; }
                                if (double.IsNegativeInfinity(lower)) { lower = double.MinValue; }

                                upperShadedRegion.MinimumY = upper;
                                lowerShadedRegion.MaximumY = lower;
                                // The center line is taken after conversion and clamping, halfway
                                // between the two display-unit bounds.
                                centerLine.Y = (upper + lower) / 2;
                            }

                            textLabel.Text = GetInfoText();

                            var transparentColor0 = GetRegionColor();

                            // The lines and both fills share one color, so the whole band shows as
                            // pass, fail or hidden together.
                            leftXLine.Color
                                = rightXLine.Color
                                = centerLine.Color
                                = lowerShadedRegion.Fill
                                = upperShadedRegion.Fill
                                = limitResult.IsValid ? transparentColor0 : OxyColors.Transparent;
                            // The label uses the solid colors, and a null IsPassing shows the fail
                            // color.
                            textLabel.Color = limitResult.IsPassing.GetValueOrDefault() ? m_plotDecorator.PassColorSolid : m_plotDecorator.FailColorSolid;
                            m_plotDecorator.InvalidatePlot();
                        }
                        break;

                    // A change in validity first recolors everything, hiding it when invalid. It
                    // then replays Label, X1 and Ripple through the limit handler, because their
                    // geometry branches are skipped while the result is invalid.
                    case nameof(LimitResult.IsValid):
                        var transparentColor = GetRegionColor();

                        leftXLine.Color
                            = rightXLine.Color
                            = centerLine.Color
                            = lowerShadedRegion.Fill
                            = upperShadedRegion.Fill 
                            = limitResult.IsValid ? transparentColor : OxyColors.Transparent;

                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Label)));
                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.X1)));
                        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Ripple)));
                        break;

                    // These two names only refresh the text and colors. The Y geometry stays until
                    // Average or Ripple changes.
                    case nameof(LimitResult.IsPassing):
                    case nameof(LimitResult.IsSelected):
                        textLabel.Text = GetInfoText();

                        var transparentColor2 = GetRegionColor();

                        leftXLine.Color
                            = rightXLine.Color
                            = centerLine.Color
                            = lowerShadedRegion.Fill
                            = upperShadedRegion.Fill
                            = limitResult.IsValid ? transparentColor2 : OxyColors.Transparent;
                        textLabel.Color = limitResult.IsPassing.GetValueOrDefault() ? m_plotDecorator.PassColorSolid : m_plotDecorator.FailColorSolid;

                        m_plotDecorator.InvalidatePlot();
                        break;

                    default:
                        // Ignore
                        break;
                }
            };

        // Subscribe to events
        limit.PropertyChanged += limitChangedHandler;
        // The handlers are subscribed before the initial replay below, so changes raised after
        // this point are also applied.
        limitResult.PropertyChanged += resultChangedHandler;

        // Show by default
        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Label)));
        // The X1 replay sets the horizontal extent. Average then sets the Y bounds, center line
        // and colors, and IsPassing sets the label text and color. The geometry steps draw nothing
        // while the result is invalid.
        limitChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.X1)));
        resultChangedHandler(null, new PropertyChangedEventArgs(nameof(Limit.Ripple)));
        resultChangedHandler(null, new PropertyChangedEventArgs(nameof(LimitResult.Average)));
        resultChangedHandler(null, new PropertyChangedEventArgs(nameof(LimitResult.IsPassing)));

        // Add to plotModel
        Annotations = new Annotation[]
        {
            upperShadedRegion,
            centerLine,
            lowerShadedRegion,
            leftXLine,
            rightXLine,
            textLabel
        };

        // Save handlers for garbage collection on dispose
        LimitChangeHandler = limitChangedHandler;
        ResultChangeHandler = resultChangedHandler;
    }

    #endregion
}
