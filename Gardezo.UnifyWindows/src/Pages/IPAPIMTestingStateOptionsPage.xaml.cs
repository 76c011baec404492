/*
 * Handles the Create button on a page of state options, whose DataContext is a
 * StateManagerViewModel. Valid options are turned into a new state, the app switches to its
 * database path when one is returned, and the hosting window closes. Invalid options show the
 * validation message in an alert instead.
 */
using Auth0.OidcClient;
using System.Windows;
using System.Windows.Controls;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Pages
{
    /// <summary>
    /// Interaction logic for IPAPIMTestingStateOptionsPage.xaml
    /// </summary>
    public partial class IPAPIMTestingStateOptionsPage : Page
    {
        public IPAPIMTestingStateOptionsPage()
        {
            InitializeComponent();
        }

        public StateManagerViewModel ViewModel
        {
            get => (StateManagerViewModel)DataContext;
            set => DataContext = value;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // A null message means the options passed validation.
            string errorMessage = ViewModel.Validate();

            if (errorMessage == null) {
                string newDbFullPath = ViewModel.AddStateFromOptions(null);

                // A null path leaves the current user state database unchanged, but the window
                // still closes.
                if (newDbFullPath != null) {
                    AppResources.ConfigurationManager.ChangeUserStateDatabasePath(newDbFullPath);
                }

                Window window = Window.GetWindow(this);
                window.Close();
            } else {
                // The alert is not awaited, so the handler returns while the alert is still
                // showing.
                AppResources.Popupper.Alert(Strings.T("StateManager_InvalidStateOptions"), errorMessage, Strings.T("Ok"));
            }
        }
    }
}
