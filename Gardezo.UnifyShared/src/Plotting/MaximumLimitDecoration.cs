/*
 * Builds the annotations for an upper limit: a shaded region from the limit's Y1 upward over its X
 * range, and a label box. PIM finder limits also get three horizontal audio lines. Handlers on the
 * limit definition and on its result keep the geometry, text and colors current. The constructor
 * runs those handlers once for the initial state and stores them in the base properties.
 */
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Gardezo.UnifyShared.Plotting
{
    public class MaximumLimitDecoration: Decoration
    {
        public MaximumLimitDecoration(PlotDecorator plotDecorator, LimitResult limitResult):base(plotDecorator)
        {
            Limit limit = limitResult.Definition;

            // PIM finder limits use high-contrast styling, which gives the region a solid outline.
            bool highContrast = limit.MeasurementType == Gardezo.Platform.MeasurementType.PIMFinder;
            // Rebuilds the label from the result's current values on each call.
            Func<string> GetInfoText = () => GetLimitString(limitResult);

            
            var upperShadedRegion = new RectangleAnnotation() { Layer = AnnotationLayer.AboveSeries };
            var textLabel = new LimitDataAnnotation();

            OxyColor lineColor = OxyColor.FromUInt32(0xFF0094FF);

            // BindToPlotModel resets these layers, so the lines and the region end up below the
            // series.
            var audioMinToneLine = new LineAnnotation() { Layer = AnnotationLayer.AboveSeries, Type = LineAnnotationType.Horizontal, LineStyle = LineStyle.LongDash, Color = lineColor, StrokeThickness = 2 };
            var audioMaxToneLine = new LineAnnotation() { Layer = AnnotationLayer.AboveSeries, Type = LineAnnotationType.Horizontal, LineStyle = LineStyle.LongDash, Color = lineColor, StrokeThickness = 2 };
            var audioSquelchLine = new LineAnnotation() { Layer = AnnotationLayer.AboveSeries, Type = LineAnnotationType.Horizontal, LineStyle = LineStyle.Solid, Color = lineColor, StrokeThickness = 2 };

            var limitChangedHandler = new PropertyChangedEventHandler((s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "Label":
                        textLabel.Text = GetInfoText();
                        m_plotDecorator.InvalidatePlot();
                        break;
                    case "X1":
                    case "X2":
                    case "XUnit":
                        // Geometry is updated only while the result is valid. An invalid result
                        // keeps its old coordinates, but GetShadedRegionStyle makes them
                        // transparent.
                        if (limitResult.IsValid)
                        {
                            double startX;
                            double stopX;

                            // An infinite X range or time mode spans the full double range, so the
                            // region covers the whole X axis.
                            if (limit.IsInfiniteX || limitResult.IsTimeMode)
                            {
                                startX = Double.MinValue;
                                stopX = Double.MaxValue;
                            }
                            else
                            {
                                // X1 and X2 may come in either order. For example, X1 900 and X2
                                // 800 give a start converted from 800 and a stop converted from
                                // 900. Each value is converted from the limit's unit to the
                                // display unit, with the decorator's two power setpoints as extra
                                // conversion inputs.
                                startX = UnitExtensions.Convert(m_plotDecorator.XDisplayUnit, Math.Min(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                                stopX = UnitExtensions.Convert(m_plotDecorator.XDisplayUnit, Math.Max(limit.X1, limit.X2), limit.XUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);                            
                            }
                            upperShadedRegion.MinimumX = startX;
                            upperShadedRegion.MaximumX = stopX;

                            m_plotDecorator.InvalidatePlot();
                        }
                        break;
                    case "Y1":
                    case "YUnit":
                    case "AudioMinToneYOffset":
                    case "AudioMaxToneYOffset":
                    case "AudioSquelchYPosition":
                        if (limitResult.IsValid)
                        {
                            upperShadedRegion.MinimumY = UnitExtensions.Convert(m_plotDecorator.YDisplayUnit, limit.Y1, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            // The region runs from Y1 to the top of the range, so everything above
                            // the limit is shaded.
                            upperShadedRegion.MaximumY = Double.MaxValue;

                            // Math.Abs on the offsets keeps the max-tone line above Y1 and the
                            // min-tone line below it whatever their sign. For example, Y1 -80 with
                            // offsets -3 and 5 gives -77 and -85 in the limit's unit before
                            // conversion.
                            audioMaxToneLine.Y = UnitExtensions.Convert(m_plotDecorator.YDisplayUnit, limit.Y1 + Math.Abs(limit.AudioMaxToneYOffset), limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            audioMinToneLine.Y = UnitExtensions.Convert(m_plotDecorator.YDisplayUnit, limit.Y1 - Math.Abs(limit.AudioMinToneYOffset), limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            // The squelch line uses an absolute position, not an offset from Y1.
                            audioSquelchLine.Y = UnitExtensions.Convert(m_plotDecorator.YDisplayUnit, limit.AudioSquelchYPosition, limit.YUnit, m_plotDecorator.PowerSetpoint1_dBm, m_plotDecorator.PowerSetpoint2_dBm);
                            m_plotDecorator.InvalidatePlot();
                        }
                        break;
                }
            });

            var resultChangedHandler = new PropertyChangedEventHandler((s, e) =>
            {
                switch (e.PropertyName)
                {
                    // When validity changes, the region is restyled and the label, X and Y cases
                    // are replayed, filling in geometry that was skipped while the result was
                    // invalid.
                    case "IsValid":
                        this.GetShadedRegionStyle(limitResult, upperShadedRegion, highContrast);
                        limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
                        limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
                        limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
                        break;
                    case "Maximum":
                    case "IsPassing":
                    case "IsSelected":
                        textLabel.Text = GetInfoText();
                        this.GetShadedRegionStyle(limitResult, upperShadedRegion, highContrast);
                        // A null IsPassing counts as failing and colors the label with the fail
                        // color.
                        textLabel.Color = limitResult.IsPassing ?? false ? m_plotDecorator.PassColorSolid : m_plotDecorator.FailColorSolid;
                        m_plotDecorator.InvalidatePlot();
                        break;
                }
            });
            var experimentalSettingsHandler = new PropertyChangedEventHandler((s, e) =>
            {
            });

            limit.PropertyChanged += limitChangedHandler;
            limitResult.PropertyChanged += resultChangedHandler;
            // The handler is also stored in ExperimentalSettingsChangeHandler, which is the
            // reference needed to unsubscribe it from this app-wide object.
            AppResources.ConfigurationManager.AppState.ExperimentalSettings.PropertyChanged += experimentalSettingsHandler;

            // The initial replay sets the text, X range and Y geometry, then the label color and
            // region style. IsValid is not replayed, because the "Maximum" case already restyles
            // the region.
            limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
            limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
            limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
            resultChangedHandler(null, new PropertyChangedEventArgs("Maximum"));
            resultChangedHandler(null, new PropertyChangedEventArgs("IsPassing"));

            // The audio lines are created and kept current for every limit, but only PIM finder
            // limits put them on the plot.
            if (limit.MeasurementType == Gardezo.Platform.MeasurementType.PIMFinder)
            {
                Annotations = new Annotation[] { upperShadedRegion, textLabel, audioMaxToneLine, audioMinToneLine, audioSquelchLine };
            }
            else
            {
                Annotations = new Annotation[] { upperShadedRegion, textLabel };
            }
            // Stored so the owner can detach these handlers from the limit and the result later.
            LimitChangeHandler = limitChangedHandler;
            ResultChangeHandler = resultChangedHandler;
            ExperimentalSettingsChangeHandler = experimentalSettingsHandler;
        }

    }
}
