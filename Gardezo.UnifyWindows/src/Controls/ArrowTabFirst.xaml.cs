using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class ArrowTabFirst : UserControl
    {
        /// <summary>
        /// First tab of an arrow tab strip; the XAML binds to Text and State.
        /// </summary>
        public ArrowTabFirst()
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
                nameof(ArrowTabFirst.Text),
                typeof(string),
                typeof(ArrowTabFirst)
            );

        /// <summary>
        /// Tab state dependency property
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(
                nameof(ArrowTabFirst.State),
                typeof(ArrowTabState),
                typeof(ArrowTabFirst),
                new PropertyMetadata(ArrowTabState.Incomplete)
            );
    }
}
