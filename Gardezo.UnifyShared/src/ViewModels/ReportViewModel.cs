/*
 * Presents one report for editing. It wraps a ReportModel and offers commands to build a PDF,
 * open, save, merge, share, clear and reorder the report, plus multi-item selection actions and
 * the report's header fields. The constructor subscribes to the shared app state, the identity,
 * the navigation view model and the model. Those events refresh formatting units, command enabled
 * states, the header bindings and the Items list, which mirrors Model.ItemModels index for index.
 * Long operations set IsLoading, which disables most toolbar commands until it is cleared.
 * Per-item selection is counted on demand, and a suppression flag lets bulk changes notify only
 * once.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.Report.Version2.Pdf;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// Most commands are built lazily in their getters and cached in the fields below. ClearCommand
    /// and ToggleExpandDetailsCommand are the exceptions: the constructor assigns them through
    /// public setters.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ReportViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region "Private data"

        /// <summary>
        /// Each cached command is the instance the view binds to, so RaiseCanExecuteChanged must
        /// reach this same object rather than a new one.
        /// </summary>
        private RelayCommand m_pdfCommand;
        private RelayCommand m_openCommand;
        private RelayCommand m_saveCommand;
        private RelayCommand m_mergeCommand;
        private RelayCommand m_shareCommand;

        private FormatOptions m_formatOptions;
        private bool m_isLoading = false; // Must match 'get' value

        /// <summary>
        /// Stays null until the constructor's first OnItemModelsChanged call builds it, which is
        /// why several readers null-check Items.
        /// </summary>
        private ObservableCollection<ReportItemViewModel> m_items;
        private RelayCommand m_clearCommand;
        private RelayCommand<ReorderArgs> m_reorderCommand;
        private ReportItemViewModel m_selectedItem;

        private bool m_isSelectionMode = false;
        /// <summary>
        /// Only SetAllSelected and SelectItemsWithTag set this to true, and each sets it back to
        /// false before its single NotifySelectionChanged call.
        /// </summary>
        private bool m_suppressSelectionNotification = false; //batch apply: notify count/cannot-execute once at the end, not per item or per command

        private RelayCommand m_toggleSelectionModeCommand;
        private RelayCommand m_selectAllCommand;
        private RelayCommand m_clearSelectionCommand;
        private RelayCommand m_deleteSelectedCommand;
        private RelayCommand m_moveSelectedToNewFileCommand;
        private RelayCommand m_copySelectedToNewFileCommand;
        private RelayCommand m_selectByTagCommand;
        private RelayCommand m_findReplaceTagsCommand;

        /// <summary>
        /// One flag drives both detail panels; IsSiteReport decides which of the two derived
        /// properties reports it.
        /// </summary>
        private bool m_isDetailsExpanded = false;
        private RelayCommand m_toggleDetailsCommand;

        #endregion

        #region "ICommand properties

        /// <summary>
        /// Enabled only while the side navigation is pinned or hidden and no other operation is
        /// loading; most toolbar commands share this gate.
        /// </summary>
        public RelayCommand PdfCommand
        {
            get
            {
                return m_pdfCommand ??
                    (m_pdfCommand = new RelayCommand(async () =>
                    {
                        AppResources.Sentry.TrackEvent("Report.Pdf");
                        // Setting IsLoading raises can-execute changes, so the gated commands
                        // disable for the duration of the PDF build.
                        IsLoading = true;
                        try
                        {
                            Directory.CreateDirectory(AppResources.TempDirectory);
                            // Building the file and opening the viewer run on a thread-pool
                            // thread. An exception thrown there is rethrown at the await and
                            // reaches the catch below.
                            await Task.Run(() => {
                                string filePath = Path.Combine(AppResources.TempDirectory, Model.GenerateDefaultFileName() + ".pdf");
                                Model.GenerateTestReport(filePath);
                                AppResources.FileViewer.View("application/pdf", filePath);
                            }); // Run as Task on another thread
                        }
                        catch (Exception ex)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false );
                        }
                        // Reached both after success and after any caught exception, because the
                        // catch handles every Exception type.
                        IsLoading = false;
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }

        public RelayCommand OpenCommand
        {
            get
            {
                return m_openCommand ??
                    (m_openCommand = new RelayCommand(async () =>
                    {
                        // Declining the prompt ends the command without touching IsLoading or the
                        // current report.
                        if (await AppResources.Popupper.Prompt("Reports_OpenReport", "Reports_NotSaved_Confirmation", "Continue", "Cancel"))
                        {
                            AppResources.Sentry.TrackEvent("Report.Open");
                            IsLoading = true;
                            try
                            {
                                FileResult result = await AppResources.FileBrowser.OpenFile(new FileRequest()
                                {
                                    Title = Strings.T("Reports_OpenReport"),
                                    FileExtension = ".zip",
                                    FileExtensionDescription = Strings.T("Report_ReportArchives"),
                                    Directory = AppResources.ConfigurationManager.AppState.ReportsDirectory,
                                    DefaultDirectory = AppResources.DefaultReportsDirectory
                                }); // Display OS open file dialog
                                // The chosen folder is remembered before loading begins, so it
                                // persists even if the load then fails.
                                AppResources.ConfigurationManager.AppState.ReportsDirectory = result.Directory;
                                await Model.OpenAsync(result.Open());
                            }
                            catch (TaskCanceledException) { }
                            catch (AggregateException ax) when (ax.Message.Contains("Unsupported report file format"))
                            {
                                // Only an AggregateException whose message contains that text gets
                                // this specific error. Every other exception falls through to the
                                // generic system notification.
                                AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error, Strings.T("Reports_OpenReport"),
                                    Strings.T("Reports_FailedToOpenReport"), ax.ToString()));
                            }
                            catch (Exception ex)
                            {
                                AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false);
                            }
                            finally
                            {
                                // The finally block clears IsLoading. OnReportModelPropertyChanged
                                // also clears it when a new Bundle arrives.
                                IsLoading = false;
                            }
                        }
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return m_saveCommand ??
                    (m_saveCommand = new RelayCommand(async () =>
                    {
                        AppResources.Sentry.TrackEvent("Report.Save");
                        IsLoading = true;
                        try
                        {
                            // Save to temporary file
                            Directory.CreateDirectory(AppResources.TempDirectory);
                            // The report is written to a temporary zip first. The save dialog then
                            // receives that already-written file through TemporaryFileName.
                            string temporaryFileName = Path.Combine(AppResources.TempDirectory, Model.GenerateDefaultFileName() + ".zip");
                            Model.Save(temporaryFileName);
                            FileResult result = await AppResources.FileBrowser.SaveFile(new FileRequest()
                            {
                                TemporaryFileName = temporaryFileName,
                                Title = Strings.T("Reports_SaveReport"),
                                FileExtension = ".zip",
                                FileExtensionDescription = Strings.T("Report_ReportArchives"),
                                Directory = AppResources.ConfigurationManager.AppState.ReportsDirectory,
                                DefaultDirectory = AppResources.DefaultReportsDirectory
                            });
                            // Runs only if SaveFile returns without throwing, so a cancelled
                            // dialog leaves the remembered folder unchanged.
                            AppResources.ConfigurationManager.AppState.ReportsDirectory = result.Directory;
                        }
                        catch (TaskCanceledException) { }
                        catch (Exception ex)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false);
                        }
                        finally
                        {
                            IsLoading = false;
                        }
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }

        /// <summary>
        /// Unlike Open, merging asks for no confirmation, because it adds to the current report
        /// instead of replacing it.
        /// </summary>
        public RelayCommand MergeCommand
        {
            get
            {
                return m_mergeCommand ??
                    (m_mergeCommand = new RelayCommand(async () =>
                    {
                        AppResources.Sentry.TrackEvent("Report.Merge");
                        IsLoading = true;
                        try
                        {
                            FileResult result = await AppResources.FileBrowser.OpenFile(new FileRequest()
                            {
                                Title = Strings.T("Reports_MergeReport"),
                                FileExtension = ".zip",
                                FileExtensionDescription = Strings.T("Report_ReportArchives"),
                                Directory = AppResources.ConfigurationManager.AppState.ReportsDirectory,
                                DefaultDirectory = AppResources.DefaultReportsDirectory
                            }); // Display OS open file dialog
                            AppResources.ConfigurationManager.AppState.ReportsDirectory = result.Directory;
                            // The check is case-insensitive because of ToLower, so "A.ZIP" passes.
                            // Any other extension returns silently, and the finally block still
                            // clears IsLoading.
                            if (!result.FileName.ToLower().EndsWith(".zip") && !result.FileName.ToLower().EndsWith(".rpt")) // Also accepts V1.0 (Unify) .rpt file format
                                return; // Like Cancel (ignore)
                            await Model.MergeAsync(result.Open());
                        }
                        catch (TaskCanceledException) { }
                        catch (AggregateException ax) when (ax.Message.Contains("Unsupported report file format"))
                        {
                            AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error, Strings.T("Reports_MergeReport"),
                                Strings.T("Reports_FailedToMergeReport"), ax.ToString()));
                        }
                        catch (Exception ex)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false);
                        }
                        finally
                        {
                            IsLoading = false;
                        }
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }

        public RelayCommand ShareCommand
        {
            get
            {
                return m_shareCommand ??
                    (m_shareCommand = new RelayCommand(async () =>
                    {
                        // Share never sets IsLoading, and Model.Save runs synchronously on the
                        // calling thread before the platform sender is handed the zip.
                        AppResources.Sentry.TrackEvent("Report.Share");
                        Directory.CreateDirectory(AppResources.TempDirectory);
                        string temporaryFileName = Path.Combine(AppResources.TempDirectory, Model.GenerateDefaultFileName() + ".zip");
                        try
                        {
                            // Only the save and send calls sit inside this try block.
                            Model.Save(temporaryFileName);
                            AppResources.FileSender.Send("application/zip", temporaryFileName, Strings.T("Reports_ShareReport"));
                        }
                        catch (Exception ex)
                        {
                            AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false);
                        }
                    }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }
        #endregion
        #region "Model and Properties"

        public ReportModel Model { get; protected set; }

        /// <summary>
        /// The order matters here. AppState must be assigned before OnAppStatePropertyChanged reads
        /// it, and that call runs while Items is still null, so it only fills FormatOptions.
        /// </summary>
        public ReportViewModel(ReportModel model)
        {
            Model = model;
            AppState = AppResources.ConfigurationManager.AppState; // Use the global instance
            AppState.PropertyChanged += new PropertyChangedEventHandler(OnAppStatePropertyChanged);
            AppState.Identity.PropertyChanged += new PropertyChangedEventHandler(OnIdentityPropertyChanged); // Also raise can-execute state chanage for these
            // A null property name takes the "everything changed" branch, copying all three units
            // into FormatOptions.
            OnAppStatePropertyChanged(this, new PropertyChangedEventArgs(null)); // Update formatting-related values
            model.PropertyChanged += new PropertyChangedEventHandler(OnReportModelPropertyChanged);
            AppResources.NavigationViewModel.PropertyChanged += new PropertyChangedEventHandler(OnNavigationViewModelPropertyChanged); // Prevent actions via the side nav menu until a task is complete!
            Model.ItemModelsChanged += new ReportModel.ItemModelsChangedHandler(OnItemModelsChanged);
            // Passing the same collection as both old and new first detaches and then attaches the
            // handler, so it is subscribed exactly once. The forced Reset then builds Items.
            OnItemModelsChanged(Model, Model.ItemModels, Model.ItemModels); // Update ViewModels and handle the event for new data (and items modified while detached)

            // Model.Clear runs only after the user answers yes; any change to Items then arrives
            // through the model's collection events.
            ClearCommand = new RelayCommand(async () =>
            {
                // Prompt to save, etc.
                if (await AppResources.Popupper.Prompt("Reports_NewReport", "Reports_NewReportConfirmation", "Yes", "No"))
                {
                    AppResources.Sentry.TrackEvent("Report.Clear");
                    Model.Clear();
                }
            }, () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading);

            // This command has no can-execute predicate, so it stays enabled even while loading.
            ToggleExpandDetailsCommand = new RelayCommand(() => IsDetailsExpanded = !IsDetailsExpanded);

        }

        /// <summary>
        /// An empty or null property name means all properties changed, so it also triggers a
        /// refresh.
        /// </summary>
        private void OnNavigationViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "NavPinned" || e.PropertyName == "NavVisible") RaiseCanExecuteChanged();
        }

        private void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "State") RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The refresh is marshalled to the main thread because these handlers can fire from other
        /// threads. Calling each getter here also creates any command not yet built.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                OpenCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
                ShareCommand.RaiseCanExecuteChanged();
                PdfCommand.RaiseCanExecuteChanged();
                ClearCommand.RaiseCanExecuteChanged();
                MergeCommand.RaiseCanExecuteChanged();
                ReorderCommand.RaiseCanExecuteChanged();
                // Items which can be selected will check nav state, so need to also update their state
                ToggleSelectionModeCommand.RaiseCanExecuteChanged();
                SelectAllCommand.RaiseCanExecuteChanged();
                ClearSelectionCommand.RaiseCanExecuteChanged();
                DeleteSelectedCommand.RaiseCanExecuteChanged();
                MoveSelectedToNewFileCommand.RaiseCanExecuteChanged();
                CopySelectedToNewFileCommand.RaiseCanExecuteChanged();
                SelectByTagCommand.RaiseCanExecuteChanged();
                FindReplaceTagsCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Holds the global instance whose PropertyChanged and Identity events the constructor
        /// subscribes to.
        /// </summary>
        private AppStateModel AppState { get; set; }

        /// <summary>
        /// Created once, with the local time zone captured at that moment. The same instance is
        /// passed to every item view model, so unit changes written into it reach all items without
        /// rebuilding them.
        /// </summary>
        public FormatOptions FormatOptions => m_formatOptions ?? (m_formatOptions = new FormatOptions()
        {
            TimeZone = TimeZoneInfo.Local.Id
        });
        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // For example, a DistanceUnit change copies all three units from AppState, then asks
            // each item's edit view model, if it has one, to refresh its labels.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "DistanceUnit" || e.PropertyName == "FrequencyUnit" || e.PropertyName == "PIMUnit")
            {
                // Update formatting values
                FormatOptions.DistanceUnit = AppState.DistanceUnit;
                FormatOptions.FrequencyUnit = AppState.FrequencyUnit;
                FormatOptions.PIMUnit = AppState.PIMUnit;
                // Update view models
                if (Items != null) // E.g. when loading
                    foreach (ReportItemViewModel i in Items)
                        i.EditViewModel?.UpdateLabels(); // Raise property changed for 'Unit' properties (e.g. measured values) to use new AppState
            }
        }
        #endregion

        /// <summary>
        /// The view model does no editing itself. An item's EditCommand raises this event and
        /// whoever subscribes opens the editor.
        /// </summary>
        [Preserve(AllMembers = true)]
        public delegate void EditItemRequestHandler(ReportViewModel sender, ReportItemViewModel vm);
        public event EditItemRequestHandler EditItemRequest;
        /// <summary>
        /// Each item receives the shared FormatOptions and a back-reference to this view model,
        /// which it can use to reach OnItemSelectionChanged.
        /// </summary>
        private ReportItemViewModel CreateItemViewModel(ReportItemModel model)
        {
            return new ReportItemViewModel(model, FormatOptions, this)
            {
                EditCommand = new RelayCommand<ReportItemViewModel>((ReportItemViewModel vm) =>
                {
                    EditItemRequest?.Invoke(this, vm);
                }),
                DeleteCommand = new RelayCommand<ReportItemViewModel>((ReportItemViewModel vm) =>
                {
                    // The ID is read before removal. Removing from ItemModels fires the collection
                    // handler, which removes and disposes the matching item view model.
                    Guid id = vm.Model.Item.ID;
                    Model.ItemModels.Remove(vm.Model);
                    Model.Bundle.RemoveItem(CurrentReport, id);
                    Model.Bundle.Serialize(); // Serialize the data after removing the item
                },(ReportItemViewModel vm) => vm == null || !vm.IsEditing)
            };
        }

        // Serialize any unsaved changes (e.g. added/removed/modified item)
        public void Save()
        {
            // Writes the bundle's current state. Header edits and the bulk item operations shown
            // here do not serialize on their own.
            Model.Bundle.Serialize();
        }

        private void OnReportModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to a non-null Bundle, because the header getters raised below
            // dereference CurrentReport. It re-raises every header binding, then clears IsLoading,
            // which ends the loading state begun by Open or Merge.
            if (!string.IsNullOrEmpty(e?.PropertyName) && e.PropertyName == "Bundle" && Model.Bundle != null)
            {
                RaisePropertyChanged("Site");
                RaisePropertyChanged("Operator");
                RaisePropertyChanged("Comment");
                RaisePropertyChanged("LocationDescription");
                RaisePropertyChanged("Description");
                RaisePropertyChanged("TestName");
                RaisePropertyChanged("DUTModel");
                RaisePropertyChanged("DUTSerialNumber");
                RaisePropertyChanged("ReportType");
                RaisePropertyChanged("IsSiteReport");
                RaisePropertyChanged("IsProductionDetailsExpanded");
                RaisePropertyChanged("IsSiteDetailsExpanded");
                IsLoading = false;
            }
        }

        /// <summary>
        /// Moves the collection subscription from the old list to the new one, then forces a full
        /// rebuild. A null on either side is skipped.
        /// </summary>
        private void OnItemModelsChanged(ReportModel sender, ObservableCollection<ReportItemModel> oldItems, ObservableCollection<ReportItemModel> newItems)
        {
            // Remove collection changed event from old data
            if (oldItems != null)
                oldItems.CollectionChanged -= OnItemModelsCollectionChanged;
            // Add collection changed event for new data
            if (newItems != null)
                newItems.CollectionChanged += OnItemModelsCollectionChanged;
            OnItemModelsCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); // Rebuild the item view models
        }

        /// <summary>
        /// Keeps Items aligned index for index with Model.ItemModels, always on the main thread
        /// because Items is bound to the UI.
        /// </summary>
        private void OnItemModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Execute on the main thread
            AppResources.MainThreadDispatcher.Invoke(() => {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    // A Reset discards the whole list and builds a fresh view model for every
                    // model. Assigning Items also refreshes the selection count.
                    Items = new ObservableCollection<ReportItemViewModel>(Model.ItemModels.Select(m => CreateItemViewModel(m)));
                }
                else
                {
                    // Remove old items at 'OldStartingIndex'
                    if (e.OldItems != null && e.OldItems.Count > 0)
                        for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; i++)
                        {
                            ReportItemViewModel vm = Items[i];
                            Items.RemoveAt(i);
                            vm.Dispose(); // Also removes subscription to model events
                        }
                    // Add new items at 'NewStartingIndex'
                    if (e.NewItems != null && e.NewItems.Count > 0)
                        for (int i = e.NewStartingIndex; i < e.NewStartingIndex + e.NewItems.Count; i++)
                            Items.Insert(i, CreateItemViewModel(Model.ItemModels[i]));
                }
            });
        }

        #region "Report tests"

        /// <summary>
        /// Set returns true only when the value actually changes, so repeated assignments of the
        /// same value do not re-evaluate the commands.
        /// </summary>
        public bool IsLoading
        {
            get { return m_isLoading; }
            protected set { if (Set(ref m_isLoading, value)) RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Null whenever the model has no bundle.
        /// </summary>
        public Gardezo.Report.Version2.Report CurrentReport => Model.Bundle?.Report;

        public ObservableCollection<ReportItemViewModel> Items
        {
            get { return m_items; }
            // The selection count and command states are refreshed on every assignment, including
            // a new list with nothing selected.
            protected set { Set(ref m_items, value); NotifySelectionChanged(); }
        }

        public RelayCommand ClearCommand
        {
            get { return m_clearCommand; }
            set { Set(ref m_clearCommand, value); }
        }

        public RelayCommand<ReorderArgs> ReorderCommand
        {
            get
            {
                return m_reorderCommand ??
                    (m_reorderCommand = new RelayCommand<ReorderArgs>((ReorderArgs args) =>
                    {
                        AppResources.Sentry.TrackEvent("Report.Reorder");
                        // The item is captured by the old index before the bundle order is changed
                        // by ID. The observable list is then reordered, and the two collection
                        // events recreate its view model at the new position.
                        ReportItemModel item = Model.ItemModels[args.OldIndex];
                        Model.MoveItem(item.Item.ID, args.NewIndex);
                        // NewIndex applies after the removal. For example, with four items,
                        // OldIndex 0 and NewIndex 2 take out item 0, leaving three, then insert it
                        // at position 2.
                        Model.ItemModels.RemoveAt(args.OldIndex);
                        Model.ItemModels.Insert(args.NewIndex, item);
                    }, (ReorderArgs args) => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && !IsLoading));
            }
        }

        public ReportItemViewModel SelectedItem
        {
            get { return m_selectedItem; }
            set { Set(ref m_selectedItem, value); }
        }

        #region "Selection"

        public bool IsSelectionMode
        {
            get { return m_isSelectionMode; }
            set
            {
                // Set returns false for an unchanged value, so the clear, notify and tracking
                // steps run only on a real toggle.
                if (Set(ref m_isSelectionMode, value))
                {
                    if (!value)
                        SetAllSelected(false); // Leaving selection mode clears any existing selection
                    NotifySelectionChanged();
                    AppResources.Sentry.TrackEvent(value ? "Report.Select.On" : "Report.Select.Off");
                }
            }
        }

        /// <summary>
        /// Recounted on every read by scanning all items, and 0 when Items is null.
        /// </summary>
        public int SelectedCount => Items?.Count(i => i.IsSelected) ?? 0;

        public string SelectedCountText => string.Format(Strings.T("Reports_SelectedCount"), SelectedCount);

        /// <summary>
        /// Items call this when their selection changes. During a batch it returns early, and the
        /// batch notifies once at its end.
        /// </summary>
        public void OnItemSelectionChanged()
        {
            // While a batch apply is in progress (e.g. "select by tag"), defer the notification/state refresh
            // until it completes, rather than raising property changed and command re-evaluation once per item.
            if (m_suppressSelectionNotification)
                return;
            NotifySelectionChanged();
        }

        /// <summary>
        /// Property-changed events are raised on the calling thread, while the five
        /// selection-dependent commands are refreshed on the main thread.
        /// </summary>
        private void NotifySelectionChanged()
        {
            RaisePropertyChanged(() => SelectedCount);
            RaisePropertyChanged(() => SelectedCountText);
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                SelectAllCommand.RaiseCanExecuteChanged();
                ClearSelectionCommand.RaiseCanExecuteChanged();
                DeleteSelectedCommand.RaiseCanExecuteChanged();
                MoveSelectedToNewFileCommand.RaiseCanExecuteChanged();
                CopySelectedToNewFileCommand.RaiseCanExecuteChanged();
            });
        }

        // Set the selection on every item (without notifying per item)
        private void SetAllSelected(bool selected)
        {
            if (Items == null)
                return;
            m_suppressSelectionNotification = true;
            foreach (ReportItemViewModel item in Items)
                item.IsSelected = selected;
            m_suppressSelectionNotification = false;
            NotifySelectionChanged(); // Update the count and command states once for the whole operation
        }

        /// <summary>
        /// Returns a new list of IDs at the moment of the call, so a later selection change cannot
        /// alter an operation already under way. Returns an empty list when Items is null.
        /// </summary>
        private List<Guid> SelectedIds() => Items?
            .Where(i => i.IsSelected)
            .Select(i => i.Model.Item.ID)
            .ToList() ?? new List<Guid>();

        /// <summary>
        /// Gated only on IsLoading, not on the navigation state.
        /// </summary>
        public RelayCommand ToggleSelectionModeCommand =>
            m_toggleSelectionModeCommand ?? (m_toggleSelectionModeCommand = new RelayCommand(
                () => IsSelectionMode = !IsSelectionMode,
                () => !IsLoading));

        /// <summary>
        /// Enabled only while at least one item is unselected; with three items all selected, it
        /// disables.
        /// </summary>
        public RelayCommand SelectAllCommand =>
            m_selectAllCommand ?? (m_selectAllCommand = new RelayCommand(
                () => SetAllSelected(true),
                () => (Items?.Count ?? 0) > 0 && SelectedCount < (Items?.Count ?? 0)));

        public RelayCommand ClearSelectionCommand =>
            m_clearSelectionCommand ?? (m_clearSelectionCommand = new RelayCommand(
                () => SetAllSelected(false),
                () => SelectedCount > 0));

        public RelayCommand DeleteSelectedCommand =>
            m_deleteSelectedCommand ?? (m_deleteSelectedCommand = new RelayCommand(async () =>
            {
                // IDs are captured before the prompt, so the deletion uses the selection as it was
                // when the command started.
                List<Guid> ids = SelectedIds();
                if (ids.Count == 0)
                    return;
                if (await AppResources.Popupper.Prompt("Reports_DeleteSelected_Title", "Reports_DeleteSelected_Message", "Remove", "Cancel"))
                {
                    AppResources.Sentry.TrackEvent("Report.DeleteSelected");
                    Model.DeleteItems(ids);
                    // Leaving selection mode also clears any leftover selection flags and tracks
                    // the mode change.
                    IsSelectionMode = false;
                }
            }, () => SelectedCount > 0 && !IsLoading));

        private bool NavReady => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible; // Same gate as the rest of the toolbar

        // Shared by 'move' and 'copy' - both create a new file from the selection; 'move' also removes them from this one
        private async Task ExportSelectedToNewFileAsync(bool removeFromSource, string sentryEvent, string dialogTitleKey)
        {
            List<Guid> ids = SelectedIds();
            if (ids.Count == 0)
                return;
            AppResources.Sentry.TrackEvent(sentryEvent);
            IsLoading = true;
            try
            {
                Directory.CreateDirectory(AppResources.TempDirectory);
                string temporaryFileName = Path.Combine(AppResources.TempDirectory, Model.GenerateDefaultFileName() + ".zip");
                // Exports exactly the IDs captured above, not whatever is selected later.
                await Model.ExportItemsAsync(ids, temporaryFileName); // Has its own task so we don't block the UI
                FileResult result = await AppResources.FileBrowser.SaveFile(new FileRequest()
                {
                    TemporaryFileName = temporaryFileName,
                    Title = Strings.T(dialogTitleKey),
                    FileExtension = ".zip",
                    FileExtensionDescription = Strings.T("Report_ReportArchives"),
                    Directory = AppResources.ConfigurationManager.AppState.ReportsDirectory,
                    DefaultDirectory = AppResources.DefaultReportsDirectory
                });
                AppResources.ConfigurationManager.AppState.ReportsDirectory = result.Directory;
                // Deletion happens only after SaveFile returns. If any earlier step throws,
                // including a TaskCanceledException, the items stay and selection mode remains on.
                if (removeFromSource)
                    Model.DeleteItems(ids); // Remove only once the new file is safely saved
                IsSelectionMode = false;
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public RelayCommand MoveSelectedToNewFileCommand =>
            m_moveSelectedToNewFileCommand ?? (m_moveSelectedToNewFileCommand = new RelayCommand(
                async () => await ExportSelectedToNewFileAsync(true, "Report.MoveToNewFile", "Reports_MoveToNewFile"),
                () => SelectedCount > 0 && NavReady && !IsLoading));

        public RelayCommand CopySelectedToNewFileCommand =>
            m_copySelectedToNewFileCommand ?? (m_copySelectedToNewFileCommand = new RelayCommand(
                async () => await ExportSelectedToNewFileAsync(false, "Report.CopyToNewFile", "Reports_CopyToNewFile"),
                () => SelectedCount > 0 && NavReady && !IsLoading));

        #region "Selection by Tag"

        // Selects (does NOT deselect) every item carrying 'tag' - entering selection mode if needed
        private void SelectItemsWithTag(string tag)
        {
            // Returns early on a null Items list or an empty tag.
            if (Items == null || string.IsNullOrEmpty(tag))
                return;
            // Entering selection mode raises its own notification here, before the batch starts.
            if (!IsSelectionMode)
                IsSelectionMode = true;
            m_suppressSelectionNotification = true; // Batch the property/command notifications
            foreach (ReportItemViewModel item in Items)
                if (item.Model?.Tags != null && item.Model.Tags.Any(t => string.Equals(t, tag, StringComparison.Ordinal)))
                    item.IsSelected = true;
            m_suppressSelectionNotification = false;
            NotifySelectionChanged(); //update the count / cannot-execute state once, at the end
        }

        public RelayCommand SelectByTagCommand =>
            m_selectByTagCommand ?? (m_selectByTagCommand = new RelayCommand(async () =>
            {
                // Only tags the model reports as in use are offered. If there are none, the user
                // sees an alert instead of an empty chooser.
                IReadOnlyList<string> tags = Model.GetTagsInUse();
                if (tags.Count == 0)
                {
                    await AppResources.Popupper.Alert("Reports_SelectByTag_Title", "Reports_NoTags_Message", "OK");
                    return;
                }
                string chosen = await AppResources.Popupper.Action(Strings.T("Reports_SelectByTag_Title"), Strings.T("Cancel"), null, tags.ToArray());
                // A null or empty choice ends the command without selecting anything.
                if (string.IsNullOrEmpty(chosen))
                    return;
                AppResources.Sentry.TrackEvent("Report.SelectByTag");
                SelectItemsWithTag(chosen);
            }, () => (Items?.Count ?? 0) > 0 && !IsLoading));

        #endregion

        #region "Find / Replace Tags"

        [Preserve(AllMembers = true)]
        public delegate void FindReplaceTagsRequestHandler(ReportViewModel sender); //the view owns the dialog and handles the rename
        /// <summary>
        /// The view subscribes to this event; the command only raises it and tracks the request.
        /// </summary>
        public event FindReplaceTagsRequestHandler FindReplaceTagsRequest;

        /// <summary>
        /// Enabled only when the report has at least one item and no operation is loading.
        /// </summary>
        public RelayCommand FindReplaceTagsCommand =>
            m_findReplaceTagsCommand ?? (m_findReplaceTagsCommand = new RelayCommand(
                () => { AppResources.Sentry.TrackEvent("Report.FindReplaceTags"); FindReplaceTagsRequest?.Invoke(this); },
                () => (Items?.Count ?? 0) > 0 && !IsLoading));

        #endregion

        #endregion

        #endregion

        #region "Details"

        public bool IsDetailsExpanded
        {
            get { return m_isDetailsExpanded; }
            set
            {
                // The two panel properties derive from this flag, so both are re-raised whenever
                // it changes.
                if (Set(ref m_isDetailsExpanded, value))
                {
                    // Update dependent properties that need to refresh
                    RaisePropertyChanged("IsProductionDetailsExpanded");
                    RaisePropertyChanged("IsSiteDetailsExpanded");
                    AppResources.Sentry.TrackEvent(value ? "Report.Details.On" : "Report.Details.Off");
                }
            }
        }

        /// <summary>
        /// True only when details are expanded and the report is a site report; at most one of the
        /// two panel flags is true at a time.
        /// </summary>
        public bool IsSiteDetailsExpanded
        {
            get { return m_isDetailsExpanded && IsSiteReport; }
        }

        public bool IsProductionDetailsExpanded
        {
            get { return m_isDetailsExpanded && !IsSiteReport; }
        }

        /// <summary>
        /// Reads CurrentReport without a null check. It is only meaningful once the model has a
        /// bundle, which is why the Bundle handler raises it only after checking for one.
        /// </summary>
        public bool IsSiteReport
        {
            get { return CurrentReport.ReportType == ReportType.SiteTestReport; }
        }

        /// <summary>
        /// Each header property writes straight into the current report object and raises its own
        /// change event; persisting the value is left to Save.
        /// </summary>
        public string Site
        {
            get { return CurrentReport.Site; }
            set { CurrentReport.Site = value; RaisePropertyChanged("Site"); }
        }
        public string Description
        {
            get { return CurrentReport.Description; }
            set { CurrentReport.Description = value; RaisePropertyChanged("Description"); }
        }
        public string TestName
        {
            get { return CurrentReport.TestName; }
            set { CurrentReport.TestName = value; RaisePropertyChanged("TestName"); }
        }
        public string DUTModel
        {
            get { return CurrentReport.DUTModel; }
            set { CurrentReport.DUTModel = value; RaisePropertyChanged("DUTModel"); }
        }
        public string DUTSerialNumber
        {
            get { return CurrentReport.DUTSerialNumber; }
            set { CurrentReport.DUTSerialNumber = value; RaisePropertyChanged("DUTSerialNumber"); }
        }
        public ReportType ReportType
        {
            get { return CurrentReport.ReportType; }
            // Changing the type also raises IsSiteReport and the expanded-panel properties, as
            // they depend on it.
            set { CurrentReport.ReportType = value; RaisePropertyChanged("ReportType"); RaisePropertyChanged("IsSiteReport"); RaisePropertyChanged("IsProductionDetailsExpanded"); RaisePropertyChanged("IsSiteDetailsExpanded"); }
        }
        public string Operator
        {
            get { return CurrentReport.Operator; }
            set { CurrentReport.Operator = value; RaisePropertyChanged("Operator"); }
        }
        public string Comment
        {
            get { return CurrentReport.Comment; }
            set { CurrentReport.Comment = value; RaisePropertyChanged("Comment"); }
        }
        public string LocationDescription
        {
            get { return CurrentReport.LocationDescription; }
            set { CurrentReport.LocationDescription = value; RaisePropertyChanged("LocationDescription"); }
        }

        /// <summary>
        /// The constructor assigns this command, which toggles IsDetailsExpanded.
        /// </summary>
        public RelayCommand ToggleExpandDetailsCommand
        {
            get { return m_toggleDetailsCommand; }
            set { Set(ref m_toggleDetailsCommand, value); }
        }
        #endregion
    }
}
