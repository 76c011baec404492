/*
 * Mirrors the current user state's stimulus for the view. Each model point is wrapped in a Point
 * view model, the port view models are kept in step with the user state's ports, and commands add,
 * remove, start and stop. The Model setter runs whenever the configuration manager reports a new
 * user state. It unhooks the old model's events, rebuilds ports and points, and re-raises property
 * and command-state notifications. Point view models hold frequency in kHz and time in seconds,
 * convert them to the app's display units, and write edits back to the model only when they
 * validate.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Validation;
using StimulusPoint = Gardezo.UnifyShared.Models.StimulusModel.Point;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class StimulusViewModel : ViewModelBase
	{
		private readonly AppStateModel m_appState;
		private PortViewModel? m_port;
		private Point? m_selectedPoint;
		private StimulusModel? m_model;

		public StimulusViewModel(ConfigurationManager configurationManager)
		{
			m_appState = configurationManager.AppState;
			// The handler is attached before the first read, so later user-state swaps replace
			// Model through its setter.
			configurationManager.UserStateChanged += (s, e) => Model = configurationManager.UserState?.Stimulus;
			Model = configurationManager.UserState?.Stimulus;

			configurationManager.PortAssignmentChanged += OnPortsChanged;
		}

		public PortViewModel? Port
		{
			get => m_port;
			set
			{
				// Set returns true only on an actual change; the choice is then written into the
				// model by looking the port up by name.
				if (Set(ref m_port, value))
				{
					if (Model != null && m_port != null)
					{
						Model.Port = Model.UserState!.GetPort(m_port.Name!, true)!;
					}
				}
			}
		}

		public ObservableCollection<Point>? Points { get; private set; }

		public Point? SelectedPoint
		{
			get => m_selectedPoint;
			set
			{
				if (Set(ref m_selectedPoint, value))
				{
					RemovePointCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public StimulusModel? Model
		{
			get => m_model;
			private set
			{
				// Reference comparison: reassigning the same model does nothing, so its event
				// handlers are not attached twice.
				if (m_model != value)
				{
					if (m_model != null)
					{
						m_model.UserState!.PortsChanged -= OnPortsChanged;
						m_model.PointAdded -= OnPointAdded;
						m_model.PointRemoved -= OnPointRemoved;
						m_model.PropertyChanged -= OnModelPropertyChanged;
					}

					m_model = value;
					// Ports must be rebuilt before the matching port is looked up below.
					UpdatePorts();

					if (m_model != null)
					{
						m_model.UserState.PortsChanged += OnPortsChanged;
						m_model.PointAdded += OnPointAdded;
						m_model.PointRemoved += OnPointRemoved;
						m_model.PropertyChanged += OnModelPropertyChanged;

						// Populate VMs from Model.
						m_port = Ports!.FirstOrDefault(vm => vm.Model == m_model.Port);
						Points = new ObservableCollection<Point>(m_model.Points.Select(point => new Point(point, m_appState)));
					}
					else
					{
						m_port = null;
						Points = new ObservableCollection<Point>();
					}

					// Clearing the selection through the property also refreshes
					// RemovePointCommand.
					SelectedPoint = null;
					RaisePropertyChanged($"Port");
					RaisePropertyChanged($"Points");
					// A null property name takes the refresh-everything branch of
					// OnModelPropertyChanged.
					OnModelPropertyChanged(this, new PropertyChangedEventArgs(null));
				}
			}
		}

		private void OnPortsChanged(object? sender, System.EventArgs e)
		{
			UpdatePorts();
		}

		private void UpdatePorts()
		{
			var ports = new List<PortViewModel>();

			if (Model != null)
			{
				foreach (var port in Model.UserState!.Ports)
				{
					// An existing view model for the same port model is reused so that bindings
					// keep the same object; unknown ports get a new one.
					var portVM = Ports!.FirstOrDefault(vm => vm.Model == port) ?? new PortViewModel(port);
					ports.Add(portVM);
				}
			}

			Ports = ports;
		}

		private void OnPointAdded(object? sender, EventArgs<StimulusPoint> e)
		{
			Points!.Add(new Point(e.Value, m_appState));
		}

		private void OnPointRemoved(object? sender, EventArgs<StimulusPoint> e)
		{
			// First throws if no view model wraps the removed model point.
			var point = Points!.Where(pvm => e.Value.Equals(pvm.Model)).First();
			Points!.Remove(point);
		}

		private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs? e)
		{
			if (string.IsNullOrEmpty(e?.PropertyName))
			{
				RaisePropertyChanged("TriggerStateLabel");
				RaisePropertyChanged("TriggerStateIconResourceId");
				// CanExecuteChanged notifications go through MainThreadDispatcher in every branch.
				AppResources.MainThreadDispatcher.Invoke(() =>
				{
					AddPointCommand.RaiseCanExecuteChanged();
					RemovePointCommand.RaiseCanExecuteChanged();
					ToggleTriggerStateCommand.RaiseCanExecuteChanged();
				});
			}
			else switch (e.PropertyName)
			{
				case "IsRunning":
					RaisePropertyChanged("TriggerStateLabel");
					RaisePropertyChanged("TriggerStateIconResourceId");
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						AddPointCommand.RaiseCanExecuteChanged();
						RemovePointCommand.RaiseCanExecuteChanged();
					});
					break;

				// CanStart only affects the start/stop command, not adding or removing points.
				case "CanStart":
					AppResources.MainThreadDispatcher.Invoke(() => ToggleTriggerStateCommand.RaiseCanExecuteChanged());
					break;
			}
		}

		private RelayCommand? m_showNavigationCommand;
		public RelayCommand ShowNavigationCommand
		{
			get
			{
				return m_showNavigationCommand ?? (m_showNavigationCommand = new RelayCommand(() =>
				{
					Messenger.Default.Send<NavigationViewModel.PageShortcut?>(null);
				}));
			}
		}

		private RelayCommand? m_addPointCommand;
		public RelayCommand AddPointCommand
		{
			get
			{
				return m_addPointCommand ?? (m_addPointCommand = new RelayCommand(
				() =>
				{
					Model?.AddPoint(new StimulusPoint(1e6, 5.0));
				},
				() =>
				{
					// If Model is null, !Model?.IsRunning yields null and ?? turns it into false.
					// Editing is therefore allowed only when a model exists, it is not running,
					// and navigation is pinned or hidden.
					return (!Model?.IsRunning ?? false) && (AppResources.NavigationViewModel!.NavPinned || !AppResources.NavigationViewModel.NavVisible);
				}));
			}
		}

		private RelayCommand? m_removePointCommand;
		public RelayCommand RemovePointCommand
		{
			get
			{
				return m_removePointCommand ?? (m_removePointCommand = new RelayCommand(
				() =>
				{
					// The index is taken before removal, because RemovePoint raises PointRemoved
					// and shrinks Points. Next, the old slot clamped to the new end is selected.
					// For example, with 3 points, removing index 2 selects Min(1, 2) = 1, the new
					// last point; removing index 0 selects Min(1, 0) = 0, the point that moved
					// into that slot.
					var oldPointIndex = Points!.IndexOf(SelectedPoint!);
					Model!.RemovePoint(SelectedPoint!.Model);
					if (Points.Count > 0)
					{
						SelectedPoint = Points[System.Math.Min(Points.Count - 1, oldPointIndex)];
					}
					else
					{
						SelectedPoint = null;
					}
				},
				() =>
				{
					return SelectedPoint != null && (!Model?.IsRunning ?? false) && (AppResources.NavigationViewModel!.NavPinned || !AppResources.NavigationViewModel.NavVisible);
				}));
			}
		}

		private RelayCommand? m_toggleTriggerStateCommand;
		public RelayCommand ToggleTriggerStateCommand
		{
			get
			{
				return m_toggleTriggerStateCommand ?? (m_toggleTriggerStateCommand = new RelayCommand(
				() =>
				{
					if (Model == null) return;

					if (Model.IsRunning)
					{
						AppResources.Sentry.TrackEvent("Stimulus.Stop");
						Model.Stop();
					}
					else
					{
						AppResources.Sentry.TrackEvent("Stimulus.Start");
						// StartAsync is not awaited; the label and commands update later through
						// the model's IsRunning notification.
						Model.StartAsync();
					}
				},
				() =>
				{
					return (Model?.CanStart ?? false) && (AppResources.NavigationViewModel!.NavPinned || !AppResources.NavigationViewModel.NavVisible);
				}));
			}
		}

		/// <summary>
		/// ?? binds tighter than ?:, so a missing model reads as not running and shows "Start".
		/// </summary>
		public string TriggerStateLabel => Model?.IsRunning ?? false ? "Stop" : "Start";
		public string TriggerStateIconResourceId => Model?.IsRunning ?? false ? "iconRedSquareStop" : "iconGreenTrianglePlay";

		private List<PortViewModel> m_ports = new List<PortViewModel>();
		public List<PortViewModel> Ports
		{
			get => m_ports;
			set => Set(ref m_ports, value);
		}

		/// <summary>
		/// Wraps one stimulus point for editing. It stores values in base units, converts them for
		/// display, and validates each edit before copying it to the model.
		/// </summary>
		[Preserve(AllMembers = true)]
		public class Point : ViewModelBase
		{
			[Preserve(AllMembers = true)]
			public enum ValidationError
			{
				FrequencyOutOfRange,
				TimeIsZeroOrNegative
			}


			private readonly AppStateModel m_appState;
			private double m_frequency_kHz;
			private double m_time_s;
			private IValidator? m_frequencyValidator;
			private IValidator? m_timeValidator;

			/// <summary>
			/// Copies the model's values into the fields and runs every validator immediately, so
			/// an out-of-range point shows its error from the start.
			/// </summary>
			public Point(StimulusPoint model, AppStateModel appState)
			{
				Model = model;
				model.PropertyChanged += OnModelPropertyChanged;

				m_appState = appState;
				m_appState.PropertyChanged += OnAppStatePropertyChanged;

				m_frequency_kHz = Model.Frequency_kHz;
				m_time_s = Model.Time_s;

				foreach (var validator in this.GetValidators())
				{
					validator.Validate();
				}
			}

			public StimulusPoint Model { get; private set; }

			public Unit FrequencyUnit => m_appState.FrequencyUnit;
			public double Frequency
			{
				// The value is converted from kHz into the display unit; the setter converts back.
				// An invalid entry stays in the field and is shown with its error, but it does not
				// reach the model.
				get => Units.Convert(FrequencyUnit, m_frequency_kHz, Unit.kHz);
				set
				{
					var valueInKhz = Units.Convert(Unit.kHz, value, FrequencyUnit);
					if (Set(ref m_frequency_kHz, valueInKhz))
					{
						FrequencyValidator.Validate();
						if (FrequencyValidator.IsValid)
						{
							Model.Frequency_kHz = m_frequency_kHz;
						}
					}
				}
			}

			public Unit TimeUnit => m_appState.TimeUnit;
			public double Time
			{
				get => Units.Convert(TimeUnit, m_time_s, Unit.s);
				set
				{
					var valueInSeconds = Units.Convert(Unit.s, value, TimeUnit);
					if (Set(ref m_time_s, valueInSeconds))
					{
						TimeValidator.Validate();
						if (TimeValidator.IsValid)
						{
							Model.Time_s = m_time_s;
						}
					}
				}
			}

			public IValidator FrequencyValidator => m_frequencyValidator ?? (m_frequencyValidator = new LambdaValidator(emitError =>
			{
				// The valid range is 54000 to 4100000 kHz inclusive; for example, 5000000 kHz
				// raises FrequencyOutOfRange.
				if (m_frequency_kHz > 4100000 || m_frequency_kHz < 54000) {
					emitError(ValidationError.FrequencyOutOfRange);
				}
			})
			{ ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });

			public IValidator TimeValidator => m_timeValidator ?? (m_timeValidator = new LambdaValidator(emitError =>
			{
				// Zero counts as invalid as well as negative values.
				if (m_time_s <= 0) {
					emitError(ValidationError.TimeIsZeroOrNegative);
				}
			})
			{ ErrorMessageFormatter = errors => GenerateErrorMessages(errors) });

			private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
			{
				var messages = new List<string>();

				foreach (var error in errors)
				{
					// The bounds in the message are converted into the current display unit so
					// that they match what the user typed.
					if (error.Equals(ValidationError.FrequencyOutOfRange)) messages.Add(Strings.T("Error_FrequencyOutOfRange", Units.Convert(FrequencyUnit, 54000, Unit.kHz), Units.Convert(FrequencyUnit, 4100000, Unit.kHz), FrequencyUnit));
					if (error.Equals(ValidationError.TimeIsZeroOrNegative)) messages.Add(Strings.T("Error_TimeIsZeroOrNegative"));
				}

				return messages;
			}

			private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs? e)
			{
				if (string.IsNullOrEmpty(e?.PropertyName))
				{
					RaisePropertyChanged(nameof(Frequency));
					RaisePropertyChanged(nameof(Time));
				}
				else
					switch (e.PropertyName)
					{
						case nameof(Model.Frequency_kHz):
							RaisePropertyChanged(nameof(Frequency));
							break;
						case nameof(Model.Time_s):
							RaisePropertyChanged(nameof(Time));
							break;
			}
			}

			private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs? e)
			{
				// A unit change re-announces both the unit and the value, because the displayed
				// number depends on the unit.
				if (string.IsNullOrEmpty(e?.PropertyName)) return;
				switch (e.PropertyName)
				{
					case nameof(AppStateModel.FrequencyUnit):
						RaisePropertyChanged(nameof(FrequencyUnit));
						RaisePropertyChanged(nameof(Frequency));
						break;
					case nameof(AppStateModel.TimeUnit):
						RaisePropertyChanged(nameof(TimeUnit));
						RaisePropertyChanged(nameof(Time));
						break;
				}
			}
		}
	}
}
