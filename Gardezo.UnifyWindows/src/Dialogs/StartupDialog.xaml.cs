/*
 * Hosts page navigation in a window centered on screen, with a StateManagerViewModel as its
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for StartupDialog.xaml
    /// </summary>
    public partial class StartupDialog : NavigationWindow
    {
        public StartupDialog(Gardezo.UnifyShared.ViewModels.StateManagerViewModel vm)
        {
            InitializeComponent();

            this.ViewModel = vm;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public Gardezo.UnifyShared.ViewModels.StateManagerViewModel ViewModel
        {
            // ViewModel only wraps DataContext; the getter casts, so a DataContext of another type
            // makes it throw, while null reads as null.
            get { return (Gardezo.UnifyShared.ViewModels.StateManagerViewModel)this.DataContext; }
            set { this.DataContext = value; }
        }
    }
}
