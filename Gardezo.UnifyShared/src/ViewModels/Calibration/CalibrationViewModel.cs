/*
 * Keeps a bindable, sorted copy of the current user's calibration collections and hands the
 * selected collection's calibrations to six child view models, one per calibration kind. The
 * constructor follows the user state from the configuration manager. The Model setter then
 * rebuilds CalCollections and clears the selection. Changing the selection first runs Cancel,
 * which may prompt. If that goes ahead, OnCalsCollectionChanged gives each child the first
 * matching calibration and raises the Is*Cal flags. Command availability is chained through the
 * main-thread dispatcher: a child's cancel state refreshes CancelCommand, and that refreshes every
 * child's calibrate and apply commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models.Calibration;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class CalibrationViewModel : ViewModelBase
    {
        /// <summary>
        /// Filled only by OnCalCollectionsCollectionChanged, which mirrors Model's items on the
        /// main thread, so bindings never see Model directly.
        /// </summary>
        public ObservableCollection<CalCollection> CalCollections
        {
            get;
            private set;
        } = new SortedObservableCollection<CalCollection>();

        /// <summary>
        /// The collection last passed to IdentifyCommand, kept so the next identify call can first
        /// call IdentifyAsync(0) on it before moving to the new one.
        /// </summary>
        private CalCollection m_calCollection = null;
        private CalibrationModel m_model = null;
        private CalCollection m_selectedCalCollection = null;
        public CalibrationViewModel(ConfigurationManager configurationManager)
        {
            // Every later change of user state swaps Model. The initial state is applied only when
            // one already exists, so construction with no user leaves Model null.
            configurationManager.UserStateChanged += (s, e) => Model = configurationManager.UserState.Calibration;

            if (configurationManager.UserState != null)
            {
                Model = configurationManager.UserState.Calibration;
            }

            // Each child receives this instance as its parent when it is created.
            OslCalibrationViewModel = new OslCalibrationViewModel(this);
            BandwidthCalibrationViewModel = new BandwidthCalibrationViewModel(this);
            TransometerCalibrationViewModel = new TransometerCalibrationViewModel(this);
            DTPCalibrationViewModel = new DTPCalibrationViewModel(this);
            AceIpaCalibrationViewModel = new AceIpaCalibrationViewModel(this);
            AceRtfCalibrationViewModel = new AceRtfCalibrationViewModel(this);

            // Executing prompts before cancelling because ask is true. CanExecute is true when a
            // calibration kind is present in the selection and that child's cancel is executable;
            // this check covers the OSL, Transometer, Bandwidth and DTP children.
            CancelCommand = new RelayCommand(async () => await Cancel(true), 
                () => (IsOslCal && OslCalibrationViewModel.CancelCommand.CanExecute(null)) 
                    || (IsTransometerCal && TransometerCalibrationViewModel.CancelCommand.CanExecute(null))
                    || (IsBandwidthCal && BandwidthCalibrationViewModel.CancelCommand.CanExecute(null))
                    || (IsDTPCal && DTPCalibrationViewModel.CancelCommand.CanExecute(null)));

            // Calls IdentifyAsync(0) on the previously identified collection, then
            // IdentifyAsync(10000) on the new one, and remembers the new one for the next call.
            IdentifyCommand = new RelayCommand<CalCollection>(async calCollection => 
            {
                if (m_calCollection != null)
                {
                    await m_calCollection.IdentifyAsync(0);
                }

                m_calCollection = calCollection;
                await m_calCollection.IdentifyAsync(10000);
            });

            // Child commands can change state off the UI thread, so each one's CanExecuteChanged
            // is marshalled to the main thread before the aggregate CancelCommand re-queries.
            OslCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            BandwidthCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            TransometerCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            DTPCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            AceIpaCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            AceRtfCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            // Whenever the aggregate cancel availability changes, every child's calibrate, apply
            // and prompt-calibrate command re-evaluates its CanExecute on the main thread.
            CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() =>
            {
                OslCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                OslCalibrationViewModel.ApplyCommand.RaiseCanExecuteChanged();
                BandwidthCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                TransometerCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                DTPCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                DTPCalibrationViewModel.CalibrateWithPromptCommand.RaiseCanExecuteChanged();
                AceIpaCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                AceIpaCalibrationViewModel.ApplyCommand.RaiseCanExecuteChanged();
                AceRtfCalibrationViewModel.CalibrateCommand.RaiseCanExecuteChanged();
                AceRtfCalibrationViewModel.ApplyCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// True while OSL is sweeping a circuit or processing, or while any other child's cancel is
        /// executable. Unlike CancelCommand, it does not check whether that calibration kind is in
        /// the current selection.
        /// </summary>
        public bool Calibrating => 
               OslCalibrationViewModel.CurrentlySweepingCircuit != null
            || OslCalibrationViewModel.IsProcessing
            || BandwidthCalibrationViewModel.CancelCommand.CanExecute(null)
            || TransometerCalibrationViewModel.CancelCommand.CanExecute(null) 
            || DTPCalibrationViewModel.CancelCommand.CanExecute(null)
            || AceIpaCalibrationViewModel.CancelCommand.CanExecute(null)
            || AceRtfCalibrationViewModel.CancelCommand.CanExecute(null);

        public CalibrationModel Model
        {
            get
            {
                return m_model;
            }

            // Assigning the same instance does nothing. Otherwise the handler moves from the old
            // model to the new one, the copy is rebuilt, and the selection is cleared.
            private set
            {
                if (m_model != value)
                {
                    if (m_model != null)
                    {
                        m_model.CollectionChanged -= OnCalCollectionsCollectionChanged;
                    }

                    m_model = value;
                    if (m_model != null)
                    {
                        m_model.CollectionChanged += OnCalCollectionsCollectionChanged;
                    }

                    // A synthetic Reset makes OnCalCollectionsCollectionChanged copy every item of
                    // the new model into CalCollections.
                    OnCalCollectionsCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    // Clearing the selection goes through SetSelectedCalCollection, so a running
                    // calibration triggers the cancel prompt.
                    SelectedCalCollection = null;
                    RaisePropertyChanged("Model");
                }
            }
        }

        public OslCalibrationViewModel OslCalibrationViewModel { get; private set; }
        public BandwidthCalibrationViewModel BandwidthCalibrationViewModel { get; private set; }
        public TransometerCalibrationViewModel TransometerCalibrationViewModel { get; private set; }
        public DTPCalibrationViewModel DTPCalibrationViewModel { get; private set; }
        public AceIpaCalibrationViewModel AceIpaCalibrationViewModel { get; private set; }
        public AceRtfCalibrationViewModel AceRtfCalibrationViewModel { get; private set; }

        public RelayCommand CancelCommand { get; set; }
        public RelayCommand<CalCollection> IdentifyCommand { get; set; }

        public CalCollection SelectedCalCollection
        {
            get
            {
                return m_selectedCalCollection;
            }

            // The asynchronous update is started but not awaited, so the getter returns the old
            // value until any cancel prompt has been answered.
            set
            {
                SetSelectedCalCollection(value);
            }
        }

        /// <summary>
        /// Only a different value is handled. Running calibrations must be cancelled first; after
        /// that the collection-changed handler moves to the new collection and the children are
        /// refreshed from it.
        /// </summary>
        async private Task SetSelectedCalCollection(CalCollection value)
        {
            if (m_selectedCalCollection != value)
            {
                // If the user declines, PropertyChanged is raised with the unchanged value, so a
                // bound selector re-reads the old selection.
                if (!await Cancel())
                {
                    RaisePropertyChanged("SelectedCalCollection");
                    return;
                }

                if (m_selectedCalCollection != null)
                {
                    m_selectedCalCollection.CollectionChanged -= OnCalsCollectionChanged;
                }

                m_selectedCalCollection = value;
                if (m_selectedCalCollection != null)
                {
                    m_selectedCalCollection.CollectionChanged += OnCalsCollectionChanged;
                }

                // The handler ignores its arguments, so it is called directly to push the new
                // selection's calibrations to the children.
                OnCalsCollectionChanged(null, null);
                RaisePropertyChanged("SelectedCalCollection");
            }
        }

        /// <summary>
        /// Runs on selection change and whenever the selected collection's items change. For
        /// example, a collection holding an OslCal and a DtpCal sets those two children's Cal, sets
        /// the other four to null, and makes only IsOslCal and IsDTPCal true.
        /// </summary>
        private void OnCalsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OslCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is OslCal) as OslCal;
            TransometerCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is TransometerCal) as TransometerCal;
            BandwidthCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is BandwidthCal) as BandwidthCal;
            DTPCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is DtpCal) as DtpCal;
            AceIpaCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is AceIpaCal) as AceIpaCal;
            AceRtfCalibrationViewModel.Cal = m_selectedCalCollection?.FirstOrDefault(c => c is AceRtfCal) as AceRtfCal;

            RaisePropertyChanged("IsOslCal");
            RaisePropertyChanged("IsBandwidthCal");
            RaisePropertyChanged("IsTransometerCal");
            RaisePropertyChanged("IsDTPCal");
            RaisePropertyChanged("IsAceIpaCal");
            RaisePropertyChanged("IsAceRtfCal");
        }

        /// <summary>
        /// These flags come only from the child's Cal, so they follow OnCalsCollectionChanged; the
        /// property notifications are raised there.
        /// </summary>
        public bool IsOslCal => OslCalibrationViewModel.Cal != null;
        public bool IsBandwidthCal => BandwidthCalibrationViewModel.Cal != null;
        public bool IsTransometerCal => TransometerCalibrationViewModel.Cal != null;
        public bool IsDTPCal => DTPCalibrationViewModel.Cal != null;
        public bool IsAceIpaCal => AceIpaCalibrationViewModel.Cal != null;
        public bool IsAceRtfCal => AceRtfCalibrationViewModel.Cal != null;

        /// <summary>
        /// Checks the six children in a fixed order. Each child that has its kind present and an
        /// executable cancel gets its own prompt when ask is true, and is cancelled if confirmed.
        /// The result is the answer to the last prompt shown and stays true when nothing is
        /// running. Example: OSL running and declined, DTP running and confirmed, returns true.
        /// </summary>
        public async Task<bool> Cancel(bool ask = true)
        {
            bool reallyCancel = true;
            if (IsOslCal && OslCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    // The OSL and both ACE children are cancelled through their awaited Cancel
                    // methods; the others run their CancelCommand.
                    await OslCalibrationViewModel.Cancel();
                }
            }
            if (IsTransometerCal && TransometerCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    TransometerCalibrationViewModel.CancelCommand.Execute(null);
                }
            }

            if (IsBandwidthCal && BandwidthCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    BandwidthCalibrationViewModel.CancelCommand.Execute(null);
                }
            }

            if (IsDTPCal && DTPCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    DTPCalibrationViewModel.CancelCommand.Execute(null);
                }
            }

            if (IsAceIpaCal && AceIpaCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    await AceIpaCalibrationViewModel.Cancel();
                }
            }
            if (IsAceRtfCal && AceRtfCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                reallyCancel = ask ? await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No") : true;
                if (reallyCancel)
                {
                    await AceRtfCalibrationViewModel.Cancel();
                }
            }
            return reallyCancel;
        }

        /// <summary>
        /// Handles only Add, Remove and Reset; Replace and Move change nothing in CalCollections.
        /// Each change is applied on the main thread and followed by a CalCollections property
        /// notification.
        /// </summary>
        private void OnCalCollectionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AppResources.MainThreadDispatcher.Invoke(() => 
                    {
                        foreach (CalCollection calCollection in e.NewItems)
                        {
                            CalCollections.Add(calCollection);
                        }
                        RaisePropertyChanged("CalCollections");
                    });
                    break;
                case NotifyCollectionChangedAction.Remove:
                    AppResources.MainThreadDispatcher.Invoke(() => 
                    {
                        foreach (CalCollection calCollection in e.OldItems)
                        {
                            CalCollections.Remove(calCollection);
                        }
                        RaisePropertyChanged("CalCollections");
                    });
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // The snapshot of Model is taken on the calling thread before dispatching, so
                    // the main-thread rebuild works from that copy.
                    List<CalCollection> items = Model.ToList();
                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        CalCollections.Clear();
                        foreach (CalCollection calCollection in items)
                        {
                            CalCollections.Add(calCollection);
                        }
                        RaisePropertyChanged("CalCollections");
                    });
                    break;
            }
        }
    }
}
