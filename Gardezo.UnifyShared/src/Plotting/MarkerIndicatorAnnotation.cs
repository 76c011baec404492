/*
 * Draws a marker's pin-shaped indicator at its data point, with the marker's text above it. Each
 * render copies visibility, selection, color, text, axis keys and X/Y from the MarkerViewModel. It
 * then scales a unit outline by Size around the transformed point and fills it more opaquely when
 * the marker is selected. A mouse-down or touch raises Selected.
 */
using Gardezo.UnifyShared.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using System;
using System.Linq;
using System.Numerics;
using System.Reflection.Metadata.Ecma335;


namespace Gardezo.UnifyShared.Plotting
{
    public class MarkerIndicatorAnnotation: PointAnnotation
    {
        private const double MinimumSegmentLength = 4.0;
        private MarkerViewModel m_viewModel;
        private bool m_isVisible;
        private bool m_isSelected = false;
        private int m_color = 0;
        private string m_text;
        public event EventHandler Selected;
        public Gardezo.UnifyShared.Models.TraceModel TraceModel { get { return m_viewModel?.Trace.Model; } }
        public int Color { get { return m_color; } set { m_color = value; } }

        public MarkerIndicatorAnnotation(MarkerViewModel viewModel)
        {
            m_viewModel = viewModel;
            // The outline is in units of Size, and negative Y is upward on screen. It runs from a
            // tip at the data point up to a one-unit-wide box from 0.5 to 1.5 units above it; with
            // Size 10 the box spans 5 to 15 px above the point.
            this.CustomOutline = new ScreenPoint[]{
                //1. Generate shape
                new ScreenPoint(0.0,0.0),
                new ScreenPoint(-0.5,-0.5),
                new ScreenPoint(-0.5,-1.5),
                new ScreenPoint(0.5,-1.5),
                new ScreenPoint(0.5,-0.5),
                new ScreenPoint(0.0,0.0),
            };
            this.Shape = MarkerType.Custom;
            this.Size = 10.0;
            this.StrokeThickness = 1.0;
            this.MouseDown += (s, e) => FireSelected();
            this.TouchStarted += (s, e) => FireSelected();
        }

        public MarkerIndicatorAnnotation Clone()
        {
            // With no view model, Update does nothing in the clone's own renders, so it keeps the
            // copied state, and its selection is cleared.
            MarkerIndicatorAnnotation result = new MarkerIndicatorAnnotation(null);
            result.Update(m_viewModel);
            result.m_isSelected = false;
            return result;
        }

        private void Update(MarkerViewModel vm)
        {
            if (vm != null)
            {
                // The marker is hidden if it is either not visible or not valid.
                m_isVisible = vm.Model.IsVisible && vm.Model.IsValid;
                m_isSelected = vm.IsSelected;
                m_color = vm.Color;
                m_text = vm.Text;
                // Axis keys are re-read from the trace on every update, so the indicator follows
                // the trace's current axes.
                this.XAxisKey = vm.Trace.Model.XAxis.ToString();
                this.YAxisKey = vm.Trace.Model.YAxisKey;
                this.X = vm.Model.X;
                this.Y = vm.Model.Y;
            }
        }

        public override void Render(IRenderContext rc)
        {
            Update(m_viewModel);

            // Returning before EnsureAxes means hidden markers never resolve axes.
            if (!m_isVisible)
                return;

            EnsureAxes();
            Stroke = PlotModel.DefaultColors[m_color];
            if (m_isSelected)
            {
                // Alpha 205 of 255 for a selected marker and 50 otherwise, both from the stroke
                // color.
                Fill = OxyColor.FromAColor(205, Stroke);
            }
            else
            {
                Fill = OxyColor.FromAColor(50, Stroke);
            }
            //2. transform the marker origin to screen pixels (in real space)
            ScreenPoint originReal = Transform(new DataPoint(X, Y));

            //3. Generate list of clipped shapes
            var pointsClippedReal = this.CustomOutline.Select(o =>
                new ScreenPoint(originReal.X + (o.X * this.Size),
                                originReal.Y + (o.Y * this.Size))).ToList();

            rc.DrawPolygon(pointsClippedReal, Fill, Stroke, StrokeThickness, EdgeRenderingMode.Automatic);

            // 4. Render the Tag
            OxySize sizeOfRectReal = rc.MeasureText(m_text, this.ActualFont, this.ActualFontSize, this.ActualFontWeight);
            // Raises the tag by 1.5 × Size, the top of the pin, plus the text height. With Size 10
            // and 14 px text, the anchor is 29 px above the point.
            ScreenPoint tagPositionReal = Transform(new DataPoint(this.X, this.Y)) + new ScreenVector(0.0, -(1.5 * this.Size + sizeOfRectReal.Height));
            rc.DrawMathText(tagPositionReal, m_text, Stroke, this.ActualFont, this.ActualFontSize, this.ActualFontWeight, 0.0, this.TextHorizontalAlignment, this.TextVerticalAlignment, null);
        }

        private void FireSelected()
        {
            Selected?.Invoke(this, EventArgs.Empty);
        }
    }

}
