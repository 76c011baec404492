/*
 * Lists user state database files on a page backed by a StateManagerViewModel and lets the user
 * add, export, rename, delete and switch between them. Every action goes through
 * AppResources.ConfigurationManager or the view model and then refreshes the file list. The
 * current state is identified by AppState.UserStateDatabaseFileName.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Pages
{
    /// <summary>
    /// Interaction logic for StateManagerPage.xaml
    /// </summary>
    public partial class StateManagerPage : Page
    {
        public StateManagerPage()
        {
            InitializeComponent();
            WindowTitle = Strings.T("StateManager_Title");
            // Refreshing in Loaded rather than the constructor means the list is rebuilt each time
            // the page is loaded. At that point the DataContext-backed ViewModel has been
            // assigned.
            this.Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.RefreshStateFileList();
        }

        public StateManagerViewModel ViewModel
        {
            get => (StateManagerViewModel)DataContext;
            set => DataContext = value ;
        }

        private void AddStateButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/pages/AddStatePage.xaml", UriKind.Relative));
        }

        private async void ExportStateButton_Click(object sender, RoutedEventArgs e)
        {
            // Export uses a new StatesViewModel, separate from the page's ViewModel.
            var stateVM = new StatesViewModel();
            await stateVM.SaveState();
        }

        private async void RenameStateButton_Click(object sender, RoutedEventArgs e)
        {
            // The prompt is pre-filled with the current database file name without its extension.
            string oldTitle = System.IO.Path.GetFileNameWithoutExtension(AppResources.ConfigurationManager.AppState.UserStateDatabaseFileName);
            string newTitle = await AppResources.Popupper.PromptSingleLineTextInput(Strings.T("StateManager_RenameStatePrompt_Title"),
                Strings.T("StateManager_RenameStatePrompt_Message"),
                Strings.T("FileOperation_Rename"),
                Strings.T("Cancel"),
                (title) => {
                    // Validation runs on a new StateManagerViewModel, not on the page's ViewModel.
                    var model = new StateManagerViewModel();
                    return model.ValidateStateTitle(title);
                },
                oldTitle);

            // A null result from the prompt skips the rename.
            if (newTitle != null) {
                AppResources.ConfigurationManager.RenameCurrentUserStateDatabasePath(newTitle);
                ViewModel.RefreshStateFileList();
            }
        }

        private void OnRemoveButtonClick(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Each remove button carries the FileInfo of its list row in its Tag.
            FileInfo fileInfo = (FileInfo)button.Tag;
            AppResources.Popupper.Prompt(Strings.T("StateManager_DeleteStatePrompt_Title"),
                Strings.T("StateManager_DeleteStatePrompt_Message"),
                Strings.T("Delete"),
                Strings.T("Cancel")).ContinueWith((task) => {
                    // The file is deleted only when the prompt's result is true.
                    if (task.Result) {
                        // A ContinueWith continuation may run on a pool thread, so the delete and
                        // the list refresh are sent to the main dispatcher.
                        AppResources.MainThreadDispatcher.Invoke(() => {
                            File.Delete(fileInfo.FullName);
                            ViewModel.RefreshStateFileList();
                        });
                    }
                });
        }

        private void OnListViewItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            var item = (ListViewItem) sender;
            var stateFile = (FileInfo)item.DataContext;
            // Files are matched by name only, not by full path.
            var isCurrentDb = stateFile.Name == AppResources.ConfigurationManager.AppState.UserStateDatabaseFileName;

            // Clicking the row of the database already in use does nothing. Any other row switches
            // the app to that file by passing its name.
            if (!isCurrentDb) {
                AppResources.ConfigurationManager.ChangeUserStateDatabasePath(stateFile.Name);
            }
        }
    }
}
