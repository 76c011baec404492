/*
 * Code-behind for the application's main window, which connects shared app resources to WPF-only
 * features. The constructor hooks the configuration manager, navigation and calibration view
 * models. Each change of the user state's selected mode rebuilds taskbar thumb buttons and
 * progress bindings for that mode, or hides the configuration dialogs when no mode is selected.
 * The add-test and info dialogs are single instances: a property holds each open window, and its
 * Closed handler sets the property back to null. On load the window restores its saved placement,
 * replays pending notifications and shows the what's-new slider. After the first render it handles
 * command-line options and may show the startup dialog.
 */
using CommandLine;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using Gardezo.Platform;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyShared.ViewModels.Calibration;
using static Gardezo.UnifyShared.ViewModels.NavigationViewModel;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyWindows.Dialogs;

namespace Gardezo.UnifyWindows
{
    public partial class MainWindow
    {
        /// <summary>
        /// Created in OnLoaded; its Changed event copies the window placement into the app state.
        /// </summary>
        private DialogInfoManager m_dialogInfoManager;

        /// <summary>
        /// Written only through the UserState setter, so the PropertyChanged handler stays attached
        /// to exactly one model.
        /// </summary>
        private UserStateModel m_userState;

        /// <summary>
        /// One view model is shared by every AddTestDialog instance, so its state carries over when
        /// the dialog is closed and opened again.
        /// </summary>
        private AddTestViewModel m_addTestViewModel = new AddTestViewModel();

        /// <summary>
        /// This dialog and the traces, trace-hold, markers and limits dialogs are hidden rather
        /// than closed when the selected mode becomes null.
        /// </summary>
        public ChannelsConfigurationDialog ChannelsDialog { get; set; }

        public TracesConfigurationDialog TracesDialog { get; set; }

        public TraceHoldConfigurationDialog TraceHoldDialog { get; set; }

        public MarkersConfigurationDialog MarkersDialog { get; set; }

        public LimitsConfigurationDialog LimitsDialog { get; set; }

        public AddTestDialog AddTestDialog { get; set; }

        public InfoDialog InfoDialog { get; set; }

        public ExperimentalSettingsDialog ExperimentalSettingsDialog { get; set; }

        /// <summary>
        /// Assigning the Popupper owner early lets alerts raised before the window is ready wait in
        /// its queue. The UserState assignment runs the selected-mode handling once, straight away.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Title = SoftwareInfo.GetText();
            ((Popupper)AppResources.Popupper).Owner = this;
            Application.Current.MainWindow = this;
            this.UserState = AppResources.ConfigurationManager.UserState;
            // The configuration manager can swap in a whole new user state, so the property is
            // read again rather than kept from the first read.
            AppResources.ConfigurationManager.UserStateChanged += (s, e) => this.UserState = AppResources.ConfigurationManager.UserState;
            AppResources.NavigationViewModel.NotificationAlert += this.OnNotificationAlert;
            // Both shortcut collections share one handler, which disposes the modes of removed
            // test pages.
            AppResources.NavigationViewModel.PageShortcuts.CollectionChanged += this.OnPageShortcutsCollectionChanged;
            AppResources.NavigationViewModel.TestPageShortcuts.CollectionChanged += this.OnPageShortcutsCollectionChanged;
            AppResources.NavigationViewModel.CreateStateManagerDialogRequest += this.OnCreateStateManagerDialogRequest;
            AppResources.NavigationViewModel.AddTestDialogRequest += this.OnAddTestDialogRequest;
            // The sender is the view model to show. A sender that is not an InfoDialogViewModel
            // reaches ShowConnectionDiagram as null.
            AppResources.CalibrationViewModel.AceRtfCalibrationViewModel.ConnectionDiagramViewModel.ShowRequested += (s, e) =>
            {
                this.ShowConnectionDiagram(s as InfoDialogViewModel);
            };
            this.Loaded += OnLoaded;
            this.ContentRendered += OnContentRendered;
        }

        /// <summary>
        /// Builds a new view model each time and shows the dialog modally, so this handler returns
        /// only after the dialog closes.
        /// </summary>
        void OnCreateStateManagerDialogRequest(object sender, EventArgs e)
        {
            StateManagerViewModel viewModel = new StateManagerViewModel();
            StateManager stateManager = new StateManager(viewModel);
            stateManager.Owner = Application.Current.MainWindow;
            stateManager.ShowDialog();
        }

