/*
 * Draws a circular progress pie by turning a Progress percentage into two read-only dependency
 * properties for the XAML to bind: the end point of an arc on a circle of radius 100 centred at
 * (100, 100), and a large-arc flag. IsIndeterminate starts or stops a rotation storyboard found in
 * the control's resources. Changes to either Progress or IsIndeterminate go through one callback.
 * That callback first sets the spin state, then recomputes the arc only when Progress has a value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Gardezo.UnifyWindows.Controls
{
    /// <summary>
    /// Interaction logic for CircleProgressPie.xaml
    /// </summary>
    public partial class CircleProgressPie : UserControl
    {
        #region Constructions

        public CircleProgressPie()
        {
            InitializeComponent();

            // This "primes the pump" for smooth animations. This is suggested to in MSDN for optimal animations starts.
            // The animation needs to be started, then stopped per renderer to load into the caches.
            // See https://msdn.microsoft.com/en-us/library/bb629238(v=VS.110).aspx
            this.IndeterminateImageRotationStoryboard.Begin();
            this.IndeterminateImageRotationStoryboard.Stop();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Looked up by key on each access; FindResource throws if the resource is missing, so the
        /// constructor fails without it.
        /// </summary>
        protected Storyboard IndeterminateImageRotationStoryboard
        {
            get { return (Storyboard)FindResource("IndeterminateImageRotationStoryboard"); }
        }

        #endregion

        #region Dependency Properties

        /// <summary>
        /// The key is private, so only this class can set the arc end point, while bindings read it
        /// through the public property below.
        /// </summary>
        private static readonly DependencyPropertyKey ProgressArcEndPointPropertyKey = DependencyProperty.RegisterReadOnly(
            "ProgressArcEndPoint",
            typeof(Point),
            typeof(CircleProgressPie),
            new FrameworkPropertyMetadata(new Point()));
        public static readonly DependencyProperty ProgressArcEndPointProperty = ProgressArcEndPointPropertyKey.DependencyProperty;
        public Point ProgressArcEndPoint
        {
            get { return (Point)GetValue(ProgressArcEndPointProperty); }
            protected set { SetValue(ProgressArcEndPointPropertyKey, value); }
        }

        private static readonly DependencyPropertyKey IsProgressLargeArcPropertyKey = DependencyProperty.RegisterReadOnly(
            "IsProgressLargeArc",
            typeof(bool),
            typeof(CircleProgressPie),
            new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty IsProgressLargeArcProperty = IsProgressLargeArcPropertyKey.DependencyProperty;
        public bool IsProgressLargeArc
        {
            get { return (bool)GetValue(IsProgressLargeArcProperty); }
            protected set { SetValue(IsProgressLargeArcPropertyKey, value); }
        }

        /// <summary>
        /// Shares the Progress callback, so toggling this also recomputes the arc.
        /// </summary>
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
            "IsIndeterminate",
            typeof(bool),
            typeof(CircleProgressPie),
            new PropertyMetadata(false, OnProgressChanged));
        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }

        /// <summary>
        /// Percent of a full turn; null by default, which leaves the arc at the default (0, 0) end
        /// point until a value arrives.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            "Progress",
            typeof(double?),
            typeof(CircleProgressPie),
            new PropertyMetadata(null, OnProgressChanged));
        public double? Progress
        {
            get { return (double?)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        #endregion

        #region Event Handlers

        private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d != null)
            {
                ((CircleProgressPie)d).OnProgressChanged(e);
            }
        }

        /// <summary>
        /// Begin is called on every change of either property, so while IsIndeterminate stays true
        /// each Progress change starts the storyboard again.
        /// </summary>
        private void OnProgressChanged(DependencyPropertyChangedEventArgs e)
        {
            if (IsIndeterminate)
            {
                IndeterminateImageRotationStoryboard.Begin();
            }
            else
            {
                IndeterminateImageRotationStoryboard.Stop(); // Stops at 0 degrees, basically
            }

            // A null Progress leaves the arc unchanged; the spin above still follows
            // IsIndeterminate.
            if (!Progress.HasValue)
            {
                return;
            }

            // The angle runs clockwise from the top, so the sign tests reduce to x = 100 + 100·sin
            // and y = 100 − 100·cos. For example, Progress 25 gives π/2 and the point (200, 100),
            // and Progress 75 gives about (0, 100).
            double start_angle_in_rad = Progress.Value / 100.0 * 2.0 * System.Math.PI;
            double delta_x = 100.0 + System.Math.Abs(100.0 * System.Math.Sin(start_angle_in_rad)) * (System.Math.Sin(start_angle_in_rad) > 0 ? 1 : -1);
            double delta_y = 100.0 + System.Math.Abs(100.0 * System.Math.Cos(start_angle_in_rad)) * (System.Math.Cos(start_angle_in_rad) > 0 ? -1 : 1);
            ProgressArcEndPoint = new Point(delta_x, delta_y);
            // The arc needs the large flag once its end passes into the left half, that is past
            // 50%: at 75, x is 0, so true; at 25, x is 200, so false.
            IsProgressLargeArc = delta_x < 100;
        }

        #endregion
    }
}
