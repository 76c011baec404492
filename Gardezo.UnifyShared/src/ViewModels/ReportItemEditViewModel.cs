/*
 * Edits one report item: its comment, its tags, its limits and its plot. The constructor copies
 * the model's comment and wraps the item's tags. After that, every edit sets IsModified: tag
 * changes, comment text, and the limit, axis, marker, trace and channel events of a plot that is
 * loaded only when first requested. Separate flags remember whether the plot or the limits
 * changed, so Save writes only those parts back before it stores the comment and tags, reloads the
 * item and serializes the bundle. Discard only clears IsModified, and both commands raise
 * CloseRequest, while Dispose unhooks the tag handler and unloads the plot.
 */
namespace Gardezo.UnifyShared.ViewModels;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Models;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using MathPoint = Gardezo.Platform.PointD;
using Label = Gardezo.Report.Version2.Label;
using ReportLimit = Gardezo.Report.Version2.Limit;
using ReportTestResult = Gardezo.Report.Version2.TestResult;

[Preserve(AllMembers = true)]
public class ReportItemEditViewModel : ViewModelBase, IDisposable
{
    public event EventHandler CloseRequest;

    private List<KeyValuePair<Label, string>> m_labels;
    /// <summary>
    /// Kept apart from Labels so OnLimitsChanged can rebuild just this text from edited limits; it
    /// stays null until UpdateLabels finds a limits label or the limits change.
    /// </summary>
    private KeyValuePair<Label, string>? m_limitsLabel;

    public ReportItemEditViewModel(ReportItemModel model, FormatOptions formatOptions)
    {
        Model = model;
        FormatOptions = formatOptions;
        // Items that are not a TestPoint get an empty list, so TagsViewModel always has a Tags
        // collection to hook.
        this.TagsViewModel = new ReportTagsViewModel((model.Item as TestPoint)?.Tags ?? new List<string>());
        this.TagsViewModel.Tags.CollectionChanged += OnTagsCollectionChanged;
        // Assigned to the field rather than through Comment, so the starting value does not mark
        // the item as modified.
        m_comment = model.Comment;
    }

    public void Dispose()
    {
        // The tag handler is detached before the tags view model is disposed, and UnloadPlot then
        // releases any loaded channel.
        this.TagsViewModel.Tags.CollectionChanged -= OnTagsCollectionChanged;
        this.TagsViewModel.Dispose();
        UnloadPlot();
    }

    public ReportItemModel Model { get; protected set; }
    /// <summary>
    /// The labels are regenerated only when Set sees a different value, which is how the
    /// constructor's assignment normally builds the first labels.
    /// </summary>
    public FormatOptions FormatOptions { get => m_formatOptions; set { if (this.Set(ref m_formatOptions, value)) UpdateLabels(); } }
    public ReportTagsViewModel TagsViewModel { get => m_tagsViewModel; set => this.Set(ref m_tagsViewModel, value); }
    public List<KeyValuePair<Label, string>> Labels { get => m_labels; private set => this.Set(ref m_labels, value); }
    public KeyValuePair<Label, string>? LimitsLabel { get => m_limitsLabel; private set => this.Set(ref m_limitsLabel, value); }

    /// <summary>
    /// Save is enabled only while IsModified is true; the IsModified setter requeries this whenever
    /// the flag changes.
    /// </summary>
    public RelayCommand SaveCommand => m_saveCommand ?? (m_saveCommand = new RelayCommand(() =>
    {
        AppResources.Sentry.TrackEvent("Report.Edit.Save");
        this.Save();
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }, () => IsModified));

    /// <summary>
    /// Discard leaves the model untouched and only clears IsModified, which also disables Save.
    /// </summary>
    public RelayCommand DiscardCommand => m_discardCommand ?? (m_discardCommand = new RelayCommand(() =>
    {
        AppResources.Sentry.TrackEvent("Report.Edit.Discard");
        IsModified = false;
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }));

