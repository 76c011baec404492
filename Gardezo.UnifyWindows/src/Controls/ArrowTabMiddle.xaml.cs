using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class ArrowTabMiddle : UserControl
    {
        /// <summary>
        /// Middle tab of an arrow tab strip, with the same properties as the first and last tabs.
        /// </summary>
        public ArrowTabMiddle()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the tab text.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public ArrowTabState State
        {
            // Defaults to Incomplete until it is set.
            get { return (ArrowTabState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        /// <summary>
        /// Tab text dependency property
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(ArrowTabMiddle.Text),
                typeof(string),
                typeof(ArrowTabMiddle)
            );

        /// <summary>
        /// Tab state dependency property
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(
                nameof(ArrowTabMiddle.State),
                typeof(ArrowTabState),
                typeof(ArrowTabMiddle),
                new PropertyMetadata(ArrowTabState.Incomplete)
            );
    }
}
