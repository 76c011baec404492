using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class ArrowTabLast : UserControl
    {
        /// <summary>
        /// Last tab of an arrow tab strip, with the same properties as the first and middle tabs.
        /// </summary>
        public ArrowTabLast()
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
                nameof(ArrowTabLast.Text),
                typeof(string),
                typeof(ArrowTabLast)
            );

        /// <summary>
        /// Tab state dependency property
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(
                nameof(ArrowTabLast.State),
                typeof(ArrowTabState),
                typeof(ArrowTabLast),
                new PropertyMetadata(ArrowTabState.Incomplete)
            );
    }
}
