/*
 * Draws a marker's readout box in the top-left corner of the plot area. Every render first copies
 * text, color, row, relative coordinates and validity from the MarkerViewModel, then measures and
 * places the box. The position and size from that render are cached for hit testing, so a
 * mouse-down or touch on the box raises Selected.
 */
using Gardezo.UnifyShared.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using System;

using System.Linq;
using System.Numerics;

namespace Gardezo.UnifyShared.Plotting
{
    public class MarkerDataAnnotation : Annotation
    {
        /// <summary>
        /// Null for clones; Update then does nothing, and the fields keep the values copied at
        /// cloning.
        /// </summary>
        private MarkerViewModel m_viewModel;
        private ScreenPoint m_position;
        private OxySize m_size;
        private bool m_isSelected = false;
        private int m_color = 0;
        private string m_text;
        private int m_chPos;
        private double m_relX;
        private double m_relY;
        private bool m_isValid;

        public event EventHandler Selected;

        public Models.TraceModel TraceModel { get { return m_viewModel?.Trace.Model; } }
        public int Color { get { return m_color; } set { m_color = value; } }
        public int ChPos { get { return m_chPos; } set { m_chPos = value; } }

        public MarkerDataAnnotation(MarkerViewModel viewModel)
        {
            m_viewModel = viewModel;
            this.MouseDown += (s, e) => FireSelected();
            this.TouchStarted += (s, e) => FireSelected();
        }

        /// <summary>
        /// The clone is a snapshot with no view model, so its renders keep the copied values, and
        /// the selection arrow is cleared.
        /// </summary>
        public MarkerDataAnnotation Clone()
        {
            MarkerDataAnnotation result = new MarkerDataAnnotation(null);
            result.Update(m_viewModel);
            result.m_isSelected = false;
            return result;
        }

        private void Update(MarkerViewModel vm)
        {
            if (vm != null)
            {
                m_isSelected = vm.IsSelected;
                m_color = vm.Color;
                m_text = vm.Text;
                m_chPos = vm.ChPos;
                m_relX = vm.Model.RelX;
                m_relY = vm.Model.RelY;
                m_isValid = vm.Model.IsValid;
            }
        }

        public override void Render(IRenderContext rc)
        {
            Update(m_viewModel);
            string text;
            // A valid marker shows relative X and Y to two decimals, such as "M1 1.50, -20.00"; an
            // invalid one shows "M1 ---".
            if (m_isValid) 
                text = string.Format("{0} {1:0.00}, {2:0.00}", m_text, m_relX, m_relY);
            else
                text = string.Format("{0} ---", m_text);
            if (m_isSelected)
                text += " ◀";
            m_size = rc.MeasureText(text, ActualFont, ActualFontSize, ActualFontWeight);
            m_size = new OxySize(m_size.Width + 4, m_size.Height + 4);
            // ChPos counts rows from 1: ChPos 1 sits 10 px below the plot area's top, and ChPos 3
            // sits two box heights lower.
            m_position = new ScreenPoint(PlotModel.PlotArea.Left + 10, PlotModel.PlotArea.Top + 10 + (m_size.Height * (m_chPos - 1)));

            // Color is an index into PlotModel.DefaultColors, so it must lie within that list's
            // range.
            rc.FillRectangle(new OxyRect(m_position, new OxySize(m_size.Width, m_size.Height)), PlotModel.DefaultColors[m_color], EdgeRenderingMode.Automatic);
            rc.DrawMathText(m_position + new ScreenVector(m_size.Width / 2, m_size.Height / 2), text, OxyColors.Black, ActualFont, ActualFontSize, ActualFontWeight, 0.0, HorizontalAlignment.Center, VerticalAlignment.Middle);
        }

        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            // Uses the bounds cached by the last Render; before any render they are zero.
            var itemBounds = new OxyRect(m_position, m_size);
            if (itemBounds.Contains(args.Point))
            {
                return new HitTestResult(this, args.Point);
            }

            return null;
        }
        private void FireSelected()
        {
            // Copying the delegate to a local means the null check and the call act on the same
            // instance.
            var eh = this.Selected;
            eh?.Invoke(this, EventArgs.Empty);
        }
    }

}
