/*
 * Exposes the remote API's report-logo, settings-validation, calibration and report operations by
 * driving the application's view models, mostly through the main thread dispatcher. Calibration
 * calls depend on order: GetCalibrations lists what can be chosen, and SetSelectedCalibration
 * stores the choice in m_currentCalibration and opens the calibration page. Every later sweep,
 * apply, clear, cancel, load, store or kit call reads m_currentCalibration to decide what is
 * allowed. Many of these calls record a failure message inside the dispatched lambda and throw it
 * on the calling thread after Wait returns. Uploaded streams are written to GUID-named temp files,
 * handed to a model and then deleted, and the private handlers forward calibration view model
 * progress and outcomes.
 */
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyShared.ViewModels.Calibration;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using static Gardezo.UnifyShared.ViewModels.NavigationViewModel;
using static Gardezo.UnifyShared.ViewModels.ReportViewModel;
using CalibrationType = Gardezo.UnifyApi.CalibrationType;
using Location = Gardezo.Platform.Location;

namespace Gardezo.UnifyShared.Api
{
    public partial class UnifyApiServer : Gardezo.UnifyApi.Server
    {
        public override void SetReportLogo(string connectionId, IStreamSource<byte[]> logo)
        {
            // The GUID name keeps concurrent uploads from sharing a path, and the extension is
            // derived from the upload's content-type header.
            var tempFileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + logo.Headers["content-type"].ToExtension());
            // The download happens before the try block, so the finally clause only applies once
            // the file has been written.
            Blob.DownloadToFile(logo, tempFileName);
            try
            {
                // GetAwaiter().GetResult() blocks the API thread until UpdateLogo has run on the
                // main thread, so the temp file still exists while it is read.
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    AppResources.SettingsViewModel.Reports.UpdateLogo(tempFileName);
                }).GetAwaiter().GetResult();
            }
            finally
            {
                // The temp file is deleted whether UpdateLogo succeeds or throws, so UpdateLogo
                // must have finished with the file before it returns.
                File.Delete(tempFileName);
            }
        }

        public override void ClearReportLogo(string connectionId)
        {
            // Wait blocks the caller until the logo has been cleared on the main thread.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                AppResources.SettingsViewModel.Reports.Logo = null;
            }).Wait();
        }

        /// <summary>
        /// Appends one message per invalid field to errors instead of throwing, so a caller can
        /// gather every problem at once. Fields that are null or have no value are skipped.
        /// ContactDetails, ContactName and BeepOnFailure are only tested for presence, and no rule
        /// is applied to them.
        /// </summary>
        private void ValidateSettings(Settings settings, List<string> errors)
        {
            if (settings.ReportSettings != null)
            {
                if (settings.ReportSettings.ContactDetails != null)
                {
                }

                if (settings.ReportSettings.ContactName != null)
                {
                }

                if (settings.ReportSettings.Orientation.HasValue)
                {
                    try
                    {
                        // The converted value is discarded; only whether FromUnifyApi throws
                        // decides if the orientation is accepted.
                        var _ = settings.ReportSettings.Orientation.Value.FromUnifyApi();
                    }
                    catch
                    {
                        errors.Add($"{settings.ReportSettings.Orientation.Value} is not a orientation.");
                    }
                }

                if (settings.ReportSettings.PimUnit.HasValue)
                {
                    try
                    {
                        // There are two levels of failure. A value that FromUnifyApi cannot
                        // convert gets "not a valid unit", and a value that converts but is not in
                        // Power.PimUnits gets "not a valid PIM unit".
                        var unit = settings.ReportSettings.PimUnit.Value.FromUnifyApi();
                        if (!Power.PimUnits.Contains(unit))
                        {
                            errors.Add($"{settings.ReportSettings.PimUnit.Value} is not a valid PIM unit.");
                        }
                    }
                    catch
                    {
                        errors.Add($"{settings.ReportSettings.PimUnit.Value} is not a valid unit.");
                    }
                }
            }

            if (settings.BeepOnFailure.HasValue)
            {
            }

            // Distance, frequency and time units follow the same two-step check as the PIM unit,
            // each against its own quantity's Units list.
            if (settings.DistanceUnit.HasValue)
            {
                try
                {
                    var unit = settings.DistanceUnit.Value.FromUnifyApi();
                    if (!Distance.Units.Contains(unit))
                    {
                        errors.Add($"{settings.DistanceUnit.Value} is not a valid distance unit.");
                    }
                }
                catch
                {
                    errors.Add($"{settings.DistanceUnit.Value} is not a valid unit.");
                }
            }

            if (settings.FrequencyUnit.HasValue)
            {
                try
                {
                    var unit = settings.FrequencyUnit.Value.FromUnifyApi();
                    if (!Frequency.Units.Contains(unit))
                    {
                        errors.Add($"{settings.FrequencyUnit.Value} is not a valid frequency unit.");
                    }
                }
                catch
                {
                    errors.Add($"{settings.FrequencyUnit.Value} is not a valid unit.");
                }
            }

            if (settings.TimeUnit.HasValue)
            {
                try
                {
                    var unit = settings.TimeUnit.Value.FromUnifyApi();
                    if (!Time.Units.Contains(unit))
                    {
                        errors.Add($"{settings.TimeUnit.Value} is not a valid time unit.");
                    }
                }
                catch
                {
                    errors.Add($"{settings.TimeUnit.Value} is not a valid unit.");
                }
            }
        }

        /// <summary>
        /// Returns the calibrations of every collection whose port devices match devices exactly as
        /// a set. A null list accepts every collection. For devices [A,B], ports A,B,A qualify,
        /// ports A,A fail because B is absent, and ports A,B,C fail because C is not listed. An
        /// empty list only matches a collection that has no ports.
        /// </summary>
        public override IList<Gardezo.UnifyApi.Calibration> GetCalibrations(string connectionId, IList<string> devices)
        {
            var calibrations = new List<Gardezo.UnifyApi.Calibration>();

            foreach (var cc in m_calibrationVm.CalCollections)
            {
                // This condition requires every port in the collection to have a device whose
                // identifier is in devices.
                var portModelsComplete = devices == null || cc.Ports.All(p => p.Device != null && devices.Contains(p.Device.Identifier));
                // This condition is the reverse check: every requested identifier must appear on
                // at least one port. It is true when devices is null.
                bool collectionHasAllPortModels = devices?.All(d => cc.Ports.Any(p => p.Device != null && p.Device.Identifier == d)) ?? true;
                if (portModelsComplete && collectionHasAllPortModels)
                {
                    foreach (var cal in cc)
                    {
                        // A calibration with any port that has no device is left out, so every
                        // returned DeviceSerialNumbers entry comes from a real device.
                        if (cal.Ports.All(p => p.Device != null))
                        {
                            // These sweep names are the strings StartCalibrationSweep later
                            // matches. OSL gets three sweeps named Open, Short and Load, and each
                            // other handled type gets one. A type not handled here gets no sweeps
                            // and is not listed.
                            var sweeps = new List<CalibrationSweep>();
                            switch (cal.Type)
                            {
                                case Gardezo.UnifyShared.Enums.CalibrationType.ChannelPower:
                                    sweeps.Add(new CalibrationSweep { Name = "ChannelPower", Instructions = BandwidthCalibrationViewModel.Instructions });
                                    break;
                                case Gardezo.UnifyShared.Enums.CalibrationType.DTP:
                                    sweeps.Add(new CalibrationSweep { Name = "DTP", Instructions = DTPCalibrationViewModel.Instructions });
                                    break;
                                case Gardezo.UnifyShared.Enums.CalibrationType.OSL:
                                    sweeps.Add(new CalibrationSweep { Name = "Open" });
                                    sweeps.Add(new CalibrationSweep { Name = "Short" });
                                    sweeps.Add(new CalibrationSweep { Name = "Load" });
                                    break;
                                case Gardezo.UnifyShared.Enums.CalibrationType.Transmission:
                                    sweeps.Add(new CalibrationSweep { Name = "Transmission", Instructions = TransometerCalibrationViewModel.Instructions });
                                    break;
                            }

                            if (sweeps.Count > 0)
                            {
                                // Id is the string form of cal.Id. SetSelectedCalibration and the
                                // collection lookup compare against this string.
                                var calibration = new Gardezo.UnifyApi.Calibration
                                {
                                    Id = cal.Id.ToString(),
                                    DeviceSerialNumbers = cal.Ports.Select(p => p.Device?.Identifier).ToList(),
                                    Status = cal.Status?.ToUnifyApi(),
                                    Date = cal.Date,
                                    Type = cal.Type.ToUnifyApi(),
                                    Sweeps = sweeps
                                };
                                calibrations.Add(calibration);
                            }
                        }
                    }
                }
            }
            return calibrations;
        }

        /// <summary>
        /// Runs entirely on the main thread and blocks the caller until it finishes. A blank or
        /// unknown id clears the selection. A different id first cancels any cancellable run. If
        /// the calibration page is not showing, it is opened and the method waits up to 5 seconds
        /// for it. Finally the matching collection and m_currentCalibration are updated.
        /// </summary>
        public override void SetSelectedCalibration(string connectionId, string calibrationId)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                bool isSameCalCollection = false;
                bool isSameCalType = false;
                bool isSameCal = false;

                // The search uses GetCalibrations with a null device list, so any listed
                // calibration can be selected regardless of its devices.
                var calibration = string.IsNullOrWhiteSpace(calibrationId) ? null : GetCalibrations(connectionId, null).FirstOrDefault(c => c.Id == calibrationId);
                if (m_currentCalibration != null)
                {
                    isSameCal = calibrationId == m_currentCalibration.Id;
                    if (calibration != null)
                    {
                        // This compares against the view model's currently selected collection,
                        // not against m_currentCalibration. The result decides whether the
                        // collection selection has to change.
                        isSameCalCollection = m_calibrationVm.SelectedCalCollection?.Any(c => c.Id.ToString() == calibration.Id) == true;
                        isSameCalType = calibration?.Type == m_currentCalibration.Type;
                    }

                    // Cancellation only happens when the requested id differs from the current
                    // one. Re-selecting the same calibration leaves a running sweep alone.
                    if (!isSameCal && m_calibrationVm.CancelCommand.CanExecute(null))
                    {
                        m_calibrationVm.Cancel(false);
                        Thread.Sleep(100);
                    }
                }

                // A blank id, or an id not found among the listed calibrations, clears both the
                // stored selection and the view model's collection.
                if (calibration == null)
                {
                    m_currentCalibration = null;
                    m_calibrationVm.SelectedCalCollection = null;
                    return;
                }
                
                if (AppResources.NavigationViewModel.DisplayedPage.PageType != NavigationViewModel.PageType.Calibration)
                {
                    var pageSelected = new ManualResetEvent(false);
                    // The handler is attached before Send, so a page change raised synchronously
                    // during Send still sets the event.
                    AppResources.NavigationViewModel.PropertyChanged += (object s, PropertyChangedEventArgs e) =>
                    {
                        if (e?.PropertyName == nameof(AppResources.NavigationViewModel.DisplayedPage))
                        {
                            pageSelected.Set();
                        }
                    };
                    var calPageShortcut = AppResources.NavigationViewModel.PageShortcuts.First(item => item.PageType == NavigationViewModel.PageType.Calibration);
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(calPageShortcut);
                    // If DisplayedPage does not change within 5000 ms, a TimeoutException is
                    // thrown and the selection is left as it was.
                    if (!pageSelected.WaitOne(5000))
                    {
                        throw new TimeoutException("Timed out setting calibration page");
                    }
                }
                // When nothing was selected before, isSameCalCollection is false, so this branch
                // always runs. Within the same collection, m_currentCalibration is only replaced
                // when the type differs. The same collection with the same type keeps the existing
                // m_currentCalibration.
                if (!isSameCalCollection)
                {
                    m_calibrationVm.SelectedCalCollection = m_calibrationVm.CalCollections.FirstOrDefault(cc => cc.Any(c => c.Id.ToString() == calibration.Id));
                    m_currentCalibration = calibration;
                }
                else if (!isSameCalType)
                {
                    m_currentCalibration = calibration;
                }
                Console.WriteLine($"{m_currentCalibration?.Id} Same:{isSameCal} Collection:{isSameCalCollection} Type:{isSameCalType}");
            }).Wait();
        }

        public override string GetSelectedCalibration(string connectionId)
        {
            // Reads the field directly without going through the dispatcher, and returns null when
            // nothing is selected.
            return m_currentCalibration?.Id;
        }

        /// <summary>
        /// Starts the named sweep on the selected calibration's view model. A successful start
        /// returns early from the lambda. Any path that falls through, such as a wrong sweep name
        /// or a command that cannot execute, records the state error, which is thrown on the
        /// caller's thread after Wait.
        /// </summary>
        public override void StartCalibrationSweep(string connectionId, string sweepName)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                    return;
                }

                switch (m_currentCalibration.Type)
                {
                    case CalibrationType.ChannelPower:
                        // For ChannelPower, DTP and Transmission, the name must equal the sweep
                        // name from GetCalibrations exactly, including case.
                        if(sweepName == "ChannelPower")
                        {
                            if (m_calibrationVm.BandwidthCalibrationViewModel.CalibrateCommand.CanExecute(true))
                            {
                                m_calibrationVm.BandwidthCalibrationViewModel.CalibrateCommand.Execute(true);
                                return;
                            }
                        }
                        break;
                    case CalibrationType.DTP:
                        if (sweepName == "DTP")
                        {
                            if (m_calibrationVm.DTPCalibrationViewModel.CalibrateCommand.CanExecute(null))
                            {
                                m_calibrationVm.DTPCalibrationViewModel.CalibrateCommand.Execute(null);
                                return;
                            }
                        }
                        break;
                    case CalibrationType.OSL:
                        // Open and Short are matched ignoring case. Any other name falls through
                        // to Load, so "open" selects Open while "Load" or "xyz" selects Load.
                        var oslStandard = sweepName.Equals(Gardezo.Platform.Calibration.OslStandard.Open.ToString(), StringComparison.OrdinalIgnoreCase) ? Gardezo.Platform.Calibration.OslStandard.Open
                            : sweepName.Equals(Gardezo.Platform.Calibration.OslStandard.Short.ToString(), StringComparison.OrdinalIgnoreCase) ? Gardezo.Platform.Calibration.OslStandard.Short
                            : Gardezo.Platform.Calibration.OslStandard.Load;
                        if (m_calibrationVm.OslCalibrationViewModel.CalibrateCommand.CanExecute(oslStandard))
                        {
                            m_calibrationVm.OslCalibrationViewModel.CalibrateCommand.Execute(oslStandard);
                            return;
                        }
                        break;
                    case CalibrationType.Transmission:
                        if (sweepName == "Transmission")
                        {
                            if (m_calibrationVm.TransometerCalibrationViewModel.CalibrateCommand.CanExecute(true))
                            {
                                m_calibrationVm.TransometerCalibrationViewModel.CalibrateCommand.Execute(true);
                                return;
                            }
                        }
                        break;
                }
                errorMessage = "Operation is not valid due to the current state of the device.";
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }


        /// <summary>
        /// Only OSL calibrations can be applied here. The message for other types reports that they
        /// are applied automatically. An OSL calibration also needs a loaded Cal and an executable
        /// ApplyCommand.
        /// </summary>
        public override void ApplyCalibration(string connectionId)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else if (m_currentCalibration.Type != CalibrationType.OSL)
                {
                    errorMessage = $"{m_currentCalibration.Type} calibrations are applied automatically after calibration.";
                }
                else 
                {
                    if (m_calibrationVm.OslCalibrationViewModel.Cal == null)
                    {
                        errorMessage = "Calibration not found.";
                    }
                    else if (!m_calibrationVm.OslCalibrationViewModel.ApplyCommand.CanExecute(false))
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                    else
                    {
                        m_calibrationVm.OslCalibrationViewModel.ApplyCommand.Execute(null);
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// Follows the same gatekeeping as ApplyCalibration: an OSL calibration must be selected,
        /// Cal must be present, and ClearCommand must accept the argument true.
        /// </summary>
        public override void ClearCalibration(string connectionId)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else if (m_currentCalibration.Type != CalibrationType.OSL)
                {
                    errorMessage = $"{m_currentCalibration.Type} calibrations can not be cleared.";
                }
                else
                {
                    if (m_calibrationVm.OslCalibrationViewModel.Cal == null)
                    {
                        errorMessage = "Calibration not found.";
                    }
                    else if (!m_calibrationVm.OslCalibrationViewModel.ClearCommand.CanExecute(true))
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                    else
                    {
                        m_calibrationVm.OslCalibrationViewModel.ClearCommand.Execute(true);
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// Unlike apply and clear, this works for any calibration type, as long as one is selected
        /// and the shared CancelCommand can execute.
        /// </summary>
        public override void CancelCalibration(string connectionId)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else
                {
                    if (!m_calibrationVm.CancelCommand.CanExecute(true))
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                    else
                    {
                        m_calibrationVm.Cancel(false);
                        Thread.Sleep(100);
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// The name is passed to both CanExecute and Execute, so LoadCommand can reject a
        /// particular name before anything is loaded.
        /// </summary>
        public override void LoadCalibration(string connectionId, string name)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else if (m_currentCalibration.Type != CalibrationType.OSL)
                {
                    errorMessage = $"{m_currentCalibration.Type} calibration loading not supported.";
                }
                else
                {
                    if (m_calibrationVm.OslCalibrationViewModel.Cal == null)
                    {
                        errorMessage = "Calibration not found.";
                    }
                    else if (!m_calibrationVm.OslCalibrationViewModel.LoadCommand.CanExecute(name))
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                    else
                    {
                        m_calibrationVm.OslCalibrationViewModel.LoadCommand.Execute(name);
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// This mirrors LoadCalibration, using SaveCommand with the given name, and it is limited
        /// to OSL calibrations.
        /// </summary>
        public override void StoreCalibration(string connectionId, string name)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else if (m_currentCalibration.Type != CalibrationType.OSL)
                {
                    errorMessage = $"{m_currentCalibration.Type} calibration saving not supported.";
                }
                else
                {
                    if (m_calibrationVm.OslCalibrationViewModel.Cal == null)
                    {
                        errorMessage = "Calibration not found.";
                    }
                    else if (!m_calibrationVm.OslCalibrationViewModel.SaveCommand.CanExecute(name))
                    {
                        errorMessage = "Operation is not valid due to the current state of the device.";
                    }
                    else
                    {
                        m_calibrationVm.OslCalibrationViewModel.SaveCommand.Execute(name);
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// This method does not use the dispatcher. Because a null selection is not OSL, a missing
        /// selection also throws. ToList returns a separate list, so the caller's result does not
        /// change when Kits changes.
        /// </summary>
        public override IList<string> GetOSLCalibrationKits(string connectionId)
        {
            if (m_currentCalibration?.Type != CalibrationType.OSL)
            {
                throw new Exception("OSL Calibration not selected");
            }
            return m_calibrationVm.OslCalibrationViewModel.Kits.ToList();
        }

        /// <summary>
        /// The kit name must be an exact member of Kits under Contains' default comparison.
        /// Otherwise the name is reported as invalid and SelectedKit is left unchanged.
        /// </summary>
        public override void SelectOSLCalibrationKit(string connectionId, string calKit)
        {
            string errorMessage = null;
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                if (m_currentCalibration == null)
                {
                    errorMessage = "No calibration selected.";
                }
                else if (m_currentCalibration.Type != CalibrationType.OSL)
                {
                    errorMessage = "OSL Calibration not selected";
                }
                else
                {
                    if (m_calibrationVm.OslCalibrationViewModel.Kits.Contains(calKit))
                    {
                        m_calibrationVm.OslCalibrationViewModel.SelectedKit = calKit;
                    }
                    else
                    {
                        errorMessage = calKit + " is not a valid Cal Kit name";
                    }
                }
            }).Wait();
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new System.Exception(errorMessage);
            }
        }

        /// <summary>
        /// Maps a property change on the active calibration view model to a sweep progress report.
        /// Which view model's property is read depends on m_currentCalibration.Type, so that
        /// selection must be set while these handlers are attached. OSL has one progress property
        /// per standard, and other property names are ignored.
        /// </summary>
        private void OnCalVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (m_currentCalibration.Type.Value)
            {
                case CalibrationType.ChannelPower:
                    switch (e.PropertyName)
                    {
                        case nameof(BandwidthCalibrationViewModel.Progress):
                            OnCalibrationSweepProgress(m_calibrationVm.BandwidthCalibrationViewModel.Progress);
                            break;
                    }
                    break;
                case CalibrationType.DTP:
                    switch (e.PropertyName)
                    {
                        case nameof(DTPCalibrationViewModel.Progress):
                            OnCalibrationSweepProgress(m_calibrationVm.DTPCalibrationViewModel.Progress);
                            break;
                    }
                    break;
                case CalibrationType.OSL:
                    switch (e.PropertyName)
                    {
                        case nameof(OslCalibrationViewModel.OpenCircuitProgress):
                            OnCalibrationSweepProgress(m_calibrationVm.OslCalibrationViewModel.OpenCircuitProgress);
                            break;
                        case nameof(OslCalibrationViewModel.ShortCircuitProgress):
                            OnCalibrationSweepProgress(m_calibrationVm.OslCalibrationViewModel.ShortCircuitProgress);
                            break;
                        case nameof(OslCalibrationViewModel.LoadCircuitProgress):
                            OnCalibrationSweepProgress(m_calibrationVm.OslCalibrationViewModel.LoadCircuitProgress);
                            break;
                    }
                    break;
                case CalibrationType.Transmission:
                    switch (e.PropertyName)
                    {
                        case nameof(TransometerCalibrationViewModel.Progress):
                            OnCalibrationSweepProgress(m_calibrationVm.TransometerCalibrationViewModel.Progress);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Succeeded, failed and cancelled each report the outcome first and then detach all four
        /// handlers for the current type. Later view model events are not forwarded until the
        /// handlers are attached again.
        /// </summary>
        private void OnCalVmCalibrationSucceeded(object sender, EventArgs e)
        {
            OnCalibrationSucceeded();
            UnsubscribeCalibrationEvents(m_currentCalibration.Type.Value);
        }

        private void OnCalVmCalibrationFailed(object sender, Exception e)
        {
            OnCalibrationFailed(e.Message);
            UnsubscribeCalibrationEvents(m_currentCalibration.Type.Value);
        }

        private void OnCalVmCalibrationCancelled(object sender, EventArgs e)
        {
            OnCalibrationCancelled();
            UnsubscribeCalibrationEvents(m_currentCalibration.Type.Value);
        }

        /// <summary>
        /// The type passed in must be the one whose view model the handlers were attached to.
        /// Otherwise the handlers stay attached to the other view model.
        /// </summary>
        private void UnsubscribeCalibrationEvents(CalibrationType type)
        {
            switch (type)
            {
                case CalibrationType.OSL:
                    m_calibrationVm.OslCalibrationViewModel.PropertyChanged -= OnCalVmPropertyChanged;
                    m_calibrationVm.OslCalibrationViewModel.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    m_calibrationVm.OslCalibrationViewModel.CalibrationFailed -= OnCalVmCalibrationFailed;
                    m_calibrationVm.OslCalibrationViewModel.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                    break;
                case CalibrationType.ChannelPower:
                    m_calibrationVm.BandwidthCalibrationViewModel.PropertyChanged -= OnCalVmPropertyChanged;
                    m_calibrationVm.BandwidthCalibrationViewModel.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    m_calibrationVm.BandwidthCalibrationViewModel.CalibrationFailed -= OnCalVmCalibrationFailed;
                    m_calibrationVm.BandwidthCalibrationViewModel.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                    break;
                case CalibrationType.DTP:
                    m_calibrationVm.DTPCalibrationViewModel.PropertyChanged -= OnCalVmPropertyChanged;
                    m_calibrationVm.DTPCalibrationViewModel.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    m_calibrationVm.DTPCalibrationViewModel.CalibrationFailed -= OnCalVmCalibrationFailed;
                    m_calibrationVm.DTPCalibrationViewModel.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                    break;
                case CalibrationType.Transmission:
                    m_calibrationVm.TransometerCalibrationViewModel.PropertyChanged -= OnCalVmPropertyChanged;
                    m_calibrationVm.TransometerCalibrationViewModel.CalibrationSucceeded -= OnCalVmCalibrationSucceeded;
                    m_calibrationVm.TransometerCalibrationViewModel.CalibrationFailed -= OnCalVmCalibrationFailed;
                    m_calibrationVm.TransometerCalibrationViewModel.CalibrationCancelled -= OnCalVmCalibrationCancelled;
                    break;
            }
        }

        public override void NewReport(string connectionId)
        {
            // The report model is cleared directly on the calling thread, without going through
            // the dispatcher.
            AppResources.ReportModel.Clear();
        }

        /// <summary>
        /// Applies a partial update: null fields leave the current value, and any non-null value,
        /// including an empty string, overwrites it. The returned object shows the resulting state,
        /// so sending only Site returns the new Site with the other three current values.
        /// </summary>
        public override Gardezo.UnifyApi.ReportConfiguration ConfigureReport(string connectionId, Gardezo.UnifyApi.ReportConfiguration reportConfiguration)
        {
            var model = AppResources.ReportViewModel;
            if (reportConfiguration.Comment != null) model.Comment = reportConfiguration.Comment;
            if (reportConfiguration.LocationDescription != null) model.LocationDescription = reportConfiguration.LocationDescription;
            if (reportConfiguration.Operator != null) model.Operator = reportConfiguration.Operator;
            if (reportConfiguration.Site != null) model.Site = reportConfiguration.Site;

            return new Gardezo.UnifyApi.ReportConfiguration
            {
                Comment = model.Comment,
                LocationDescription = model.LocationDescription,
                Operator = model.Operator,
                Site = model.Site,
            };
        }

        public override void RecordTrace(string connectionId, string traceId, string comment)
        {
            // Resolves traceId into its page, mode, channel and trace view models. Only mode and
            // trace are used here.
            var (page, mode, channel, trace) = GetViewModels(traceId);

            AppResources.MainThreadDispatcher.Invoke(async () =>
            {
                Location location = null;
                if (AppResources.Locator != null)
                {
                    // A location is only requested when a locator exists, with a 10 second limit.
                    // Otherwise the trace is recorded with a null location.
                    location = await AppResources.Locator.GetLocation(TimeSpan.FromSeconds(10));
                }
                mode.RecordTrace(trace, comment, location);
            }).GetAwaiter().GetResult();
        }

        public override void RecordImage(string connectionId, IStreamSource<byte[]> image, string comment, IList<string> tags)
        {
            // The image goes through a GUID-named temp file whose extension comes from the
            // content-type header, just like the report logo.
            var tempFileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + image.Headers["content-type"].ToExtension());
            Blob.DownloadToFile(image, tempFileName);

            // The path is passed as the source of the recorded image, and null is given as the
            // fourth argument. The file is deleted right after this call returns.
            AppResources.ReportModel.RecordImage(tempFileName, comment, tags, null);
            File.Delete(tempFileName);
        }

        public override void OpenReport(string connectionId, IStreamSource<byte[]> report)
        {
            // Report uploads are always saved with a .zip extension, whatever their headers say.
            var tempFileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + ".zip");
            Blob.DownloadToFile(report, tempFileName);

            // GetAwaiter().GetResult() blocks until the report has finished opening, so the temp
            // file is not deleted while still in use.
            AppResources.ReportModel.OpenAsync(tempFileName).GetAwaiter().GetResult();
            File.Delete(tempFileName);
        }

        public override void MergeReport(string connectionId, IStreamSource<byte[]> report)
        {
            var tempFileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + ".zip");
            Blob.DownloadToFile(report, tempFileName);

            // Merging follows the same pattern as opening: the call blocks until MergeAsync
            // completes, and then the temp file is deleted.
            AppResources.ReportModel.MergeAsync(tempFileName).GetAwaiter().GetResult();
            File.Delete(tempFileName);
        }
    }
}