    /// <summary>
    /// In edit mode this renders the channel's print version into image bytes that ImageSource then
    /// prefers, and returns to preview. In preview it loads the plot on a worker thread the first
    /// time (Channel null) and reuses the loaded channel on later toggles. The command is enabled
    /// only when the model has plot data.
    /// </summary>
    public RelayCommand ToggleEditPlotCommand => m_toggleEditPlotCommand ?? (m_toggleEditPlotCommand = new RelayCommand(async () =>
    {
        if (EditingPlot)
        {
            AppResources.Sentry.TrackEvent("Report.Edit.Preview");
            m_preview = Bundle.CreatePlot(new List<OxyPlot.PlotModel>{ this.Channel.Model.PrintVersion }, 1600, 800);
            this.RaisePropertyChanged(nameof(ImageSource));
            EditingPlot = false;
        }
        else
        {
            AppResources.Sentry.TrackEvent("Report.Edit.Plot");
            if (this.Channel == null)
            {
                IsLoading = true;
                var upgradeResult = await Task.Run(() => LoadPlot());
                IsLoading = false;
                // Edit mode is entered only on a successful load, but notifications from the load
                // are posted in either case.
                EditingPlot = upgradeResult.Success;
                foreach (var n in upgradeResult.Notifications)
                {
                    AppResources.NotificationManager.AddNotification(n);
                }
            }
            else
            {
                EditingPlot = true;
            }
        }
    }, () => Model.HasPlotData));

    public string ToggleEditPlotButtonText => EditingPlot ? "Preview" : "EditPlot";
    public string BackButtonText => IsModified ? "Cancel" : "Back";

    public RelayCommand CancelPlotEditCommand => m_cancelPlotEditCommand ?? (m_cancelPlotEditCommand = new RelayCommand(() =>
    {
        EditingPlot = false;
    }));

    /// <summary>
    /// Runs on a worker thread. It builds a fresh state and mode model around channel 1, and on
    /// success wraps the channel and subscribes to each event that counts as an edit. IsModified is
    /// OR-ed with the load result so unsaved comment or tag edits survive loading.
    /// </summary>
    private UpgradeResult LoadPlot()
    {
        var state = new ReportStateModel();

        var appStateModel = new BasicModeModel(AppResources.ConfigurationManager.AppState, state, string.Empty);
        var chanModel = new ChannelModel(appStateModel, 1);
        var result = Model.LoadTraces(state, appStateModel, chanModel);

        if (result.Success)
        {
            Channel = new ChannelViewModel(chanModel, false) { ShowPortNames = false, ShowCalStatus = false };
            
            foreach (var trace in this.Channel.Traces)
                trace.LimitsConfiguration.LimitsChanged += OnLimitsChanged;
            foreach (var trace in chanModel.Traces)
                trace.PropertyChanged += OnTracePropertyChanged;
            foreach (var axis in this.Channel.Model.Plot.Axes)
                axis.AxisChanged += OnPlotAxisChanged;
            // Markers without a model are skipped; markers added later are hooked by
            // OnChannelPropertyChanged.
            foreach (var vm in Channel.Markers)
            {
                if (vm.Model != null)
                    vm.Model.PropertyChanged += OnMarkerPropertyChanged;
            }
            this.Channel.PropertyChanged += OnChannelPropertyChanged;
            m_plotIsModified = result.Modified;
            IsModified = IsModified || result.Modified;
        }
        
        return result;
    }

