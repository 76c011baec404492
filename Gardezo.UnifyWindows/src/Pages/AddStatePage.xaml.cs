/*
 * Creates a new user state from one of the options shown on the page, then makes the new state's
 * database the current one. Each button's Tag carries its option. The click handler puts that
 * option on the shared StateManagerViewModel, which is the page's DataContext, and checks the
 * state title. It then branches on the option type: import a state file the user picks, navigate
 * to a separate options page, or build the state directly. A successful add closes the hosting
 * window, while validation errors appear in an alert and leave the page open.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using static Gardezo.UnifyShared.AppResources;

namespace Gardezo.UnifyWindows.Pages
{
    /// <summary>
    /// Interaction logic for AddStatePage.xaml
    /// </summary>
    public partial class AddStatePage : Page
    {
        public AddStatePage()
        {
            InitializeComponent();
            Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // A title is filled in only when the view model has none, so a title already set is
            // kept. With the invariant culture, the format gives the year, the abbreviated English
            // month, the day, an underscore, the 12-hour time with seconds, and the first letter
            // of the AM/PM designator.
            if (string.IsNullOrWhiteSpace(ViewModel.StateTitle))
            {
                // Generate a default state name postfixing the date and time
                ViewModel.StateTitle = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMMdd_hhmmsst}", DateTime.Now);
            }
        }

        /// <summary>
        /// Typed view onto DataContext. The getter casts directly, so a DataContext of any other
        /// non-null type throws InvalidCastException.
        /// </summary>
        public StateManagerViewModel ViewModel
        {
            get
            {
                return (StateManagerViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// A button whose Tag is not a StateCreationOption does nothing. The hosting window is
        /// looked up first so it can be closed after a state has been added.
        /// </summary>
        private async void ChangeStateButton_Click(object sender, RoutedEventArgs e)
        {
            var tag = ((Button)sender).Tag;
            var option = tag as StateManagerViewModel.StateCreationOption;
            if (option != null)
            {
                var window = Window.GetWindow(this);
                ViewModel.SelectedOption = option;
                // The title is checked before the switch, so an invalid title blocks every option,
                // including the import dialog and the navigation.
                string titleError = ViewModel.ValidateStateTitle(ViewModel.StateTitle);
                if (titleError != null)
                {
                    await AppResources.Popupper.Alert(Strings.T("StateManager_InvalidStateOptions"), titleError, Strings.T("Ok"));
                    return;
                }

                switch (option.Type)
                {
                    case StateManagerViewModel.StateTemplateType.ImportFile:
                        try
                        {
                            // Open the file import dialog
                            var result = await AppResources.FileBrowser.OpenFile(new()
                            {
                                Title = Strings.T("StateManager_SelectStateTemplate"),
                                FileExtension = ".ivs",
                                FileExtensionDescription = Strings.T("StateManager_StateFiles"),
                                Directory = AppResources.ConfigurationManager.AppState.StatesDirectory ?? DefaultUserStorageDirectory
                            });

                            // Save chosen directory
                            AppResources.ConfigurationManager.AppState.StatesDirectory = result.Directory;

                            // Save the state file in the temporary directory
                            string temporaryFileName = Path.Combine(TempDirectory, "import.ivs");
                            // The temporary copy always has the same name, and FileMode.Create
                            // overwrites any earlier import. Both streams are closed before
                            // validation, so the view model reads the finished copy.
                            using (var s = result.Open())
                            {
                                using (var f = new FileStream(temporaryFileName, FileMode.Create, FileAccess.Write))
                                {
                                    await s.CopyToAsync(f);
                                }
                            }

                            // Validate the state file
                            ViewModel.SelectedOption = option;
                            // Validate reads the import path, so the path must be set first. A
                            // non-null return is an error message.
                            ViewModel.ImportFilePath = temporaryFileName;
                            var error = ViewModel.Validate();

                            // Add the state using the chosen name options
                            if (error == null)
                            {
                                // Add the state using the name from the file, if it can be read
                                string filenameRequest = null;
                                // The picked file's name without its extension is offered as the
                                // state name, so "bench.ivs" gives "bench". If the name cannot be
                                // read, null is passed instead.
                                try
                                {
                                    filenameRequest = Path.GetFileNameWithoutExtension(result.FileName);
                                }
                                catch { }

                                // A null return leaves the current database path unchanged, but
                                // the window still closes.
                                var stateFileName = ViewModel.AddStateFromOptions(filenameRequest);

                                if (stateFileName != null)
                                {
                                    // Change the current state database file
                                    AppResources.ConfigurationManager.ChangeUserStateDatabasePath(stateFileName);
                                }

                                window.Close();
                            }
                            else
                            {
                                // Not a valid file
                                await AppResources.Popupper.Alert(Strings.T("StateManager_InvalidStateOptions"), error, Strings.T("Ok"));
                            }
                        }
                        catch (TaskCanceledException) { }
                        catch (Exception ex)
                        {
                            // Any other failure while picking, copying or adding becomes a
                            // notification with no message box, and the window stays open. A
                            // TaskCanceledException is dropped without any notification.
                            NotificationManager.AddSystemExceptonNotification(ex, automaticallyReported: false, showMessageBox: false);
                        }

                        break;
                    case StateManagerViewModel.StateTemplateType.iPA_PIM_Testing:
                        // Go to IPA page
                        ViewModel.SelectedOption = option;
                        // This option is not validated or added here. It is only left set on the
                        // view model before navigating.
                        NavigationService.Navigate(new Uri("/pages/IPAPIMTestingStateOptionsPage.xaml", UriKind.Relative));
                        break;
                    default:
                        {
                            ViewModel.SelectedOption = option;
                            // Every remaining option type is validated and added here with no file
                            // and no name request, so AddStateFromOptions gets null.
                            var error = ViewModel.Validate();
                            if (error != null)
                            {
                                // Not a valid option
                                await AppResources.Popupper.Alert(Strings.T("StateManager_InvalidStateOptions"), error, Strings.T("Ok"));
                            }
                            else
                            {
                                var stateFileName = ViewModel.AddStateFromOptions(null);

                                if (stateFileName != null)
                                {
                                    // Change the current state database file
                                    AppResources.ConfigurationManager.ChangeUserStateDatabasePath(stateFileName);
                                }

                                window.Close();
                            }
                        }
                        break;
                }
            }
        }
    }
}
