/*
 * Draws a limit's text as a filled, colored box anchored to the top-right corner of the plot area,
 * with rows stacked downward by YPos.
 */
using Gardezo.Platform.Plots;
using OxyPlot;
using OxyPlot.Annotations;
using System.Numerics;

namespace Gardezo.UnifyShared.Plotting
{
    public class LimitDataAnnotation: StackableAnnotation
    {
        public LimitDataAnnotation()
        {
        }

        public string Text { get; set; }
        public OxyColor Color { get; set; }

        public LimitDataAnnotation Clone()
        {
            // Copies only the text, color and YPos; axis keys, layer and font settings start at
            // their defaults.
            return new LimitDataAnnotation() { Text = this.Text, Color = this.Color, YPos = this.YPos };
        }

        public override void Render(IRenderContext rc){
            OxySize rect = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
            rect = new OxySize(rect.Width + 4, rect.Height + 4);
            // The box's right edge sits 10 px inside the plot area's right edge. Its top is 10 px
            // below the top plus YPos box heights; for example, with a 20 px box and YPos 2 the
            // top is at Top + 50.
            ScreenPoint position = new ScreenPoint(PlotModel.PlotArea.Right - 10 - rect.Width, PlotModel.PlotArea.Top + 10 + (rect.Height * YPos));
            rc.FillRectangle(new OxyRect(position, new OxySize(rect.Width, rect.Height)), Color, EdgeRenderingMode.Automatic);
            rc.DrawMathText(position + new ScreenVector(rect.Width / 2, rect.Height / 2), Text, OxyColors.Black, ActualFont, ActualFontSize, ActualFontWeight, 0.0, HorizontalAlignment.Center, VerticalAlignment.Middle);
        }
    }

}
