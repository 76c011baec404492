/*
 * Shows navigated pages in a window centered on the screen, storing the given
 * StateManagerViewModel as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;
using Gardezo.UnifyWindows.Pages;
using Microsoft.Win32;

namespace Gardezo.UnifyWindows.Dialogs
{
    /// <summary>
    /// Interaction logic for StateManagerDialog.xaml
    /// </summary>
    public partial class StateManager : NavigationWindow
    {
        public StateManager(Gardezo.UnifyShared.ViewModels.StateManagerViewModel vm)
        {
            InitializeComponent();

            this.ViewModel = vm;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public Gardezo.UnifyShared.ViewModels.StateManagerViewModel ViewModel
        {
            // The getter is a direct cast of DataContext, so setting DataContext to another type
            // elsewhere makes ViewModel throw InvalidCastException; null reads as null.
            get { return (Gardezo.UnifyShared.ViewModels.StateManagerViewModel)this.DataContext; }
            set { this.DataContext = value; }
        }
    }
}