        /// <summary>
        /// The Closed handler clears the property, so the next request builds a new window around
        /// the same shared view model. While a window is open, a request shows and focuses it
        /// instead.
        /// </summary>
        void OnAddTestDialogRequest(object sender, EventArgs e)
        {
            if (this.AddTestDialog == null)
            {
                this.AddTestDialog = new AddTestDialog(this.m_addTestViewModel);
                this.AddTestDialog.Owner = Application.Current.MainWindow;
                this.AddTestDialog.Closed += (s, ev) => { this.AddTestDialog = null; };
                this.AddTestDialog.Show();
            }
            else
            {
                this.AddTestDialog.Show();
                this.AddTestDialog.Focus();
            }
        }

        /// <summary>
        /// Keeps at most one info window. If a different view model is requested while it is open,
        /// the DataContext is swapped rather than a second window opened.
        /// </summary>
        void ShowConnectionDiagram(InfoDialogViewModel vm)
        {
            if (this.InfoDialog == null)
            {
                this.InfoDialog = new InfoDialog();
                this.InfoDialog.DataContext = vm;
                this.InfoDialog.Owner = Application.Current.MainWindow;
                this.InfoDialog.Closed += (s, ev) => this.InfoDialog = null;
                this.InfoDialog.Show();
            }
            else
            {
                if (this.InfoDialog.DataContext != vm)
                {
                    this.InfoDialog.DataContext = vm;
                }
                this.InfoDialog.Show();
                this.InfoDialog.Focus();
            }
        }

        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old model to the new one. It
        /// then calls the handler with a null property name, so SelectedMode and the taskbar are
        /// rebuilt for the new state, including a null state.
        /// </summary>
        UserStateModel UserState
        {
            get { return this.m_userState; }

            set
            {
                if (null != this.m_userState)
                {
                    this.m_userState.PropertyChanged -= this.OnUserStatePropertyChanged;
                }

                this.m_userState = value;

                if (this.m_userState != null)
                {
                    this.m_userState.PropertyChanged += this.OnUserStatePropertyChanged;
                }

                this.OnUserStatePropertyChanged(null, new PropertyChangedEventArgs(null));
            }
        }

