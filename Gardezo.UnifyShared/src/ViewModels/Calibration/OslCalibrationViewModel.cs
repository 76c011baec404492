/*
 * Drives a calibration of the first port of an OslCal. The user sweeps each of the Open, Short and
 * Load standards through CalibrateCommand. ApplyCommand then processes the three sweeps against
 * the selected cal kit, and SaveCommand and LoadCommand write or read the result as .osl files.
 * The calibrator is never assigned from outside: setting Cal hooks the port's DeviceChanged event,
 * which takes a CaaOslCalibrator from the device and refreshes every command's enabled state.
 * CurrentlySweepingCircuit and IsProcessing act as busy flags that gate the commands, while m_cts
 * and m_currentTask let Cancel signal the running sweep or processing and wait for it before
 * resetting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Resources;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.Notifications;
using Notification = Gardezo.UnifyShared.Notifications.Notification;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
	[Preserve(AllMembers = true)]
	public class OslCalibrationViewModel : ViewModelBase
	{
    /// <summary>
    /// A new source is created by each Calibrate and Apply run, so Cancel signals only the most
    /// recently started one.
    /// </summary>
    private CancellationTokenSource m_cts;
    /// <summary>
    /// Holds the task last started by CalibrateCommand or ApplyCommand; Save and Load tasks are not
    /// stored here, so Cancel does not wait for them.
    /// </summary>
    private Task m_currentTask;
    private Timer m_timer;
    private CalibrationViewModel m_calibrationViewModel;
    /// <summary>
    /// Maps each kit name to true when it is an embedded resource and false when it comes from the
    /// app storage folder; Apply reads this flag to choose the loader.
    /// </summary>
    private Dictionary<string, bool> m_calKits;
    private IResourceProvider m_externalCalKitFileSource;
    private OslCal m_cal;
    private CaaOslCalibrator m_calibrator;
    private string m_selectedKit;
    private RelayCommand<OslStandard> m_calibrateCommand;
    private RelayCommand<bool> m_clearCommand;
    private RelayCommand m_cancelCommand;
    private RelayCommand m_applyCommand;
    private RelayCommand<string> m_saveCommand;
    private RelayCommand<string> m_loadCommand;
    /// <summary>
    /// Non-null only while Calibrate is sweeping a standard; the finally block in Calibrate resets
    /// it on every outcome.
    /// </summary>
    private OslStandard? m_currentlySweepingCircuit;
    private bool m_isProcessing;

    public event EventHandler<EventArgs<OslStandard>> CalibrationSucceeded;
    public event EventHandler<Exception> CalibrationFailed;
    public event EventHandler CalibrationCancelled;

    public OslCalibrationViewModel(CalibrationViewModel calibrationViewModel)
    {
      // The first embedded kit becomes the default selection, so at least one embedded kit must
      // exist because First requires a non-empty sequence.
      m_calKits = CalibrationResources.ListEmbeddedCalKits<OslStandard>().ToDictionary( name => name, embedded => true);
      m_selectedKit = m_calKits.Keys.First();

      var calCache = Path.Combine(AppResources.AppStorageDirectory, "CalKits", "OSL");
      Directory.CreateDirectory(calCache);
      m_externalCalKitFileSource = new FileResourceProvider(calCache);

      // Kits found on disk are stored with false; a file kit whose name matches an embedded kit
      // overwrites that entry, so Apply then loads the file version.
      foreach (var name in CalibrationResources.ListCalKits<OslStandard>(m_externalCalKitFileSource, ".")) m_calKits[name] = false;  

      m_calibrationViewModel = calibrationViewModel;

      // The returned task is kept in m_currentTask so that Cancel can await the sweep before
      // resetting the calibrator.
      CalibrateCommand = new RelayCommand<OslStandard>(circuit =>
      {
        AppResources.Sentry.TrackEvent("Cal.OSL." + circuit.ToString());
        m_currentTask = Calibrate(circuit);
      }, circuit => Calibrator != null && !CurrentlySweepingCircuit.HasValue && !IsProcessing && !m_calibrationViewModel.Calibrating);

      // Passing true skips the confirmation prompt; the command is enabled only when the cal
      // carries a date, meaning a calibration exists to clear.
      ClearCommand = new RelayCommand<bool>(async hidePrompt => 
      {
        if (hidePrompt || await AppResources.Popupper.Prompt("Clear", "ClearCalibration_Confirmation", "Yes", "No"))
        {
          AppResources.Sentry.TrackEvent("Cal.OSL.Clear");
          Calibrator.ClearCal();
          ClearCommand.RaiseCanExecuteChanged();
          RaisePropertyChanged(nameof(LastCalDateString));
        } 
      }, prompt => Cal != null && Cal.Date.HasValue && !IsProcessing);

      // Apply requires every standard's progress to equal exactly 1, so a standard swept only to
      // 0.5 keeps the command disabled.
      ApplyCommand = new RelayCommand(() =>
      {
        AppResources.Sentry.TrackEvent("Cal.OSL.Apply");
        m_currentTask = Apply();
      }, () => Calibrator != null && OpenCircuitProgress == 1 && ShortCircuitProgress == 1 && LoadCircuitProgress == 1 && !IsProcessing && !m_calibrationViewModel.Calibrating);

      // A blank name writes to a timestamped temp file and then hands it to the file browser. A
      // non-blank name writes under CALIBRATION_PATH in the device's identifier folder. For
      // example, "bench" becomes "bench.osl", while "Bench.OSL" is kept because the check compares
      // in lower case.
      SaveCommand = new RelayCommand<string>( async fileName =>
      {
        if (string.IsNullOrWhiteSpace(fileName))
        {
          var temporaryFileName = Path.Combine(AppResources.TempDirectory, $"Calibration-{Calibrator.CaaIdentifier}-{DateTime.Now:yyyyMMMdd-HHmmss}.osl");
          if (await Save(temporaryFileName))
          {
            try
            {
              var result = await AppResources.FileBrowser.SaveFile(new FileRequest
              {
                TemporaryFileName = temporaryFileName,
                Title = Strings.T("Calibration_SaveOSLCal"),
                FileExtension = ".osl",
                Directory = AppResources.ConfigurationManager.AppState.OslCalibrationsDirectory,
                DefaultDirectory = AppResources.DefaultUserStorageDirectory
              });
              // The remembered directory is updated only when the dialog returns; a
              // TaskCanceledException from the dialog is swallowed and leaves the setting
              // unchanged.
              AppResources.ConfigurationManager.AppState.OslCalibrationsDirectory = result.Directory;
            }
            catch (TaskCanceledException) { }
          }
        }
        else
        {
          string baseDirectory = Path.Combine(CaaResources.CALIBRATION_PATH, Calibrator.CaaIdentifier);
          Directory.CreateDirectory(baseDirectory);
          if (!fileName.ToLower().EndsWith(".osl"))
            fileName = fileName + ".osl";
          await Save(Path.Combine(baseDirectory, fileName));
        }
      }, fileName => Cal != null && Cal.Date.HasValue && !IsProcessing);

      // Mirrors SaveCommand's two modes, but it does not need an existing cal date; it is enabled
      // whenever no sweep or processing is running.
      LoadCommand = new RelayCommand<string>( async fileName =>
      {
        if (string.IsNullOrWhiteSpace(fileName))
        {
          try
          {
            var result = await AppResources.FileBrowser.OpenFile(new FileRequest
            {
              Title = Strings.T("Calibration_LoadOSLCal"),
              FileExtension = ".osl",
              Directory = AppResources.ConfigurationManager.AppState.OslCalibrationsDirectory,
              DefaultDirectory = AppResources.DefaultUserStorageDirectory
            });
            AppResources.ConfigurationManager.AppState.OslCalibrationsDirectory = result.Directory;
            await Load(result.Open());
          }
          catch (TaskCanceledException) { }
        }
        else
        {
          string baseDirectory = Path.Combine(CaaResources.CALIBRATION_PATH, Calibrator.CaaIdentifier);
          if (!fileName.ToLower().EndsWith(".osl"))
            fileName = fileName + ".osl";
          await Load(Path.Combine(baseDirectory, fileName));
        }
      }, fileName => !CurrentlySweepingCircuit.HasValue && !IsProcessing);

      // Enabled while work is running or while any standard has partial sweep progress, so already
      // collected sweeps can be discarded through Cancel's Reset.
      CancelCommand = new RelayCommand(async () => 
      {
        AppResources.Sentry.TrackEvent("Cal.OSL.Cancel");
        await Cancel();
      }, () => Calibrator !=null && ( CurrentlySweepingCircuit.HasValue || OpenCircuitProgress > 0 
                                                                          || ShortCircuitProgress > 0 || LoadCircuitProgress > 0 || IsProcessing ));

      // Raises LastCalDateString every second so the colloquial elapsed-time text advances without
      // any other change; the callback runs on a timer thread.
      m_timer = new Timer((object state) => { RaisePropertyChanged(nameof(LastCalDateString)); },
                      null, 1000, 1000);
    }

    /// <summary>
    /// Returns a copied list of the keys, so callers cannot change m_calKits through it.
    /// </summary>
    public IEnumerable<string> Kits => m_calKits.Keys.ToList();

    public string SelectedKit
    {
      get { return m_selectedKit; }
      set { Set(ref m_selectedKit, value);  }
    }

    public RelayCommand<OslStandard> CalibrateCommand
    {
      get { return m_calibrateCommand; }
      private set { Set(ref m_calibrateCommand, value); }
    }

    public RelayCommand<bool> ClearCommand
    {
      get { return m_clearCommand; }
      private set { Set(ref m_clearCommand, value); }
    }

    public RelayCommand CancelCommand
    {
      get { return m_cancelCommand; }
      private set { Set(ref m_cancelCommand, value); }
    }

    public RelayCommand ApplyCommand
    {
      get { return m_applyCommand; }
      private set { Set(ref m_applyCommand, value); }
    }

    public RelayCommand<string> SaveCommand
    {
      get { return m_saveCommand; }
      private set { Set(() => SaveCommand, ref m_saveCommand, value); }
    }

    public RelayCommand<string> LoadCommand
    {
      get { return m_loadCommand; }
      private set { Set(() => LoadCommand, ref m_loadCommand, value); }
    }

    /// <summary>
    /// The three commands are refreshed only when Set reports an actual change.
    /// </summary>
    public OslStandard? CurrentlySweepingCircuit
    {
      get { return m_currentlySweepingCircuit; }
      private set
      {
        if (Set(ref m_currentlySweepingCircuit, value))
        {
          CalibrateCommand.RaiseCanExecuteChanged();
          ApplyCommand.RaiseCanExecuteChanged();
          CancelCommand.RaiseCanExecuteChanged();
        }
      }
    }

    /// <summary>
    /// Set to true by Apply, Save and Load for the duration of their work; every command except
    /// Load is refreshed on change.
    /// </summary>
    public bool IsProcessing
    {
      get { return m_isProcessing; }
      private set
      {
        if (Set(ref m_isProcessing, value))
        {
          CalibrateCommand.RaiseCanExecuteChanged();
          ClearCommand.RaiseCanExecuteChanged();
          ApplyCommand.RaiseCanExecuteChanged();
          CancelCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public async Task Cancel()
    {
      // Cancel waits for the running Calibrate or Apply to finish before resetting the calibrator.
      // This keeps Reset from running during a sweep or processing. If nothing has been started,
      // m_currentTask is null and the wait is skipped.
      m_cts?.Cancel();
      if (m_currentTask != null)
        await m_currentTask;
      Calibrator?.Reset();
      // Passing null tells bindings that all properties changed, so the progress values are
      // re-read after Reset.
      RaisePropertyChanged(null);
      ApplyCommand.RaiseCanExecuteChanged();
      CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The old cal's handlers are removed and Calibrator is cleared before the new cal is hooked.
    /// The direct OnDeviceChanged call picks up a device that is already attached, because the
    /// event fires only on later changes. Only Ports[0] is observed.
    /// </summary>
    public OslCal Cal
    {
      get { return m_cal; }
      set
      {
        if (m_cal != value)
        {
          if (m_cal != null)
          {
            m_cal.PropertyChanged -= OnCalPropertyChanged;
            m_cal.Ports[0].DeviceChanged -= OnDeviceChanged;
            Calibrator = null;
          }

          m_cal = value;

          if(null != m_cal)
          {
            m_cal.PropertyChanged += OnCalPropertyChanged;
            m_cal.Ports[0].DeviceChanged += OnDeviceChanged;
            OnDeviceChanged(null, null);
          }

          RaisePropertyChanged(nameof(CalStatus));       
        }
      }
    }

    private void OnCalPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // A null or empty property name means all properties changed, so CalStatus is raised in that
      // case as well as for Status.
      if (String.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Status")
      {
        RaisePropertyChanged(nameof(CalStatus));
      }
    }

    private void OnDeviceChanged(object sender, EventArgs e)
    {
      // Calibrator becomes null when the port has no device or the device is not a CaaDeviceModel,
      // which disables every command gated on it.
      Calibrator = (Cal?.Ports[0]?.Device as CaaDeviceModel)?.GetOslCalibrator();
    }

    public CalStatus? CalStatus => Cal?.Status;

    private CaaOslCalibrator Calibrator
    {
      get { return m_calibrator; }
      set
      {
        if (m_calibrator != value)
        {
          m_calibrator = value;
          RaisePropertyChanged(null);
          // The command refresh is sent through the main-thread dispatcher, while the
          // property-change notification above is raised on whatever thread set Calibrator.
          AppResources.MainThreadDispatcher.Invoke(() =>
          {
            CalibrateCommand.RaiseCanExecuteChanged();
            ClearCommand.RaiseCanExecuteChanged();
            ApplyCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
          });          
        }
      }
    }

    public string Title => Strings.T("OSLCalibration") + " (" + Calibrator.CaaIdentifier + ")";
    /// <summary>
    /// Each value is read from the calibrator's SweepProgress entry for that standard and is 0
    /// without a calibrator; ApplyCommand treats 1 as a completed sweep.
    /// </summary>
    public double OpenCircuitProgress => null != Calibrator ? Calibrator.SweepProgress[OslStandard.Open] : 0;
    public double ShortCircuitProgress => null != Calibrator ? Calibrator.SweepProgress[OslStandard.Short] : 0;
    public double LoadCircuitProgress => null != Calibrator ? Calibrator.SweepProgress[OslStandard.Load] : 0;
    public double ProcessingProgress => null != Calibrator ? Calibrator.ProcessingProgress : 0;
    /// <summary>
    /// The elapsed time is taken against UtcNow, so Cal.Date is treated as UTC. It is turned into a
    /// colloquial phrase, lowercased and formatted into LastCalibratedXAgo.
    /// </summary>
    public string LastCalDateString => null != Cal && Cal.Date.HasValue ? Strings.T("LastCalibratedXAgo", (DateTime.UtcNow - Cal.Date.Value).GetColloquialPhrase().ToLower()) : Strings.T("NotCalibrated");

    /// <summary>
    /// Called for each progress item of the sweep; only the swept standard's property is raised,
    /// and any other value falls through without effect.
    /// </summary>
    private void HandleSweepProgress(CaaOslCalibrator.CalibrationProgressEventArgs e)
    {
      switch(e.SweepStandard)
      {
        case OslStandard.Open: RaisePropertyChanged(nameof(OpenCircuitProgress)); break;
        case OslStandard.Short: RaisePropertyChanged(nameof(ShortCircuitProgress)); break;
        case OslStandard.Load: RaisePropertyChanged(nameof(LoadCircuitProgress)); break;
      }
    }

    private void HandleProcessingProgress(CaaOslCalibrator.CalibrationProgressEventArgs e)
    {
      RaisePropertyChanged(nameof(ProcessingProgress));
    }

	  async Task Calibrate(OslStandard circuit)
    {
      // Before sweeping, awaits IdentifyAsync(0) on the first cal collection whose ports equal
      // this cal's ports in the same order.
      await (from cc in m_calibrationViewModel.CalCollections
            where cc.Ports.SequenceEqual(m_cal.Ports)
            select cc).FirstOrDefault().IdentifyAsync(0);

      // Setting this disables CalibrateCommand and enables CancelCommand through the property
      // setter.
      CurrentlySweepingCircuit = circuit;
      m_cts = new CancellationTokenSource();
      try
      {
        await Calibrator.SetupCalibrationSweepAsync(circuit);
        // Awaiting the observable waits for it to complete. DefaultIfEmpty lets a sweep that emits
        // no progress complete with a default value instead of throwing InvalidOperationException.
        await Calibrator.Sweep(m_cts.Token).Do(HandleSweepProgress).DefaultIfEmpty();

        // A cancelled sweep may complete without throwing, so the token is checked and the outcome
        // is routed into the cancelled branch.
        if (m_cts.IsCancellationRequested)
          throw new TaskCanceledException();

        CalibrationSucceeded?.Invoke(this, new EventArgs<OslStandard>(circuit));
      }
      catch (TaskCanceledException)
      {
        CalibrationCancelled?.Invoke(this, null);
      }
      catch (ConnectionException cex)
      {
        CalibrationFailed?.Invoke(this, cex);
      }
      catch(Exception ex)
      {
        CalibrationFailed?.Invoke(this, ex);
        RaiseErrorNotification(ex);
      }
      finally
      {
        // Clearing the flag in finally re-enables the commands after success, cancellation or
        // failure alike.
        CurrentlySweepingCircuit = null;
        ApplyCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
      }
    }

    async Task Apply()
    {
      IsProcessing = true;
      m_cts = new CancellationTokenSource();
      try
      {
        MeasuredCalKit<OslStandard> kit;
        // The flag from m_calKits picks the source: true loads the embedded resource, and false
        // reads the kit from the storage folder through m_externalCalKitFileSource.
        if (m_calKits[SelectedKit])
          kit = CalibrationResources.LoadEmbeddedCalKit<MeasuredCalKit<OslStandard>, OslStandard>(SelectedKit);
        else
          kit = CalibrationResources.LoadCalKit<MeasuredCalKit<OslStandard>, OslStandard>(m_externalCalKitFileSource, ".", SelectedKit);
        await Calibrator.ProcessSweeps(kit, m_cts.Token).Do(HandleProcessingProgress).DefaultIfEmpty();
        kit = null;

      }
      catch (Exception ex)
      {
        RaiseErrorNotification(ex);
      }
      finally
      {
        IsProcessing = false;
        // Reset runs after both success and failure, so sweep progress returns to its starting
        // state and ApplyCommand stays disabled until all three standards are swept again.
        Calibrator.Reset();
        RaisePropertyChanged(null);
        ApplyCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
      }
    }

	  /// <summary>
	  /// Returns true only when the calibrator's Save returns true. A blank name returns false
	  /// without saving, and an exception shows a notification and also yields false.
	  /// </summary>
	  async Task<bool> Save(string fileName)
    {
      IsProcessing = true;
      RaisePropertyChanged(null);

      try
      {
        // The write runs on the thread pool so the caller's thread is not blocked while the file
        // is written.
        return await Task.Run(() => {
          if (!string.IsNullOrWhiteSpace(fileName))
          {
            return Calibrator.Save(fileName);
          }
          else
            return false;
        });
      }
      catch (Exception ex)
      {
        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
      }
      finally
      {
        IsProcessing = false;
        RaisePropertyChanged(null);
      }

      return false;
    }

    async Task Load(string fileName)
    {
      try
      {
        using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
        {
          await Load(stream);
        }
      }
      catch (Exception ex)
      {
        // Likely a file open/read issue.
        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
        return;
      }
    }

    /// <summary>
    /// Reads the calibration on the thread pool. The stream is not disposed here; Load(string)
    /// wraps it in a using block, so the file stays open until this method completes.
    /// </summary>
    async Task Load(Stream stream)
    {
      IsProcessing = true;
      RaisePropertyChanged(null);

      try
      {
        await Task.Run(() =>
        {
          Calibrator.Load(stream);
        });
      }
      catch (Exception ex)
      {
        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Error_SystemException_Title");
      }
      finally
      {
        IsProcessing = false;
        RaisePropertyChanged(null);
        ApplyCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        // Save and Load are refreshed here as well, because a loaded calibration can change
        // whether a dated cal exists.
        SaveCommand.RaiseCanExecuteChanged();
        LoadCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// Returns bare .osl file names from the device's calibration folder, or an empty list when the
    /// folder does not exist; LoadCommand rebuilds the same path from such a name.
    /// </summary>
    public List<string> GetOSLCalFiles()
    {
      List<string> retVal = new List<string>();

      string directory = Path.Combine(CaaResources.CALIBRATION_PATH, Calibrator.CaaIdentifier);
      if (Directory.Exists(directory))
      {
        var dir=new DirectoryInfo(directory);
        var fileInfo=dir.GetFiles("*.osl");
        foreach(var fInfo in fileInfo)
        {
          retVal.Add(fInfo.Name);
        }
      }
      return(retVal);
    }

    void RaiseErrorNotification(Exception ex)
    {
      // The device label falls back to "CAA" when the cal, port, device or type string is null;
      // the notification title combines the localized message with the port's name.
      var deviceName = m_cal?.Ports[0]?.Device?.DeviceType.ToString() ?? "CAA";
      AppResources.Sentry.TrackEvent("Cal.OSL.Error");
      AppResources.NotificationManager.AddNotification(new Notification(NotificationType.CalibrationError, string.Format("{0} ({1})", Strings.T("Error_CaaCalibrationFailed", deviceName), m_cal.Ports[0].Name), ex.Message, ex.StackTrace));
    }
  }
}