    /// <summary>
    /// Does nothing if no plot was loaded; clearing Channel makes the next toggle call LoadPlot
    /// again.
    /// </summary>
    private void UnloadPlot()
    {
        if (this.Channel != null)
        {
            IsLoading = true;
            foreach (var axis in Channel.Model.Plot.Axes)
                axis.AxisChanged -= OnPlotAxisChanged;
            this.Channel.PropertyChanged -= OnChannelPropertyChanged;
            foreach (var vm in Channel.Markers)
            {
                if (vm.Model != null)
                    vm.Model.PropertyChanged -= OnMarkerPropertyChanged;
            }
            foreach (var trace in Channel.Model.Traces)
                trace.PropertyChanged -= OnTracePropertyChanged;
            Channel.Model.Dispose();
            Channel.Dispose();
            Channel = null;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Built by OnLimitsChanged from the selected trace and written by Save only when
    /// m_limitsIsModified is set.
    /// </summary>
    private List<ReportLimit> m_newLimits;
    private List<ReportTestResult> m_newResults;

    /// <summary>
    /// The plot flag is cleared by Save only after the plot has actually been written.
    /// </summary>
    private bool m_plotIsModified = false;
    private bool m_limitsIsModified = false;

    public bool EditingPlot
    {
        get => m_editingPlot;
        private set
        {
            // Any switch between editing and preview hides the tags pane and refreshes the button
            // caption.
            if (this.Set(ref m_editingPlot, value))
            {
                TagsViewModel.IsTagsPaneShowing = false;
                RaisePropertyChanged(nameof(ToggleEditPlotButtonText));
            }
        }
    }
    public bool IsModified
    {
        get => m_isModified;
        set
        {
            // This can run on LoadPlot's worker thread, so the Save requery is dispatched to the
            // main thread. Reading SaveCommand creates the command, so the null check always
            // passes.
            if (this.Set(ref m_isModified, value))
            {
                RaisePropertyChanged(nameof(BackButtonText));
                if (SaveCommand != null)
                    AppResources.MainThreadDispatcher.Invoke(() => SaveCommand.RaiseCanExecuteChanged());
            }
        }
    }

    public string Result => Strings.T(Model.IsPassing ? "Pass" : "Fail");

    /// <summary>
    /// Limits are written before the plot, and then the comment and tags. LoadItem reloads the item
    /// by its ID so the model reflects these updates before the bundle is serialized. The plot is
    /// written only while a channel is still loaded.
    /// </summary>
    public void Save()
    {
        if (m_limitsIsModified)
        {
            Model.UpdateLimits(m_newLimits, m_newResults);
        }
        if (m_plotIsModified)
        {
            if (this.Channel != null)
            {
                Model.UpdatePlot(Channel.Model.PrintVersion, this.Channel.Model.PlotData);
                m_plotIsModified = false;
            }
        }
        Model.Comment = Comment;
        Model.Tags = this.TagsViewModel.Tags.Select(tvm => tvm.Tag).ToList();
        Model.LoadItem(Model.Item.ID);
        Model.Bundle.Serialize();
        IsModified = false;
    }

    /// <summary>
    /// Typed as object because it holds either the rendered preview bytes or, before any preview,
    /// the stored image file name.
    /// </summary>
    public object ImageSource => (object)m_preview ?? Model.ImageFileName;

    public string Comment { get => m_comment; set { if (this.Set(ref m_comment, value)) IsModified = true; } }

    public bool IsLoading { get => m_isLoading; set => this.Set(ref m_isLoading, value); }

    /// <summary>
    /// Generated labels are split three ways: Limits moves to LimitsLabel, Measurement is dropped,
    /// and the rest become Labels. If no limits label is generated, LimitsLabel keeps its previous
    /// value.
    /// </summary>
    public void UpdateLabels()
    {
        var labels = Model.Item.GenerateLabels(Model.State, Model.Devices, FormatOptions);
        
        // Remove limits
        if (labels.ContainsKey(Label.Limits))
        {
            LimitsLabel = new KeyValuePair<Label, string>(Label.Limits, labels[Label.Limits]);
            labels.Remove(Label.Limits);
        }

        // Remove measurement
        if (labels.ContainsKey(Label.Measurement))
        {
            labels.Remove(Label.Measurement);
        }

        Labels = new List<KeyValuePair<Label, string>>(labels);
    }

    private ChannelViewModel m_channel;

    public ChannelViewModel Channel { get => m_channel; set => this.Set(ref m_channel, value); }


    public event EventHandler TracesConfigurationRequest;
    public RelayCommand TracesConfigureCommand => m_tracesConfigureCommand ?? (m_tracesConfigureCommand = new RelayCommand(() =>
    {
        TracesConfigurationRequest?.Invoke(this, EventArgs.Empty);
    }));

    public event EventHandler MarkersConfigurationRequest;
    public RelayCommand MarkersConfigureCommand => m_markersConfigureCommand ?? (m_markersConfigureCommand = new RelayCommand(() => {
        MarkersConfigurationRequest?.Invoke(this, EventArgs.Empty);
    }));

    /// <summary>
    /// With no markers, one is added and the code falls through to selection; a single existing
    /// marker returns unchanged. Otherwise the selection advances cyclically: with 3 markers and
    /// the second selected, index 1 gives (1+1)%3 = 2. If none is selected, index ends at 3 and
    /// (3+1)%3 = 1 picks the second.
    /// </summary>
    public RelayCommand NextMarkerCommand => m_nextMarkerCommand ?? (m_nextMarkerCommand = new RelayCommand(() =>
    {
        var markers = Channel.SelectedTrace.Markers;
        if (markers.Count == 0)
        {
            Channel.SelectedTrace.AddMarkerCommand.Execute(null);
        }
        else if (markers.Count < 2)
            return;

        var index = 0;
        foreach (var m in markers)
        {
            if (m.IsSelected)
                break;
            ++index;
        }
        index = (index + 1) % markers.Count;
        markers[index].FireSelected();
    }));

    /// <summary>
    /// Only limits of the selected trace that have a result with a matching Definition.Id count as
    /// visible. With none visible nothing happens. A missing or invisible selection, or a single
    /// visible limit, selects the first one. Otherwise selection cycles: with 3 visible and the
    /// last selected, (2+1)%3 = 0 wraps to the first.
    /// </summary>
    public RelayCommand NextLimitCommand => m_nextLimitCommand ?? (m_nextLimitCommand = new RelayCommand(() =>
    {
        var sel = Channel.SelectedTrace.Model.SelectedLimit;
        var visibleLimits = Channel.SelectedTrace.Limits.Where(l => Channel.SelectedTrace.Model.LimitResults.Any(lr => lr.Definition.Id == l.Model.Id)).ToList();
        if (visibleLimits.Count == 0)
            return;
        else if (sel == null || !visibleLimits.Any(l => l.Model == sel))
            visibleLimits[0].FireSelected();
        else if (visibleLimits.Count == 1)
            visibleLimits[0].FireSelected();
        else
        {
            var index = 0;
            foreach (var l in visibleLimits)
            {
                // This compares limit view models, while the check above compares limit models.
                if (l == Channel.SelectedTrace.SelectedLimit)
                    break;
                ++index;
            }
            index = (index + 1) % visibleLimits.Count;
            visibleLimits[index].FireSelected();
        }
    }));

    public event EventHandler LimitsConfigurationRequest;
    public RelayCommand LimitsConfigureCommand => m_limitsConfigureCommand ?? (m_limitsConfigureCommand = new RelayCommand(() =>
    {
        LimitsConfigurationRequest?.Invoke(this, EventArgs.Empty);
    }));

    /// <summary>
    /// Moves the selected marker on the selected trace by the wheel value; with no marker selected
    /// nothing happens.
    /// </summary>
    public RelayCommand<double> WheelCommand => m_wheelCommand ?? (m_wheelCommand = new RelayCommand<double>(value =>
    {
        var marker = Channel.SelectedTrace.SelectedMarker;
        if (marker != null)
            marker.Model.Adjust(Channel.SelectedTrace.Model, value);
    }));

    /// <summary>
    /// These four commands cover the four combinations of ScalePlot's two boolean arguments.
    /// </summary>
    public RelayCommand AutoScaleCommand => m_autoScaleCommand ?? (m_autoScaleCommand = new RelayCommand(() => Channel.ScalePlot(true, true)));
    public RelayCommand AutoCurrentScaleCommand => m_autoCurrentScaleCommand ?? (m_autoCurrentScaleCommand = new RelayCommand(() => Channel.ScalePlot(true, false)));
    public RelayCommand ResetScaleCommand => m_resetScaleCommand ?? (m_resetScaleCommand = new RelayCommand(() => Channel.ScalePlot(false, true)));
    public RelayCommand ResetCurrentScaleCommand => m_resetCurrentScaleCommand ?? (m_resetCurrentScaleCommand = new RelayCommand(() => Channel.ScalePlot(false, false)));

    /// <summary>
    /// The item is marked modified even without a loaded channel. With a channel, both lists are
    /// rebuilt from the selected trace's limit results. A result whose conversion throws is logged
    /// and skipped, so the lists can be shorter than LimitResults.
    /// </summary>
    private void OnLimitsChanged(object sender, EventArgs e)
    {
        IsModified = true;
        m_plotIsModified = true;

        if (this.Channel == null)
            return;

        m_limitsIsModified = true;

        m_newLimits = new List<ReportLimit>();
        m_newResults = new List<ReportTestResult>();
        var model = this.Channel.SelectedTrace.Model;

        foreach (var res in model.LimitResults)
        {
            try
            {
                m_newLimits.Add(res.Definition.ToReportLimit(model));
                m_newResults.Add(res.ToReportTestResult(model));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Limit conversion error: {ex}");
            }
        }

        // With no results, one result is made that holds only the first trace's maximum and the
        // power values, so the limits label can still show a maximum. If Max returns null, the
        // label is built from empty lists.
        if (m_newResults.Count == 0)
        {
            var max = TraceDataFormatExtensions.Max(model.PlotData.Traces[0].Data);
            if (max != null)
            {
                var (pxUnit, xUnit) = model.XAxis.Value.GetXUnits();
                // X is converted from the data's unit into the plot unit, and Y is converted into
                // the trace format with only its real part kept.
                var maxPt = new MathPoint(UnitExtensions.Convert(xUnit, max.Item1, pxUnit), UnitExtensions.Convert(model.Format, max.Item2, model.OutputData.YUnit).Real);
                var result = new ReportTestResult(
                    model.OutputData.YUnit.Value, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null)
                {
                    Maximum = maxPt,
                    P1_dBm = model.OutputData.P1_dBm,
                    P2_dBm = model.OutputData.P2_dBm
                };

                m_newResults.Add(result);
            }
        }

        LimitsLabel = new KeyValuePair<Label, string>(Label.Limits, Test.GenerateLimitsLabel(Model.State, m_newLimits, m_newResults, FormatOptions));
    }

    private void OnPlotAxisChanged(object sender, AxisChangedEventArgs e)
    {
        IsModified = true;
        m_plotIsModified = true;
    }

    private void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        IsModified = true;
        m_plotIsModified = true;
    }

    private void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Every marker is unhooked and then rehooked, so markers that were already tracked are not
        // handled twice while newly added ones start being tracked.
        if (e?.PropertyName == nameof(this.Channel.Markers))
        {
            foreach (var vm in Channel.Markers)
            {
                if (vm.Model != null)
                {
                    vm.Model.PropertyChanged -= OnMarkerPropertyChanged;
                    vm.Model.PropertyChanged += OnMarkerPropertyChanged;
                }
            }
            IsModified = true;
            m_plotIsModified = true;
        }
    }