        void OnUserStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name is treated as "every property changed", which is how
            // the UserState setter forces a full refresh.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(UserStateModel.SelectedMode))
            {
                // Matches the test shortcut whose mode wraps the same model as the selected mode.
                // When SelectedMode is set, First needs such a shortcut to exist.
                var currentMode = m_userState?.SelectedMode != null
                    ? AppResources.NavigationViewModel.TestPageShortcuts
                                  .First(item => item.Mode?.Model == m_userState.SelectedMode).Mode
                    : null;

                if (currentMode != null)
                {
                    this.SelectedMode = currentMode;

                    // A new TaskbarItemInfo is built each time, with every binding sourced
                    // directly from currentMode, so switching mode replaces all of them together.
                    var taskBarInfo = new TaskbarItemInfo();

                    var triggerButtonInfo = new ThumbButtonInfo();
                    // The trigger button's command, label and icon follow the mode. The icon
                    // resource id is turned into an image through the application's
                    // AssetPathConverter resource.
                    BindingOperations.SetBinding(triggerButtonInfo, ThumbButtonInfo.CommandProperty, new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.ToggleTriggerStateCommand)}") });
                    BindingOperations.SetBinding(triggerButtonInfo, ThumbButtonInfo.DescriptionProperty, new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.TriggerStateLabel)}") });
                    BindingOperations.SetBinding(triggerButtonInfo, ThumbButtonInfo.ImageSourceProperty, new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.TriggerStateIconResourceId)}"), Converter = (IValueConverter)Application.Current.Resources["AssetPathConverter"] });
                    taskBarInfo.ThumbButtonInfos.Add(triggerButtonInfo);

                    // The record button binds only its command; its label and icon stay fixed.
                    var recordButtonInfo = new ThumbButtonInfo();
                    BindingOperations.SetBinding(recordButtonInfo, ThumbButtonInfo.CommandProperty, new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.RecordCommand)}") });
                    recordButtonInfo.Description = Strings.T("Record");
                    recordButtonInfo.ImageSource = (ImageSource)Application.Current.FindResource("iconRecord");
                    taskBarInfo.ThumbButtonInfos.Add(recordButtonInfo);

                    // The progress state depends on two values. They are bound in the order the
                    // converter reads them: trigger mode first, running flag second.
                    var multiBinding = new MultiBinding();
                    multiBinding.Bindings.Add(new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.TriggerMode)}"), Mode = BindingMode.OneWay });
                    multiBinding.Bindings.Add(new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.TriggerStateIsRunning)}"), Mode = BindingMode.OneWay });
                    multiBinding.Converter = new TriggerToTaskbarProgressStateConverter();
                    BindingOperations.SetBinding(taskBarInfo, TaskbarItemInfo.ProgressStateProperty, multiBinding);

                    // Follows the selected channel's selected trace. Its percentage progress
                    // becomes the taskbar's 0 to 1 fraction, so 45 becomes 0.45.
                    BindingOperations.SetBinding(taskBarInfo, TaskbarItemInfo.ProgressValueProperty, new Binding { Source = currentMode, Path = new PropertyPath($"{nameof(ModeViewModel.SelectedChannel)}.{nameof(ChannelViewModel.SelectedTrace)}.{nameof(TraceViewModel.Progress)}"), Converter = new PercentageToFractionConverter() });

                    this.TaskbarItemInfo = taskBarInfo;
                }
                else
                {
                    // With no mode selected, the taskbar buttons are removed. The configuration
                    // dialogs are hidden but kept, so they can be shown again later.
                    this.SelectedMode = null;
                    this.TaskbarItemInfo = null;
                    this.ChannelsDialog?.Hide();
                    this.TracesDialog?.Hide();
                    this.TraceHoldDialog?.Hide();
                    this.MarkersDialog?.Hide();
                    this.LimitsDialog?.Hide();
                }
            }

        }
        /// <summary>
        /// Only Remove actions are acted on. For each removed test page, the cached view is dropped
        /// from the converter's table and the page's mode is disposed.
        /// </summary>
        void OnPageShortcutsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (PageShortcut item in e.OldItems)
                {
                    if (item.PageType == PageType.Test)
                    {
                        // TryGetValue guards the Remove, so a page whose view was never created is
                        // skipped.
                        if (Converters.NavigationPageShortcutConverter.Views.TryGetValue(item, out Control view))
                        {
                            Converters.NavigationPageShortcutConverter.Views.Remove(item);
                        }

                        item.Mode?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// These three values are read again from the current app-state identity on every access;
        /// nothing is cached.
        /// </summary>
        private bool m_signedIn => AppResources.ConfigurationManager.AppState.Identity.State == UnifyShared.Models.IdentityModel.IdentityState.SignedIn;
        private bool m_authorised => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(NimbusCommon.Models.UserPermission.PerformCalibrations);
        private bool m_isBetaTester => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(NimbusCommon.Models.UserPermission.BetaTester);

        /// <summary>
        /// Saved placement is applied before the DialogInfoManager is attached. Pending
        /// notifications then go through OnNotificationAlert, which clears IsPending, so each one
        /// is alerted once here.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.ApplyDialogInfo(AppResources.ConfigurationManager.AppState.MainWindowInfo);

            this.m_dialogInfoManager = new DialogInfoManager(this);
            this.m_dialogInfoManager.Changed += OnDialogInfoChanged;

            foreach (Notification notification in AppResources.NotificationManager.Notifications.Where(n => n.IsPending))
            {
                this.OnNotificationAlert(this, new EventArgs<Notification>(notification));
            }

            // Copied into a list once, so Any and the slider view model work on the same set of
            // images.
            var images = AppResources.WhatsNewManager.WhatsNewAndUnseen.GetImages().ToList();
            if (images.Any())
            {
                var imageSliderViewModel = new ImageSliderViewModel(images);
                imageSliderViewModel.Title = Strings.T("WhatsNewInThisRelease");
                var imageSlider = new ImageSlider(imageSliderViewModel);
                // A close request from the view model closes the modeless slider window.
                imageSliderViewModel.CloseRequest += (a, c) =>
                {
                    if (imageSlider is not null)
                        imageSlider.Close();
                };
                imageSlider.Owner = Application.Current.MainWindow;
                imageSlider.Show();
            }
        }

        /// <summary>
        /// The base call raises the ContentRendered event first. Its handlers, command-line
        /// handling and the Popupper queue drain, therefore run before the user-state check below.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            //if no profiles are present then a profile manager dialog should be displayed before any user interactions.
            if (AppResources.ConfigurationManager.UserState == null)
            {
                //navigation bar should be hidden until new profile is created.
                AppResources.NavigationViewModel.NavVisible = false;
                // ShowDialog blocks until the startup dialog closes, so the navigation bar is
                // shown again only after that.
                this.LaunchStartupDialog();
                AppResources.NavigationViewModel.NavVisible = true;
            }
        }
        void LaunchStartupDialog()
        {
            var viewModel = new StateManagerViewModel();
            StartupDialog startupDialog = new StartupDialog(viewModel);
            startupDialog.Owner = Application.Current.MainWindow;
            startupDialog.ShowDialog();
        }
        /// <summary>
        /// A title or summary is first translated and formatted only when it has parameters;
        /// otherwise the raw key is passed on. Popupper.Alert translates both again.
        /// </summary>
        void OnNotificationAlert(object sender, EventArgs<Notification> e)
        {
            string title = e.Value.TitleParameters != null ? string.Format(Strings.T(e.Value.Title), e.Value.TitleParameters) : e.Value.Title;
            string summary = e.Value.SummaryParameters != null ? string.Format(Strings.T(e.Value.Summary), e.Value.SummaryParameters) : e.Value.Summary;

            AppResources.Popupper.Alert(title, summary, "Ok");
            // Cleared as soon as the alert is dispatched; the returned task is not awaited.
            e.Value.IsPending = false;
        }
        /// <summary>
        /// Handler for the ContentRendered event, separate from the override of the same name
        /// above.
        /// </summary>
        void OnContentRendered(object sender, EventArgs e)
        {
            App.Current.HandleCommandLineOptions();
        }

        /// <summary>
        /// Clamps the saved position into the virtual screen. Left leaves room for the window's
        /// Width at that moment, and Top stays at least 64 px above the bottom edge. Example:
        /// screen top 0, height 1080, saved Y 2000: min(2000, 1016) = 1016, then max(0, 1016) =
        /// 1016.
        /// </summary>
        void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null)
            {
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64d));
                this.Width = info.Width;
                this.Height = info.Height;

                // Only the maximized state is restored; any other saved state leaves WindowState
                // as it is.
                if (DialogInfo.DialogState.Maximized == info.State)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
        }
        /// <summary>
        /// Stamps the current maximized or normal state onto the reported placement before storing
        /// it in the app state.
        /// </summary>
        void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            e.State = WindowState.Maximized == this.WindowState ? DialogInfo.DialogState.Maximized : DialogInfo.DialogState.Normal;
            AppResources.ConfigurationManager.AppState.MainWindowInfo = e;
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Forwarded to App only after the base call has created the window's native source.
            App.OnMainWindowSourceInitialized(this, EventArgs.Empty);
        }

        /// <summary>
        /// A dependency property, so XAML bindings on SelectedMode update when the user-state
        /// handler sets it.
        /// </summary>
        public static readonly DependencyProperty SelectedModeProperty = DependencyProperty.Register("SelectedMode", typeof(ModeViewModel), typeof(MainWindow), new PropertyMetadata(null));
        public ModeViewModel SelectedMode
        {
            get => (ModeViewModel)GetValue(SelectedModeProperty);
            set => SetValue(SelectedModeProperty, value);
        }

        private class PercentageToFractionConverter : IValueConverter
        {
            /// <summary>
            /// A null progress counts as 0. One-way only; ConvertBack throws.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ((double?)value ?? 0) / 100.0;
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>
        /// values[0] is the trigger mode and values[1] the running flag. Stopped gives None;
        /// running in AutoRepeat or Run gives Indeterminate; running in any other mode gives
        /// Normal.
        /// </summary>
        private class TriggerToTaskbarProgressStateConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var triggerMode = (UnifyShared.Enums.Trigger)values[0];
                var autoRepeat = triggerMode == UnifyShared.Enums.Trigger.AutoRepeat || triggerMode == UnifyShared.Enums.Trigger.Run;

                var isRunning = (bool)values[1];
                if (!isRunning)
                {
                    return TaskbarItemProgressState.None;
                }
                else
                {
                    return autoRepeat ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.Normal;
                }
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }
}
