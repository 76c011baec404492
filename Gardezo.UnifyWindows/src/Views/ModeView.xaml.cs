using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyWindows.Dialogs;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for ModeView.xaml
    /// </summary>
    public partial class ModeView : UserControl
    {
        /// <summary>
        /// Command backing the app bar button that toggles the visibility of the ScpiCommandText
        /// </summary>
        private RelayCommand m_toggleCommandTextVisibility;

        /// <summary>
        /// On-screen dialog dedicated to editing tags.
        /// </summary>
        private TagEditDialog m_editTagDialog;

        /// <summary>
        /// The view model is held so the constructor can subscribe to its configuration and tag
        /// requests.
        /// </summary>
        private ModeViewModel m_vm;           // mode view's view model
        /// <summary>
        /// Created once per view, so every experimental settings dialog opened from this view
        /// shares the same view model.
        /// </summary>
        private ExperimentalSettingsViewModel m_esvm;

        public MainWindow MainWindow
        {
            get
            {
                // Null when the application's main window is not a MainWindow; every dialog
                // handler below dereferences this result.
                return Application.Current.MainWindow as MainWindow;
            }
        }

        /// <summary>
        /// Dependency property for CommandTextVisible that the CommandTextVisiblity button sets
        /// </summary>
        public static readonly DependencyProperty CommandTextIsVisibleProperty =
            DependencyProperty.Register("CommandTextIsVisible", typeof(bool), typeof(ModeView));

        /// <summary>
        /// CLR property for setting or obtaining the visibility of the command text.
        /// Defaults to false
        /// </summary>
        public bool CommandTextIsVisible
        {
            get
            {
                return (bool)GetValue(CommandTextIsVisibleProperty);
            }

            set
            {
                SetValue(CommandTextIsVisibleProperty, value);
            }
        }

        /// <summary>
        /// Command backing the app bar button that toggles the visibility of the ScpiCommandText
        /// </summary>
        public RelayCommand ToggleCommandTextVisiblity
        {
            get
            {
                // Created lazily on first access and cached, so every binding gets the same
                // command instance.
                return m_toggleCommandTextVisibility ?? (m_toggleCommandTextVisibility = new RelayCommand(() =>
                {
                    this.CommandTextIsVisible = !this.CommandTextIsVisible;
                }));
            }
        }

        /// <summary>
        /// Constructor for ModeView
        /// </summary>
        public ModeView(ModeViewModel vm)
        {
            m_esvm = new ExperimentalSettingsViewModel();
            // DataContext is set before InitializeComponent so bindings in the markup resolve
            // against the view model as soon as they are created.
            DataContext = m_vm = vm;
            InitializeComponent();

            // Create event handlers for MainWindow configuration requests
            m_vm.ChannelsConfigurationRequest += OnChannelsConfigurationRequest;
            m_vm.TracesConfigurationRequest += OnTracesConfigurationRequest;
            m_vm.TraceHoldConfigurationRequest += OnTraceHoldConfigurationRequest;
            m_vm.MarkersConfigurationRequest += OnMarkersConfigurationRequest;
            m_vm.LimitsConfigurationRequest += OnLimitsConfigurationRequest;
            m_vm.TagsViewModel.EditTagRequest += OnEditTagRequest;
            m_vm.ExperimentalSettingsRequest += OnExperimentalSettingsRequest;

            // Dialogs are restored on Loaded rather than in the constructor because they are owned
            // by the main window and bind through it.
            Loaded += OnLoaded;
        }


        /// <summary>
        /// Determines if any configuration dialogs were open when the app was
        /// closed, and reopens them if so.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each saved dialog entry may be null; only entries whose saved state is Shown cause a
            // reopen. The experimental settings dialog is never restored here.
            if (AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo != null)
            {
                if (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo.State)
                {
                    OnTracesConfigurationRequest(this, System.EventArgs.Empty);
                }
            }

            if (AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo != null)
            {
                if (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo.State)
                {
                    OnChannelsConfigurationRequest(this, System.EventArgs.Empty);
                }
            }

            if (AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo != null)
            {
                if (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo.State)
                {
                    OnMarkersConfigurationRequest(this, System.EventArgs.Empty);
                }
            }

            if (AppResources.ConfigurationManager.AppState.LimitsConfigurationDialogInfo != null)
            {
                if (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.LimitsConfigurationDialogInfo.State)
                {
                    OnLimitsConfigurationRequest(this, System.EventArgs.Empty);
                }
            }

            if (AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo != null)
            {
                if (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo.State)
                {
                    OnTraceHoldConfigurationRequest(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Event handler for mode view's ChannelsConfigurationRequest event
        /// </summary>
        private void OnChannelsConfigurationRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.ChannelsDialog)
            {
                // Open it
                this.MainWindow.ChannelsDialog = new ChannelsConfigurationDialog(m_vm);
                // Owning the dialog by the main window keeps it above that window and closes it
                // along with it.
                this.MainWindow.ChannelsDialog.Owner = Application.Current.MainWindow;
                // Clearing the slot on close is what lets the next request create a new dialog
                // instead of showing a closed window.
                this.MainWindow.ChannelsDialog.Closed += (s, ev) => { this.MainWindow.ChannelsDialog = null; };
                // Binding to the main window's SelectedMode keeps the dialog following the
                // currently selected mode; this replaces the view model passed to the constructor.
                this.MainWindow.ChannelsDialog.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("SelectedMode") { Source = this.MainWindow });
                this.MainWindow.ChannelsDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                // Show is called before Focus so a hidden dialog becomes visible again before it
                // is brought to the front.
                this.MainWindow.ChannelsDialog.Show();
                this.MainWindow.ChannelsDialog.Focus();
            }
        }

        /// <summary>
        /// Event handler for mode view's TracesConfigurationRequest event
        /// </summary>
        private void OnTracesConfigurationRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.TracesDialog)
            {
                // Open it
                this.MainWindow.TracesDialog = new TracesConfigurationDialog(m_vm.SelectedChannel);
                this.MainWindow.TracesDialog.Owner = Application.Current.MainWindow;
                this.MainWindow.TracesDialog.Closed += (s, ev) => { this.MainWindow.TracesDialog = null; };
                // The binding path follows the selected mode's selected channel, so the dialog
                // switches when the user picks another channel.
                this.MainWindow.TracesDialog.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("SelectedMode.SelectedChannel") { Source = this.MainWindow });
                this.MainWindow.TracesDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                this.MainWindow.TracesDialog.Show();
                this.MainWindow.TracesDialog.Focus();
            }
        }

        /// <summary>
        /// Event handler for mode view's TraceHoldConfigurationRequest event
        /// </summary>
        private void OnTraceHoldConfigurationRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.TraceHoldDialog)
            {
                // Open it
                this.MainWindow.TraceHoldDialog = new TraceHoldConfigurationDialog(m_vm.SelectedChannel.SelectedTrace);
                this.MainWindow.TraceHoldDialog.Owner = Application.Current.MainWindow;
                this.MainWindow.TraceHoldDialog.Closed += (s, ev) => { this.MainWindow.TraceHoldDialog = null; };
                // Binds to the selected trace of the selected channel, three levels down from the
                // main window.
                this.MainWindow.TraceHoldDialog.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("SelectedMode.SelectedChannel.SelectedTrace") { Source = this.MainWindow });
                this.MainWindow.TraceHoldDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                this.MainWindow.TraceHoldDialog.Show();
                this.MainWindow.TraceHoldDialog.Focus();
            }
        }

        /// <summary>
        /// Event handler for mode view's MarkersConfigurationRequest event
        /// </summary>
        private void OnMarkersConfigurationRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.MarkersDialog)
            {
                // Open it
                this.MainWindow.MarkersDialog = new MarkersConfigurationDialog(m_vm.SelectedChannel);
                this.MainWindow.MarkersDialog.Owner = Application.Current.MainWindow;
                this.MainWindow.MarkersDialog.Closed += (s, ev) => { this.MainWindow.MarkersDialog = null; };
                this.MainWindow.MarkersDialog.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("SelectedMode.SelectedChannel") { Source = this.MainWindow });
                this.MainWindow.MarkersDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                this.MainWindow.MarkersDialog.Show();
                this.MainWindow.MarkersDialog.Focus();
            }
        }

        /// <summary>
        /// Event handler for mode view's LimitsConfigurationRequest event
        /// </summary>
        private void OnLimitsConfigurationRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.LimitsDialog)
            {
                // Open it
                this.MainWindow.LimitsDialog = new LimitsConfigurationDialog(m_vm.SelectedChannel);
                this.MainWindow.LimitsDialog.Owner = Application.Current.MainWindow;
                this.MainWindow.LimitsDialog.Closed += (s, ev) => { this.MainWindow.LimitsDialog = null; };
                this.MainWindow.LimitsDialog.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("SelectedMode.SelectedChannel") { Source = this.MainWindow });
                this.MainWindow.LimitsDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                this.MainWindow.LimitsDialog.Show();
                this.MainWindow.LimitsDialog.Focus();
            }
        }

        /// <summary>
        /// Event handler for the tags view model's EditTagRequest (from TagsView)
        /// </summary>
        private void OnEditTagRequest(object sender, NotificationMessageAction<System.Tuple<string, bool>> e)
        {
            // A new modal dialog is created for every request; m_editTagDialog only refers to the
            // most recent one.
            m_editTagDialog = new TagEditDialog(e.Notification); // e.Notification == Original Tag
            m_editTagDialog.Title = Strings.T("EditTag");
            m_editTagDialog.Validate = () =>
            {
                // Whitespace-only text counts as empty and is rejected.
                bool isTextBoxEmpty = string.IsNullOrWhiteSpace(m_editTagDialog.TextResult);
                // Uses a case-sensitive comparison, so a tag differing only by case from an
                // existing one is accepted.
                bool isUpdatedTextExistInTagSet = m_editTagDialog.TextResult != e.Notification && // user text replace != original tag
                                                                 AppResources.ConfigurationManager.UserState.Tagset.Any(s => s.Equals(m_editTagDialog.TextResult));
                // Unchanged text is rejected, so OK is offered only for a real rename. For
                // example, renaming "a" to "a" or to an existing "b" is refused, and renaming it
                // to "c" is allowed.
                bool isUpdatedTextReplacedWithOriginal = m_editTagDialog.TextResult == e.Notification; // user text replace == original tag

                return !isTextBoxEmpty && !isUpdatedTextExistInTagSet && !isUpdatedTextReplacedWithOriginal; // NOTE:validate is used to determine if the OK button is displayed.
            };
            m_editTagDialog.UpdateReportsVisible = true; // NOTE: set to true by default. need to manually invoke it to false if not to display Update Reports controls.
            m_editTagDialog.Closing += (s, a) =>
            {
                // A null DialogResult is treated as cancel, so the callback runs only when the
                // result is true.
                if (m_editTagDialog.DialogResult.GetValueOrDefault()) // NOTE: if nullable type, cannot implicitly convert. this isn't supposed be null anyway.
                {
                    // The new tag text and the UpdateReports choice are passed back to the
                    // requester through the message callback.
                    e.Execute(new System.Tuple<string, bool>(m_editTagDialog.TextResult, m_editTagDialog.UpdateReports));
                }
            };
            m_editTagDialog.ShowActivated = true;
            m_editTagDialog.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the dialog closes, so the Closing handler runs before this
            // method returns.
            m_editTagDialog.ShowDialog();
        }

        /// <summary>
        /// Same open-or-bring-to-front pattern as the other dialogs, but the data context comes
        /// from the shared m_esvm and no binding is set.
        /// </summary>
        private void OnExperimentalSettingsRequest(object sender, System.EventArgs e)
        {
            // If the dialog isn't open
            if (null == this.MainWindow.ExperimentalSettingsDialog)
            {
                // Open it
                this.MainWindow.ExperimentalSettingsDialog = new ExperimentalSettingsDialog(m_esvm);
                this.MainWindow.ExperimentalSettingsDialog.Owner = Application.Current.MainWindow;
                this.MainWindow.ExperimentalSettingsDialog.Closed += (s, ev) => { this.MainWindow.ExperimentalSettingsDialog = null; };
                this.MainWindow.ExperimentalSettingsDialog.Show();
            }
            // Otherwise just bring it to the front
            else
            {
                this.MainWindow.ExperimentalSettingsDialog.Show();
                this.MainWindow.ExperimentalSettingsDialog.Focus();
            }
        }
    }
}
