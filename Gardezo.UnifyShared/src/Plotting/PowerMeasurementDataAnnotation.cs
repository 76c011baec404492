/*
 * Draws a power measurement label as a padded, filled box centred horizontally near the top of the
 * plot area, with YPos choosing its row.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace Gardezo.UnifyShared.Plotting;
public class PowerMeasurementDataAnnotation : StackableAnnotation
{
	public PowerMeasurementDataAnnotation()
		: base()
	{
	}

	public string Text { get; set; }
	public OxyColor Color { get; set; }

	/// <summary>
	/// Copies only Text, Color and YPos; other annotation settings keep their defaults.
	/// </summary>
	public PowerMeasurementDataAnnotation Clone()
	{
		return new PowerMeasurementDataAnnotation
		{
			Text = Text,
			Color = Color,
			YPos = YPos,
		};
	}

	public override void Render(IRenderContext rc)
	{
		var size = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
		// Adds 4 pixels to each dimension, which leaves 2 on each side of the text.
		size = new OxySize(size.Width + 4, size.Height + 4);

		var x = PlotModel.PlotArea.Left + PlotModel.PlotArea.Width / 2.0 - (size.Width/2.0);
		// Rows sit one padded box height apart below a 10 pixel margin: a 60 by 16 text becomes 64
		// by 20, and YPos 2 places it at the plot top plus 50.
		var screenPoint = new ScreenPoint(x, PlotModel.PlotArea.Top + 10 + size.Height * YPos);
		// Draw a background rectangle for the annotation.
		rc.FillRectangle(new OxyRect(screenPoint, new OxySize(size.Width, size.Height)), Color, EdgeRenderingMode.Automatic);

		// Draw the text.
		rc.DrawMathText(screenPoint + new ScreenVector(size.Width / 2, size.Height / 2), Text, OxyColors.Black, ActualFont,
			ActualFontSize, ActualFontWeight, 0, HorizontalAlignment.Center, VerticalAlignment.Middle);
	}
}
