/*
 * Groups the OxyPlot annotations that together draw one limit, and gives subclasses shared helpers
 * for building them. A subclass constructor fills Annotations and the handler properties.
 * BindToPlotModel then sets the axis keys and drawing layer on each annotation and adds it to a
 * model, and UnbindFromPlotModel removes them again. The protected helpers read number format,
 * rounding precision and pass/fail colors from the shared PlotDecorator to build the limit's label
 * text and to style shaded regions and lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform.Plots;
using OxyPlot;
using OxyPlot.Annotations;
using Gardezo.Platform.Units;
using System.ComponentModel;
using Gardezo.Platform;

namespace Gardezo.UnifyShared.Plotting
{
    public class Decoration
    {
        /// <summary>
        /// Supplies the display units, number format, decimal precision and color palette used by
        /// every helper. It is set once, in the constructor.
        /// </summary>
        protected PlotDecorator m_plotDecorator;

        /// <summary>
        /// Filled by subclass constructors. Both bind methods loop over it without a null check, so
        /// it must be set before either is called.
        /// </summary>
        public Annotation[] Annotations { get; set; }
        /// <summary>
        /// These four hold the handlers a subclass subscribed to its sources; this class only
        /// stores them.
        /// </summary>
        public PropertyChangedEventHandler LimitChangeHandler { get; set; }
        public PropertyChangedEventHandler ResultChangeHandler { get; set; }
        public PropertyChangedEventHandler TypeChangeHandler { get; set; }
        public PropertyChangedEventHandler ExperimentalSettingsChangeHandler { get; set; }

        public Decoration(PlotDecorator plotDecorator)
        {
            m_plotDecorator = plotDecorator;
        }

        public void BindToPlotModel(PlotModel plotModel, string xAxisKey, string yAxisKey)
        {
            foreach (var annotation in Annotations)
            {
                annotation.XAxisKey = xAxisKey;
                annotation.YAxisKey = yAxisKey;
                // Limit labels and power-measurement data annotations draw over the traces, and
                // everything else draws under them. This overrides any layer set at creation: the
                // shaded region MaximumLimitDecoration creates as AboveSeries ends up BelowSeries.
                annotation.Layer = annotation is LimitDataAnnotation || annotation is PowerMeasurementDataAnnotation ? AnnotationLayer.AboveSeries : AnnotationLayer.BelowSeries;

                // With no model, the axis keys and layer are still applied, so the annotations can
                // be prepared before a model exists.
                if (plotModel == null)
                    continue;

                plotModel.Annotations.Add(annotation);
            }
        }
        public void UnbindFromPlotModel(PlotModel plotModel)
        {
            foreach (var annotation in Annotations)
            {
                // The Contains check lets unbinding run repeatedly, or on annotations that were
                // never added, without error.
                if (plotModel != null && plotModel.Annotations.Contains(annotation))
                {
                    plotModel.Annotations.Remove(annotation);
                }
            }
        }

        protected double Round(double value)
        {
            // DecimalPrecision is the digit count, so a precision of 2 rounds 3.14159 to 3.14.
            return Math.Round(value, (int)m_plotDecorator.DecimalPrecision);
        }

        protected string GetLimitString(LimitResult result)
        {
            const string limitViolationIndicator = "▶ ";
            // The arrow prefix appears whenever the result is selected.
            string prefix = result.IsSelected ? limitViolationIndicator : "";
            string label = result.Definition.Label;

            string extendingString = "";
            // An invalid result shows only "[INVALID]" after the label, with no values.
            if (!result.IsValid)
            {
                extendingString = "[INVALID]";
            }
            else
            {
                // Target and tolerance are shown only for tolerance limits; other types get "---"
                // here.
                string y1String = string.Format("{0}", result.Definition?.Type == LimitType.Tolerance ? result.Definition.Y1.ToString(m_plotDecorator.NumberFormat) : "---");
                string toleranceString = string.Format("± {0}", result.Definition?.Type == LimitType.Tolerance ? result.Definition.Tolerance.ToString(m_plotDecorator.NumberFormat) : "---");
                // Measured maximum, minimum and average are rounded to DecimalPrecision before
                // formatting, and a missing value prints "---".
                string upperString = string.Format("↑ {0}", result.Maximum.HasValue ? Round(result.Maximum.Value.Y).ToString(m_plotDecorator.NumberFormat) : "---");
                string lowerString = string.Format("↓ {0}", result.Minimum.HasValue ? Round(result.Minimum.Value.Y).ToString(m_plotDecorator.NumberFormat) : "---");
                string avgString = string.Format("Av {0}", result.Average.HasValue ? Round(result.Average.Value).ToString(m_plotDecorator.NumberFormat) : "---");

                // Example: an unselected Maximum limit labelled "L1" with a maximum Y of -3.456
                // and precision 2 gives "L1: ↑ " followed by -3.46 in NumberFormat. A type with no
                // case here leaves only "L1: ".
                switch (result.Definition.Type)
                {
                    case LimitType.Maximum:
                        extendingString = upperString;
                        break;
                    case LimitType.Minimum:
                        extendingString = lowerString;
                        break;
                    case LimitType.Tolerance:
                        {
                            switch (result.Definition.MeasurementType)
                            {
                                // PIM finder tolerance limits show the measured maximum and
                                // minimum instead of the target and tolerance.
                                case MeasurementType.PIMFinder:
                                    extendingString = upperString + " " + lowerString;
                                    break;
                                default:
                                    extendingString = y1String + " " + toleranceString;
                                    break;
                            }
                        }
                        break;
                    case LimitType.Ripple:
                        extendingString = $"{upperString} {lowerString} {avgString}";
                        break;
                }
            }

            // The text is interpolated directly, so braces in the label or prefix appear as typed.
            return $"{prefix}{label}: {extendingString}";
        }

        /// <summary>
        /// Sets the style on the annotation it is given. Invalid results get a transparent fill and
        /// stroke. Valid ones pick the pass or fail color, with a null IsPassing counted as
        /// failing. High contrast uses the HC translucent fill plus a solid 2 px outline; normal
        /// mode has no outline.
        /// </summary>
        protected void GetShadedRegionStyle(LimitResult limitResult, RectangleAnnotation annotation, bool highContrast)
        {
            annotation.Fill = limitResult.IsValid ? limitResult.IsPassing ?? false ? highContrast ? m_plotDecorator.PassColorHCTransparent : m_plotDecorator.PassColorTransparent : highContrast ? m_plotDecorator.FailColorHCTransparent : m_plotDecorator.FailColorTransparent : OxyColors.Transparent;
            annotation.Stroke = limitResult.IsValid ? limitResult.IsPassing ?? false ? highContrast ? m_plotDecorator.PassColorHCSolid : OxyColors.Transparent : highContrast ? m_plotDecorator.FailColorHCSolid : OxyColors.Transparent : OxyColors.Transparent;
            annotation.StrokeThickness = highContrast ? 2 : 0;
        }
        /// <summary>
        /// Uses the same selection as the shaded region, but a line is only visible in
        /// high-contrast mode, in the solid pass or fail color. Otherwise it is transparent with
        /// zero thickness.
        /// </summary>
        protected void GetLineStyle(LimitResult limitResult, LineAnnotation annotation, bool highContrast)
        {
            annotation.Color = limitResult.IsValid ? limitResult.IsPassing ?? false ? highContrast ? m_plotDecorator.PassColorHCSolid : OxyColors.Transparent : highContrast ? m_plotDecorator.FailColorHCSolid : OxyColors.Transparent : OxyColors.Transparent;
            annotation.StrokeThickness = highContrast ? 2 : 0;
        }
    }
}
