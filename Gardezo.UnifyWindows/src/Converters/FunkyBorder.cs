/*
 * Draws a closed outline that fills the Decorator's bounds. It has quarter-circle corners, and the
 * middle of the top and bottom edges is pushed inward, with Bezier curves for the slopes. The four
 * dependency properties drive the shape. Each is registered with AffectsRender, so changing any of
 * them reruns OnRender, which rebuilds the geometry from ActualWidth and ActualHeight. One pen is
 * kept across renders and updated in place from BorderBrush and BorderThickness before each draw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Gardezo.UnifyWindows.Converters;

public class FunkyBorder : Decorator {
  public static readonly DependencyProperty BorderBrushProperty =
      DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(FunkyBorder),
          new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

  public static readonly DependencyProperty FillProperty =
      DependencyProperty.Register("Fill", typeof(Brush), typeof(FunkyBorder),
          new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

  public static readonly DependencyProperty CornerRadiusProperty =
      DependencyProperty.Register("CornerRadius", typeof(double), typeof(FunkyBorder),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

  public static readonly DependencyProperty BorderThicknessProperty =
      DependencyProperty.Register("BorderThickness", typeof(double), typeof(FunkyBorder),
          new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

  public Brush BorderBrush {
    get { return (Brush)GetValue(BorderBrushProperty); }
    set { SetValue(BorderBrushProperty, value); }
  }

  public Brush Fill {
    get { return (Brush)GetValue(FillProperty); }
    set { SetValue(FillProperty, value); }
  }

  public double CornerRadius {
    get { return (double)GetValue(CornerRadiusProperty); }
    set { SetValue(CornerRadiusProperty, value); }
  }

  public double BorderThickness {
    get { return (double)GetValue(BorderThicknessProperty); }
    set { SetValue(BorderThicknessProperty, value); }
  }
  /// <summary>
  /// Only a starting value; OnRender overwrites its brush, thickness and line join before it is
  /// used.
  /// </summary>
  Pen m_pen = new(Brushes.Transparent, 4);

  protected override void OnRender(DrawingContext dc) {
    // Half the stroke width insets every edge, so a stroke centred on the path stays inside the
    // element's bounds; r grows by the same amount so the outer curve keeps CornerRadius.
    var th = BorderThickness / 2;

    var ht = ActualHeight - th;
    var wd = ActualWidth - th;
    var r = CornerRadius + th;

    // lh is the straight run between a corner and the start of a slope, rh is how far the middle
    // sits inward, and ch is the horizontal length of each slope. Example: a 300 by 100 element
    // with thickness 2 and radius 8 gives th 1, wd 299, r 9, lh about 49.8, rh 4.5 and ch 13.5.
    var lh = wd / 6;
    var rh = r / 2;
    var ch = r * 1.5;

    if (m_pen.Brush != BorderBrush)
      m_pen.Brush = BorderBrush;
    if (m_pen.Thickness != BorderThickness)
      m_pen.Thickness = BorderThickness;
    m_pen.LineJoin = PenLineJoin.Bevel;

    var geometry = new PathGeometry();
    geometry.FillRule = FillRule.Nonzero;

    var figure = new PathFigure();
    figure.IsClosed = true;

    var pt0 = new Point(th, ht / 2);
    var pt1 = new Point(th, r);
    var pt2 = new Point(r, th);

    // In the example above, the top slope runs from x 58.8 at y 1 to x 72.3 at y 5.5. The two
    // control points share the slope's mid x, at the outer and inner heights, so the curve leaves
    // and joins both levels flat. The left slope end pt4.x is 2r+wd/6+2ch short of pt7.x's mirror,
    // so the shape holds only while wd is at least 7.5 times r.
    var pt3 = new Point(r + lh, th);
    var pt4 = new Point(r + lh + ch, th + rh);
    var pt5 = new Point(r + lh + ch / 2, th);
    var pt6 = new Point(r + lh + ch / 2, th + rh);

    var pt7 = new Point(wd - r - lh - ch, th + rh);
    var pt8 = new Point(wd - r - lh, th);
    var pt9 = new Point(wd - r - lh - ch / 2, th + rh);
    var pt10 = new Point(wd - r - lh - ch / 2, th);

    var pt11 = new Point(wd - r, th);
    var pt12 = new Point(wd, th + r);
    var pt13 = new Point(wd, ht - r);
    var pt14 = new Point(wd - r, ht);

    var pt15 = new Point(wd - r - lh, ht);
    var pt16 = new Point(wd - r - lh - ch, ht - rh);
    var pt17 = new Point(wd - r - lh - ch / 2, ht);
    var pt18 = new Point(wd - r - lh - ch / 2, ht - rh);

    var pt19 = new Point(r + lh + ch, ht - rh);
    var pt20 = new Point(r + lh, ht);
    var pt21 = new Point(r + lh + ch / 2, ht - rh);
    var pt22 = new Point(r + lh + ch / 2, ht);

    var pt23 = new Point(r, ht);
    var pt24 = new Point(th, ht - r);

    // The path starts at the middle of the left edge and runs clockwise. IsClosed adds the last
    // stretch from pt24 back to pt0.
    figure.StartPoint = pt0;
    figure.Segments.Add(new LineSegment(pt1, true));
    figure.Segments.Add(new ArcSegment(pt2, new Size(r, r), 0, false, SweepDirection.Clockwise, true));
    figure.Segments.Add(new LineSegment(pt3, true));
    figure.Segments.Add(new BezierSegment(pt5, pt6, pt4, true));
    figure.Segments.Add(new LineSegment(pt7, true));
    figure.Segments.Add(new BezierSegment(pt9, pt10, pt8, true));
    figure.Segments.Add(new LineSegment(pt11, true));
    figure.Segments.Add(new ArcSegment(pt12, new Size(r, r), 0, false, SweepDirection.Clockwise, true));
    figure.Segments.Add(new LineSegment(pt13, true));
    figure.Segments.Add(new ArcSegment(pt14, new Size(r, r), 0, false, SweepDirection.Clockwise, true));
    figure.Segments.Add(new LineSegment(pt15, true));
    figure.Segments.Add(new BezierSegment(pt17, pt18, pt16, true));
    figure.Segments.Add(new LineSegment(pt19, true));
    figure.Segments.Add(new BezierSegment(pt21, pt22, pt20, true));
    figure.Segments.Add(new LineSegment(pt23, true));
    figure.Segments.Add(new ArcSegment(pt24, new Size(r, r), 0, false, SweepDirection.Clockwise, true));

    geometry.Figures.Add(figure);

    // The fill is painted first and the pen stroke over it.
    dc.DrawGeometry(Fill, m_pen, geometry);
  }
}
