/*
 * A control that turns mouse wheel movement and vertical left-button drags into numeric steps
 * passed to a bound DeltaCommand. It also exposes a TextVisibility property for its markup.
 * Pressing the button starts a drag and records the pointer height. Each move during a drag sends
 * the scaled distance since the last position, then stores the new position, and releasing the
 * button ends the drag. The wheel handler works on its own and marks its event handled.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardezo.UnifyWindows.Views
{
    public partial class VerticalMarkerWheel : UserControl
    {
        /// <summary>
        /// Text Display Visibility
        /// </summary>
        public static readonly System.Windows.DependencyProperty TextVisibilityProperty = System.Windows.DependencyProperty.Register(
            "TextVisibility", // property name
            typeof(System.Windows.Visibility), // property type
            typeof(VerticalMarkerWheel), // owner type
            new System.Windows.PropertyMetadata(System.Windows.Visibility.Visible));

        /// <summary>
        /// Visibility of the marker text. Visible/Collapsed
        /// </summary>
        public System.Windows.Visibility TextVisibility
        {
            get { return (System.Windows.Visibility)GetValue(TextVisibilityProperty); }
            set { SetValue(TextVisibilityProperty, value); }
        }
        public static readonly System.Windows.DependencyProperty DeltaCommandProperty = System.Windows.DependencyProperty.Register("DeltaCommand", typeof(System.Windows.Input.ICommand), typeof(VerticalMarkerWheel));
        public System.Windows.Input.ICommand DeltaCommand
        {
            get { return (ICommand)GetValue(DeltaCommandProperty); }
            set { SetValue(DeltaCommandProperty, value); }
        }

        /// <summary>
        /// Drag state shared by the three preview mouse handlers. Only the button down and button
        /// up handlers change the flag.
        /// </summary>
        private bool m_mouseDragStarted = false;
        private double m_prevMouseY = 0;

        public VerticalMarkerWheel()
        {
            InitializeComponent();

            this.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.OnMouseWheel);
            this.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnPreviewMouseLeftButtonDown);
            this.PreviewMouseMove += OnPreviewMouseMove;
            this.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_mouseDragStarted = true;
            m_prevMouseY = e.GetPosition(this).Y;
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_mouseDragStarted)
            {
                System.Windows.Point position = e.GetPosition(this);

                // Pixel movement is divided by 10, and Execute receives the negated value, so
                // dragging upward gives a positive step. Example: a move from Y=120 to Y=100 gives
                // -2, which is sent as +2.
                double delta = (position.Y - m_prevMouseY) / 10;

                if (DeltaCommand != null && DeltaCommand.CanExecute(delta))
                {
                    DeltaCommand.Execute(-delta);
                }

                // The stored position is updated after every move, so each call carries only the
                // step since the previous move and not the whole drag.
                m_prevMouseY = position.Y;
            }
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_mouseDragStarted = false;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One standard wheel notch reports 120, which is sent as 1.2. The event is marked
            // handled even when no command runs, so it does not bubble on to parent elements.
            double delta = (double)e.Delta / 100;

            if (DeltaCommand != null && DeltaCommand.CanExecute(delta))
            {
                DeltaCommand.Execute(delta);
            }
            e.Handled = true;
        }
    }
}