    private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only format and visibility changes count as plot edits; other trace property changes are
        // ignored.
        if (e?.PropertyName == nameof(TraceModel.Format)
            || e?.PropertyName == nameof(TraceModel.IsPowerMonitorVisible)
            || e?.PropertyName == nameof(TraceModel.IsVisible))
        {
            IsModified = true;
            m_plotIsModified = true;
        }
    }

    private void OnTagsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        IsModified = true;
    }

    private RelayCommand m_saveCommand;
    private RelayCommand m_discardCommand;
    private RelayCommand m_toggleEditPlotCommand;
    private RelayCommand m_cancelPlotEditCommand;

    private bool m_editingPlot = false;
    private bool m_isModified = false;
    private byte[] m_preview;
    private bool m_isLoading = false;

    private FormatOptions m_formatOptions;
    private ReportTagsViewModel m_tagsViewModel;
    private string m_comment;

    private RelayCommand m_tracesConfigureCommand;

    private RelayCommand m_markersConfigureCommand;
    private RelayCommand m_nextMarkerCommand;
    private RelayCommand m_nextLimitCommand;
    private RelayCommand m_limitsConfigureCommand;
    private RelayCommand<double> m_wheelCommand;
    private RelayCommand m_autoScaleCommand;
    private RelayCommand m_autoCurrentScaleCommand;
    private RelayCommand m_resetScaleCommand;
    private RelayCommand m_resetCurrentScaleCommand;
}
