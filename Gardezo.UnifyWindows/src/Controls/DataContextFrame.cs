using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Gardezo.UnifyWindows.Controls
{
    /// <summary>
    /// Propagates changes to the DataContext to the internal XAML loaded by the Frame; works around an issue where
    /// the Frame isn't aware its internal XAML control hierarchy's base control changed.
    /// </summary>
    public class DataContextFrame : Frame
    {
        public DataContextFrame() : base()
        {
            this.Loaded += OnLoaded;
            this.DataContextChanged += OnDataContextChanged;
            // Content is replaced on navigation, so the DataContext has to be pushed to the new
            // page each time.
            this.Navigated += OnNavigated;
            this.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.DataContextChanged -= OnDataContextChanged;
            this.DataContextChanged += OnDataContextChanged;
            this.Navigated -= OnNavigated;
            this.Navigated += OnNavigated;
            this.Unloaded -= OnUnloaded;
            this.Unloaded += OnUnloaded;
            UpdateContentDataContext();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateContentDataContext();
        }

        private void OnNavigated(object sender, NavigationEventArgs e)
        {
            UpdateContentDataContext();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Handlers other than Loaded are removed on unload and re-added when the frame
            // loads again.
            this.DataContextChanged -= OnDataContextChanged;
            this.Navigated -= OnNavigated;
            this.Unloaded -= OnUnloaded;
        }

        private void UpdateContentDataContext()
        {
            // Content that is not a FrameworkElement, including null, is left alone.
            if (this.Content is FrameworkElement content)
            {
                content.DataContext = this.DataContext;
            }
        }
    }
}
