/*
 * Edits one plot limit by mirroring a Limit model's fields into bindable properties and writing
 * them back only when every validator passes. Model changes arrive twice: OnPropertyChanged copies
 * values into the fields at once, and throttled Rx subscriptions raise the matching
 * PropertyChanged half a second later on the main thread. Setters replace NaN, then call
 * UpdateModel, whose writes raise the model's event again; unchanged values stop in Set.
 * Measurement-type and X-range changes go through UpdateMeasurementType, app-state unit changes
 * convert the X bounds, and Dispose must be called to end the subscriptions and detach both
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared.Validation;
using static Gardezo.Platform.Units.Units;
using static Gardezo.Platform.Extensions.MeasurementTypeExtensions;
using static Gardezo.Platform.Units.UnitExtensions;
using System.Linq.Expressions;
using Gardezo.UnifyShared.Models;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class LimitViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Written in place of NaN for Y, both by the Y setter and when Y1 arrives from the model;
		/// the TOLERANCE, AUDIO and RIPPLE defaults below play the same role for their own
		/// properties.
		/// </summary>
		public const double DEFAULT_Y_VALUE = -80;
		public const double DEFAULT_CABLE_LOSS_Y_VALUE = -10;
		public const double DEFAULT_DTF_Y_VALUE = -20;
		public const double DEFAULT_DTP_Y_VALUE = -100;
		public const double DEFAULT_PIM_Y_VALUE = -100;
		public const double DEFAULT_PIM_FINDER_Y_VALUE = -80;
		public const double DEFAULT_RETURN_LOSS_Y_VALUE = -20;
		public const double DEFAULT_SPECTRUM_Y_VALUE = -40;
		public const double DEFAULT_TOLERANCE_VALUE = 10;
		public const double DEFAULT_AUDIO_MIN_TONE_Y_OFFSET = 8;
		public const double DEFAULT_AUDIO_MAX_TONE_Y_OFFSET = 15;
		public const double DEFAULT_AUDIO_SQUELCH_Y_POSITION = -120;
		public const double DEFAULT_RIPPLE_VALUE = 1;

		/// <summary>
		/// Kept so Dispose detaches the handler from the same AppState instance the constructor
		/// subscribed to.
		/// </summary>
		private AppStateModel m_appState;

		/// <summary>
		/// One throttled subscription per model value; each stays live, and its callback keeps
		/// running on the dispatcher, until Dispose.
		/// </summary>
		private IDisposable m_y1Subscription;
		private IDisposable m_toleranceSubscription;
		private IDisposable m_audioMinToneYOffsetSubscription;
		private IDisposable m_audioMaxToneYOffsetSubscription;
		private IDisposable m_audioSquelchYPositionSubscription;
		private IDisposable m_rippleSubscription;
		/// <summary>
		/// False means the X bounds are held at negative and positive infinity and both X
		/// validators skip all their checks.
		/// </summary>
		private bool m_useXRange;
		private double m_startX;
		private double m_endX;
		private double m_y;
		private double m_tolerance;
		private double m_audioMinToneYOffset;
		private double m_audioMaxToneYOffset;
		private double m_audioSquelchYPosition;
		private double m_ripple;
		private LimitType m_type;
		private MeasurementType m_measurementType;
		private bool m_isEnabled;
		private bool m_isAvailable;
		private bool m_isNew;
		/// <summary>
		/// Assigned from outside through RemoveCommand; this class never creates it.
		/// </summary>
		private RelayCommand m_removeCommand;
		private RelayCommand m_editCommand;
		/// <summary>
		/// Created lazily by the matching properties and then kept, so each validator and its last
		/// result last as long as the view model.
		/// </summary>
		private IValidator m_startXValidator;
		private IValidator m_endXValidator;
		private IValidator m_yValidator;
		private IValidator m_toleranceValidator;

		public LimitViewModel(Limit model)
		{
			Model = model;

			// Each of these six pipelines drops repeated values, waits until the model value has
			// stayed put for 0.5 s, then moves to the main thread to store it (NaN becomes its
			// default) and raise PropertyChanged; Throttle emits off the UI thread, hence the
			// dispatcher.
			m_y1Subscription = Model
				.GetPropertyAsObservable(() => Model.Y1)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_y = double.IsNaN(value) ? LimitViewModel.DEFAULT_Y_VALUE : value;
						RaisePropertyChanged("Y");
					});
				});

			m_toleranceSubscription = Model
				.GetPropertyAsObservable(() => Model.Tolerance)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_tolerance = double.IsNaN(value) ? LimitViewModel.DEFAULT_TOLERANCE_VALUE : value;
						RaisePropertyChanged("Tolerance");
					});
				});

			m_audioMinToneYOffsetSubscription = Model
				.GetPropertyAsObservable(() => Model.AudioMinToneYOffset)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_audioMinToneYOffset = double.IsNaN(value) ? LimitViewModel.DEFAULT_AUDIO_MIN_TONE_Y_OFFSET : value;
						RaisePropertyChanged("AudioMinToneYOffset");
					});
				});

			m_audioMaxToneYOffsetSubscription = Model
				.GetPropertyAsObservable(() => Model.AudioMaxToneYOffset)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_audioMaxToneYOffset = double.IsNaN(value) ? LimitViewModel.DEFAULT_AUDIO_MAX_TONE_Y_OFFSET : value;
						RaisePropertyChanged("AudioMaxToneYOffset");
					});
				});

			m_audioSquelchYPositionSubscription = Model
				.GetPropertyAsObservable(() => Model.AudioSquelchYPosition)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_audioSquelchYPosition = double.IsNaN(value) ? LimitViewModel.DEFAULT_AUDIO_SQUELCH_Y_POSITION : value;
						RaisePropertyChanged("AudioSquelchYPosition");
					});
				});

			m_rippleSubscription = Model
				.GetPropertyAsObservable(() => Model.Ripple)
				.DistinctUntilChanged()
				.Throttle(TimeSpan.FromSeconds(0.5))
				.Subscribe(value =>
				{
					AppResources.MainThreadDispatcher.Invoke(() =>
					{
						m_ripple = double.IsNaN(value) ? LimitViewModel.DEFAULT_RIPPLE_VALUE : value;
						RaisePropertyChanged("Ripple");
					});
				});

			// Initial values are copied straight from the model, without the NaN substitution the
			// setters and handlers apply, and without raising PropertyChanged.
			m_useXRange = !Model.IsInfiniteX;
			m_startX = Model.X1;
			m_endX = Model.X2;
			m_y = Model.Y1;
			m_tolerance = Model.Tolerance;
			m_audioMinToneYOffset = Model.AudioMinToneYOffset;
			m_audioMaxToneYOffset = Model.AudioMaxToneYOffset;
			m_audioSquelchYPosition = Model.AudioSquelchYPosition;
			m_ripple = Model.Ripple;

			m_type = Model.Type;
			m_measurementType = Model.MeasurementType;

			m_appState = AppResources.ConfigurationManager.AppState;
			m_appState.PropertyChanged += OnAppStatePropertyChanged;

			if (Model != null)
			{
				Model.PropertyChanged += OnPropertyChanged;
			}

			// Runs every validator that GetValidators returns, so their state reflects the initial
			// values before any setter calls UpdateModel.
			foreach (var validator in this.GetValidators())
			{
				validator.Validate();
			}
		}

		/// <summary>
		/// Undoes everything the constructor hooked up; after this, model and app-state changes no
		/// longer reach this object.
		/// </summary>
		public void Dispose()
		{
			m_y1Subscription.Dispose();
			m_toleranceSubscription.Dispose();
			m_rippleSubscription.Dispose();
			m_audioMinToneYOffsetSubscription.Dispose();
			m_audioMaxToneYOffsetSubscription.Dispose();
			m_audioSquelchYPositionSubscription.Dispose();
			m_appState.PropertyChanged -= OnAppStatePropertyChanged;

			if (Model != null)
			{
				Model.PropertyChanged -= OnPropertyChanged;
			}
		}

		public Limit Model { get; private set; }

		/// <summary>
		/// Reacts to a change of the app's distance, frequency or time unit, or to an empty name
		/// meaning all properties. The new X unit goes to the model first, so the StartX and EndX
		/// setters validate against it; bounds are converted only when the unit really changed and
		/// the two convert. Example: 54000 to 4100000 Hz becomes 54 to 4100 after a switch to kHz.
		/// A distance-unit change on a frequency limit leaves the unit equal, so nothing is
		/// converted, but XUnit is still raised.
		/// </summary>
		private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
            if (string.IsNullOrEmpty(e?.PropertyName)
                || e.PropertyName == "DistanceUnit"
                || e.PropertyName == "FrequencyUnit" 
                || e.PropertyName == "TimeUnit")
            {
				Unit oldXUnit = Model.XUnit;
				Unit newXUnit = GetXUnitFromAppState(MeasurementType);
				Model.XUnit = newXUnit;
				if (oldXUnit != newXUnit && Units.CanConvert(newXUnit, oldXUnit))
				{
					StartX = newXUnit.Convert(StartX, oldXUnit);
					EndX = newXUnit.Convert(EndX, oldXUnit);
				}

				RaisePropertyChanged("XUnit");
            }
		}

		private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// The throttled values are held at once (their event still waits for the throttle), so
			// a setter below that writes the model back within the 0.5 s keeps the new value.
			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Y1")
			{
				m_y = double.IsNaN(Model.Y1) ? LimitViewModel.DEFAULT_Y_VALUE : Model.Y1;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Tolerance")
			{
				m_tolerance = double.IsNaN(Model.Tolerance) ? LimitViewModel.DEFAULT_TOLERANCE_VALUE : Model.Tolerance;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "AudioMinToneYOffset")
			{
				m_audioMinToneYOffset = double.IsNaN(Model.AudioMinToneYOffset) ? LimitViewModel.DEFAULT_AUDIO_MIN_TONE_Y_OFFSET : Model.AudioMinToneYOffset;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "AudioMaxToneYOffset")
			{
				m_audioMaxToneYOffset = double.IsNaN(Model.AudioMaxToneYOffset) ? LimitViewModel.DEFAULT_AUDIO_MAX_TONE_Y_OFFSET : Model.AudioMaxToneYOffset;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "AudioSquelchYPosition")
			{
				m_audioSquelchYPosition = double.IsNaN(Model.AudioSquelchYPosition) ? LimitViewModel.DEFAULT_AUDIO_SQUELCH_Y_POSITION : Model.AudioSquelchYPosition;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Ripple")
			{
				m_ripple = double.IsNaN(Model.Ripple) ? LimitViewModel.DEFAULT_RIPPLE_VALUE : Model.Ripple;
			}

			// Type, MeasurementType, X1 and X2 go through their setters, so a real change raises
			// PropertyChanged and runs the setter's side effects; an empty or null property name
			// refreshes every value in this method.
			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Type")
			{
				Type = Model.Type;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "MeasurementType")
			{
				MeasurementType = Model.MeasurementType;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "X1")
			{
				StartX = Model.X1;
			}

			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "X2")
			{
				EndX = Model.X2;
			}
		}

		/// <summary>
		/// Maps the unit category of the measurement type's domain base unit to the app-wide unit
		/// of that category; any category other than distance, frequency or time throws.
		/// </summary>
		private Unit GetXUnitFromAppState(MeasurementType m)
		{
			UnitCategory category = m.GetDomainBaseUnit().GetCategory();

			switch (category)
			{
				case UnitCategory.Distance:
					return m_appState.DistanceUnit;
				case UnitCategory.Frequency:
					return m_appState.FrequencyUnit;
				case UnitCategory.Time:
					return m_appState.TimeUnit;
				default:
					throw new Exception($"Unsupported unit category {category}.");
			}
        }

		/// <summary>
		/// The old value is read before Set so UpdateMeasurementType sees the toggle and resets the
		/// X bounds; the measurement type is passed unchanged as both old and new.
		/// </summary>
		public bool UseXRange
		{
			get => m_useXRange;
			set
			{
                bool oldUseXRange = m_useXRange;
				if (Set(ref m_useXRange, value))
				{
					UpdateMeasurementType(MeasurementType, MeasurementType, oldUseXRange, value);
				}
			}
		}

		/// <summary>
		/// NaN becomes 0, while infinities pass, which is how an unbounded X range is stored; a
		/// real change revalidates and, when everything is valid, pushes all values to the model.
		/// </summary>
		public double StartX
		{
			get => m_startX;
			set
			{
				if (double.IsNaN(value))
				{
					value = 0;
				}

				if (Set(ref m_startX, value))
				{
					UpdateModel();
				}
			}
		}

		public double EndX
		{
			get => m_endX;
			set
			{
				if (double.IsNaN(value))
				{
					value = 0;
				}

				if (Set(ref m_endX, value))
				{
					UpdateModel();
				}
			}
		}

		/// <summary>
		/// NaN becomes DEFAULT_Y_VALUE (-80) before Set, so this setter never stores NaN;
		/// infinities still pass and YValidator then rejects them for Minimum, Maximum and
		/// Tolerance limits.
		/// </summary>
		public double Y
		{
			get => m_y;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_Y_VALUE;
				}

				if (Set(ref m_y, value))
				{
					UpdateModel();
				}
			}
		}

		/// <summary>
		/// ToleranceValidator checks this value only while Type is Tolerance; for other types any
		/// number is accepted.
		/// </summary>
		public double Tolerance
		{
			get => m_tolerance;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_TOLERANCE_VALUE;
				}

				if (Set(ref m_tolerance, value))
				{
					UpdateModel();
				}
			}
		}

		/// <summary>
		/// No validator checks the three audio values, so they reach the model only when the four
		/// validators in UpdateModel all pass on the other values.
		/// </summary>
		public double AudioMinToneYOffset
		{
			get => m_audioMinToneYOffset;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_AUDIO_MIN_TONE_Y_OFFSET;
				}

				if (Set(ref m_audioMinToneYOffset, value))
				{
					UpdateModel();
				}
			}
		}

		public double AudioMaxToneYOffset
		{
			get => m_audioMaxToneYOffset;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_AUDIO_MAX_TONE_Y_OFFSET;
				}

				if (Set(ref m_audioMaxToneYOffset, value))
				{
					UpdateModel();
				}
			}
		}

		public double AudioSquelchYPosition
		{
			get => m_audioSquelchYPosition;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_AUDIO_SQUELCH_Y_POSITION;
				}

				if (Set(ref m_audioSquelchYPosition, value))
				{
					UpdateModel();
				}
			}
		}

		/// <summary>
		/// Ripple is checked by YValidator, not ToleranceValidator, for any Type other than
		/// Minimum, Maximum and Tolerance; there it must be finite and above zero.
		/// </summary>
		public double Ripple
		{
			get => m_ripple;
			set
			{
				if (double.IsNaN(value))
				{
					value = LimitViewModel.DEFAULT_RIPPLE_VALUE;
				}

				if (Set(ref m_ripple, value))
				{
					UpdateModel();
				}
			}
		}

		/// <summary>
		/// Rebuilt from the enum on every read; for PIMFinder three types are dropped, and
		/// UpdateMeasurementType raises this property only when PIMFinder is entered or left.
		/// </summary>
		public List<LimitType> LimitTypes
		{
            get
            {
				List<LimitType> types = Enum.GetValues(typeof(LimitType)).Cast<LimitType>().ToList();

				if (MeasurementType == MeasurementType.PIMFinder)
                {
					types.Remove(LimitType.Ripple);
					types.Remove(LimitType.Minimum);
					types.Remove(LimitType.Tolerance);
                }

				return types;
			}
        }

		/// <summary>
		/// A real change is sent as a tracking event named after the new value, then UpdateModel
		/// revalidates, since the Y and Tolerance validators branch on Type.
		/// </summary>
		public LimitType Type
		{
			get => m_type;
			set
			{
                if (Set(ref m_type, value))
                {
					AppResources.Sentry.TrackEvent("Limit.Type." + value.ToString());
					UpdateModel();
				}
			}
		}

        /// <summary>
        /// A new list on each read; these eight are exactly the types GenerateXUnits and
        /// GenerateYUnits handle without throwing.
        /// </summary>
        public List<MeasurementType> MeasurementTypes
        {
            get
			{
				return new List<MeasurementType>()
				{
					MeasurementType.ReturnLoss,
					MeasurementType.CableLoss,
					MeasurementType.DTF,
					MeasurementType.Spectrum,
					MeasurementType.Transmission,
					MeasurementType.PIM,
					MeasurementType.DTP,
					MeasurementType.PIMFinder
				};
			}
        }

		/// <summary>
		/// The old type is kept so UpdateMeasurementType can compare X unit categories; UseXRange
		/// is passed as both old and new, so here only a category change resets the bounds.
		/// </summary>
		public MeasurementType MeasurementType
		{
			get => m_measurementType;
			set
			{
				MeasurementType oldMeasurementType = m_measurementType;
                if (Set(ref m_measurementType, value))
                {
					AppResources.Sentry.TrackEvent("Limit.MeasurementType." + value.ToString());
					UpdateMeasurementType(oldMeasurementType, value, UseXRange, UseXRange);
				}
			}
		}

		public bool IsXAxisRangeSupported
		{
			get => MeasurementType != MeasurementType.PIMFinder;
		}

		public bool IsPimFinder
		{
			get => MeasurementType == MeasurementType.PIMFinder;
		}

		/// <summary>
		/// Brings units, type and X bounds in line with a new measurement type or X-range setting,
		/// then pushes everything to the model. Model.XUnit is set before the X defaults are
		/// converted into it, so the defaults come out in the unit the limit now uses.
		/// </summary>
		private void UpdateMeasurementType(MeasurementType oldMeasurementType, MeasurementType newMeasurementType, bool oldUseXRange, bool newUseXRange)
		{
			// When the range was on, this assignment re-enters the method through the UseXRange
			// setter with the type unchanged and the toggle going from true to false, which sets
			// the bounds to infinities before this call goes on.
			if (newMeasurementType == MeasurementType.PIMFinder)
            {
				UseXRange = false;
			}

			Model.XUnit = GetXUnitFromAppState(newMeasurementType);

			// The YUnit setter checks the old unit against the current type's list, and here the
			// old unit is by this test not in it, so Y keeps its number and is read in the new
			// unit.
			List<Unit> yUnits = GenerateYUnits(newMeasurementType);
			if (!yUnits.Contains(YUnit))
			{
				YUnit = newMeasurementType.GetValueBaseUnit();
			}

			// LimitTypes offers no Ripple for PIMFinder, so such a limit is switched to Maximum,
			// whose setter revalidates.
			if (MeasurementType == MeasurementType.PIMFinder && Type == LimitType.Ripple)
            {
				Type = LimitType.Maximum;
            }

			// Bounds reset only when the X unit category changes or the range switch flips; two
			// types with the same category keep StartX and EndX. Defaults are converted into
			// XUnit, e.g. in MHz the span 54000 to 4100000 Hz becomes 0.054 to 4.1.
			UnitCategory oldMeasurementTypeXUnitCategory = oldMeasurementType.GetDomainBaseUnit().GetCategory();
			UnitCategory newMeasurementTypeXUnitCategory = newMeasurementType.GetDomainBaseUnit().GetCategory();
			if (oldMeasurementTypeXUnitCategory != newMeasurementTypeXUnitCategory || oldUseXRange != newUseXRange)
			{
				if (newUseXRange == false)
				{
					StartX = double.NegativeInfinity;
					EndX = double.PositiveInfinity;
				}
				else
				{
					if (newMeasurementTypeXUnitCategory == UnitCategory.Distance)
					{
						StartX = XUnit.Convert(0, Unit.m);
						EndX = XUnit.Convert(100, Unit.m);
					}
					else if (newMeasurementTypeXUnitCategory == UnitCategory.Frequency)
					{
						StartX = XUnit.Convert(54000, Unit.Hz);
						EndX = XUnit.Convert(4100000, Unit.Hz);
					}
					else if (newMeasurementTypeXUnitCategory == UnitCategory.Time)
					{
						StartX = XUnit.Convert(0, Unit.Nanoseconds);
						EndX = XUnit.Convert(300, Unit.Nanoseconds);
					}
				}
			}

			// XUnit can change above without any setter raising it, so unit bindings are refreshed
			// here; the PIMFinder-dependent properties are refreshed only when PIMFinder is
			// entered or left.
			RaisePropertyChanged("XUnit");
			RaisePropertyChanged("XUnits");
			RaisePropertyChanged("YUnits");

            if (oldMeasurementType == MeasurementType.PIMFinder || newMeasurementType == MeasurementType.PIMFinder)
            {
				RaisePropertyChanged("IsXAxisRangeSupported");
				RaisePropertyChanged("IsPimFinder");
				RaisePropertyChanged("LimitTypes");
			}

			UpdateModel();
		}

		/// <summary>
		/// All four validators run on every edit, because the X checks depend on each other and on
		/// UseXRange, and the Y checks on Type and YUnit. If any fails, the model keeps its last
		/// valid values while this view model shows the edited ones. XUnit and YUnit are not copied
		/// here; they are written to the model where they change.
		/// </summary>
		private void UpdateModel()
		{
			StartXValidator.Validate();
			EndXValidator.Validate();
			YValidator.Validate();
			ToleranceValidator.Validate();

			if (StartXValidator.IsValid
				&& EndXValidator.IsValid
				&& YValidator.IsValid
				&& ToleranceValidator.IsValid)
			{
				// Each write raises the model's event back into OnPropertyChanged, where unchanged
				// values stop in Set; Y goes to both Y1 and Y2, so both ends of the limit share
				// one level.
				Model.Type = Type;
				Model.MeasurementType = MeasurementType;
				Model.X1 = StartX;
				Model.X2 = EndX;
				Model.Y1 = Y;
				Model.Y2 = Y;
				Model.Tolerance = Tolerance;
				Model.Ripple = Ripple;

				Model.AudioMinToneYOffset = AudioMinToneYOffset;
				Model.AudioMaxToneYOffset = AudioMaxToneYOffset;
				Model.AudioSquelchYPosition = AudioSquelchYPosition;
			}
		}

		public Unit XUnit
		{
			get => Model.XUnit;
		}

		/// <summary>
		/// The model is written first, so the Y setter's UpdateModel validates against the new
		/// unit. Y is converted only when both units are in YUnits for the current type and
		/// convertible, and never to or from Dimensionless; otherwise the number stays as it was.
		/// </summary>
		public Unit YUnit
		{
			get => Model.YUnit;
			set
			{
                if (Model.YUnit != value)
                {
					AppResources.Sentry.TrackEvent("Limit.YUnit." + value.ToString());
					Unit oldUnit = YUnit;
					Model.YUnit = value;

					if (YUnits.Contains(oldUnit) && YUnits.Contains(value) && Units.CanConvert(oldUnit, value))
					{
						if (value != Unit.Dimensionless && oldUnit != Unit.Dimensionless)
						{
							Y = value.Convert(Y, oldUnit);
						}

						// Tolerance is not converted, only raised again; the Ripple case raises
						// nothing here.
						if (Type == LimitType.Tolerance || Type == LimitType.Ripple)
						{
							if (Type == LimitType.Tolerance)
                            {
								RaisePropertyChanged("Tolerance");
                            }
						}
					}

					RaisePropertyChanged("YUnit");
					RaisePropertyChanged("DimensionlessYUnit");
					RaisePropertyChanged("DecimalPlaces");
				}
			}
		}

		public Unit DimensionlessYUnit
        {
			get => YUnit == Unit.dBm ? Unit.dB : YUnit;
        }

		/// <summary>
		/// Raised by the YUnit setter together with YUnit, so bindings pick up the new precision.
		/// </summary>
		public int DecimalPlaces
        {
			get => YUnit == Unit.W ? 10 : 6;
        }

		/// <summary>
		/// Returns a new list on each call; any MeasurementType outside these cases throws
		/// InvalidEnumArgumentException.
		/// </summary>
		public static List<Unit> GenerateXUnits(MeasurementType type)
		{
			switch (type)
			{
				case MeasurementType.ReturnLoss:
				case MeasurementType.CableLoss:
				case MeasurementType.Spectrum:
				case MeasurementType.Transmission:
				case MeasurementType.PIM:
					return new List<Unit>()
					{
						Unit.Hz,
						Unit.kHz,
						Unit.MHz,
						Unit.ms,
						Unit.Microseconds,
						Unit.Nanoseconds
					};
				case MeasurementType.PIMFinder:
					return new List<Unit>()
					{
						Unit.ms,
						Unit.Microseconds,
						Unit.Nanoseconds
					};
				case MeasurementType.DTF:
				case MeasurementType.DTP:
					return new List<Unit>()
					{
						Unit.m,
						Unit.ft
					};
				default:
					throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(MeasurementType));
			}
		}

		/// <summary>
		/// UpdateMeasurementType tests the current YUnit against this list and the YUnit setter
		/// tests both old and new units, so a unit added here becomes reachable for conversion
		/// where Units.CanConvert agrees.
		/// </summary>
		public static List<Unit> GenerateYUnits(MeasurementType type)
		{
			switch (type)
			{
				case MeasurementType.PIM:
				case MeasurementType.DTP:
					return new List<Unit>()
					{
						Unit.dBm,
						Unit.Dimensionless
					};
				case MeasurementType.CableLoss:
				case MeasurementType.Transmission:
					return new List<Unit>()
					{
						Unit.dB,
						Unit.Mag
					};
				case MeasurementType.DTF:
				case MeasurementType.ReturnLoss:
					return new List<Unit>()
					{
						Unit.dB,
						Unit.VSWR,
						Unit.Mag
					};
				case MeasurementType.Spectrum:
				case MeasurementType.PIMFinder:
					return new List<Unit>()
					{
						Unit.dBm,
						Unit.W
					};
				default:
					throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(MeasurementType));
			}
		}

		/// <summary>
		/// Both lists are rebuilt on each read, so a binding refreshes only when XUnits or YUnits
		/// is raised, as UpdateMeasurementType does.
		/// </summary>
		public List<Unit> XUnits
		{
			get => GenerateXUnits(MeasurementType);
		}

		public List<Unit> YUnits
		{
			get => GenerateYUnits(MeasurementType);
		}

		public bool IsEnabled
		{
			get => m_isEnabled;
			set => Set(ref m_isEnabled, value);
		}

		public bool IsAvailable
		{
			get => m_isAvailable;
			set => Set(ref m_isAvailable, value);
		}

		public bool IsNew
		{
			get => m_isNew;
			set => Set(ref m_isNew, value);
		}

		public RelayCommand RemoveCommand
		{
			get => m_removeCommand;
			set => Set(ref m_removeCommand, value);
		}

		public event EventHandler EditLimitRequest;

		/// <summary>
		/// Created on first read and reused; executing it only raises EditLimitRequest with this
		/// view model as sender.
		/// </summary>
		public RelayCommand EditCommand
		{
			get => m_editCommand ?? (m_editCommand = new RelayCommand(() =>
			{
				EditLimitRequest?.Invoke(this, EventArgs.Empty);
			}));
		}

		public event EventHandler Selected;

		/// <summary>
		/// Raises Selected on request of the owner; nothing in this class calls it.
		/// </summary>
		public void FireSelected()
		{
			Selected?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Codes passed to emitError by the validators below and turned into text by
		/// GenerateErrorMessages; StopXOutOfRange is the one EndXValidator emits.
		/// </summary>
		[Preserve(AllMembers = true)]
		public enum ValidationError
		{
			StartXOutOfRange,
			StopXOutOfRange,
			StartXandStopXOverlapping,
			InvalidValue,
			VswrOutOfRange
		}

		/// <summary>
		/// Skips every check while UseXRange is false. StartX equal to EndX passes; greater emits
		/// an overlap error, which EndXValidator emits as well, so both fields show it. The span
		/// depends on the type: DTF and DTP 0 to 1000 m, PIMFinder 0 to 300 ns, any other type
		/// 54000 to 4100000 Hz, each converted into XUnit; if XUnit cannot convert to that unit, no
		/// range check runs. Example: in kHz the span is 54 to 4100, so StartX 50 emits
		/// StartXOutOfRange.
		/// </summary>
		public IValidator StartXValidator
		{
			get
			{
				if (m_startXValidator == null)
				{
					m_startXValidator = new LambdaValidator((emitError) =>
					{
						if (UseXRange == false)
                        {
							return;
                        }

						if (StartX > EndX)
						{
							emitError(ValidationError.StartXandStopXOverlapping);
						}

						Range range = null;

                        if (MeasurementType == MeasurementType.DTF 
                            || MeasurementType == MeasurementType.DTP)
						{
							if (XUnit.CanConvert(Unit.m))
							{
								range = new Range(0, Units.Convert(XUnit, 1000, Unit.m));
							}
						}
						else if (MeasurementType == MeasurementType.PIMFinder)
                        {
							if (XUnit.CanConvert(Unit.Nanoseconds))
							{
								range = new Range(0, Units.Convert(XUnit, 300, Unit.Nanoseconds));
							}
						}
						else
						{
							if (XUnit.CanConvert(Unit.Hz))
							{
								range = new Range(Units.Convert(XUnit, 54000, Unit.Hz), Units.Convert(XUnit, 4100000, Unit.Hz));
							}
						}

						if (range != null && !range.Contains(StartX))
						{
							emitError(ValidationError.StartXOutOfRange);
						}
					})
					{ ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors) };
				}

				return m_startXValidator;
			}
		}

		/// <summary>
		/// Same rules as StartXValidator, applied to EndX; the overlap test is the same condition
		/// written from the other side.
		/// </summary>
		public IValidator EndXValidator
		{
			get
			{
				if (m_endXValidator == null)
				{
					m_endXValidator = new LambdaValidator((emitError) =>
					{
						if (UseXRange == false)
						{
							return;
						}

						if (EndX < StartX)
						{
							emitError(ValidationError.StartXandStopXOverlapping);
						}

						Range range = null;

						if (MeasurementType == MeasurementType.DTF 
							|| MeasurementType == MeasurementType.DTP)
						{
							if (XUnit.CanConvert(Unit.m))
							{
								range = new Range(0, Units.Convert(XUnit, 1000, Unit.m));
							}
						}
						else if (MeasurementType == MeasurementType.PIMFinder)
                        {
							if (XUnit.CanConvert(Unit.Nanoseconds))
							{
								range = new Range(0, Units.Convert(XUnit, 300, Unit.Nanoseconds));
							}
						}
						else
						{
							if (XUnit.CanConvert(Unit.Hz))
							{
								range = new Range(Units.Convert(XUnit, 54000, Unit.Hz), Units.Convert(XUnit, 4100000, Unit.Hz));
							}
						}

						if (range != null && !range.Contains(EndX))
						{
							emitError(ValidationError.StopXOutOfRange);
						}
					})
					{ ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors) };
				}

				return m_endXValidator;
			}
		}

		/// <summary>
		/// Minimum, Maximum and Tolerance all need a finite Y and, in VSWR, at least 1, so 0.8
		/// fails; the else-if emits only the first failing rule. Any other Type, Ripple included,
		/// ignores Y and checks Ripple instead.
		/// </summary>
		public IValidator YValidator
		{
			get
			{
				if (m_yValidator == null)
				{
					m_yValidator = new LambdaValidator((emitError) =>
					{
						switch (Type)
						{
							case LimitType.Minimum:
							case LimitType.Maximum:
							{
								if (double.IsNaN(Y) || double.IsInfinity(Y))
								{
									emitError(ValidationError.InvalidValue);
								}
								else if (YUnit == Unit.VSWR && Y < 1)
								{
									emitError(ValidationError.VswrOutOfRange);
								}
								break;
							}
							case LimitType.Tolerance:
							{
								if (double.IsNaN(Y) || double.IsInfinity(Y))
								{
									emitError(ValidationError.InvalidValue);
								}
								else if (YUnit == Unit.VSWR && Y < 1)
								{
									emitError(ValidationError.VswrOutOfRange);
								}
								break;
							}
							default:
							{
								if (double.IsNaN(Ripple) || double.IsInfinity(Ripple) || Ripple <= 0)
								{
									emitError(ValidationError.InvalidValue);
								}
								break;
							}
						}
					})
					{ ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors) };
				}

				return m_yValidator;
			}
		}

		/// <summary>
		/// Only a Tolerance limit is checked: its tolerance must be finite and above zero, so 0
		/// fails; for any other Type nothing is emitted and the validator passes.
		/// </summary>
		public IValidator ToleranceValidator
		{
			get
			{
				if (m_toleranceValidator == null)
				{
					m_toleranceValidator = new LambdaValidator((emitError) =>
					{
						switch (Type)
						{
							case LimitType.Tolerance:
							{
								if (double.IsNaN(Tolerance) || double.IsInfinity(Tolerance) || Tolerance <= 0)
								{
									emitError(ValidationError.InvalidValue);
								}
								break;
							}
						}
					})
					{ ErrorMessageFormatter = (errors) => GenerateErrorMessages(errors) };
				}

				return m_toleranceValidator;
			}
		}

		/// <summary>
		/// Picks the span from the X unit's category, not the measurement type, and builds it
		/// before looking at the errors, so an X unit of another category throws even when only Y
		/// errors are present. Each recognised code adds one localized message in error order;
		/// range messages get the span bounds and the unit's ToString(), e.g. 0 and 1000 for a
		/// limit in metres. Unrecognised codes add nothing.
		/// </summary>
		private IEnumerable<string> GenerateErrorMessages(IEnumerable<object> errors)
		{
			var result = new List<string>();

			var xUnit = XUnit;

			Range range;
			switch (xUnit.GetCategory())
			{
				case UnitCategory.Distance:
					range = new Range(0, Units.Convert(xUnit, 1000, Unit.m));
					break;
				case UnitCategory.Frequency:
					range = new Range(Units.Convert(xUnit, 54000, Unit.Hz), Units.Convert(xUnit, 4100000, Unit.Hz));
					break;
				case UnitCategory.Time:
					range = new Range(0, Units.Convert(xUnit, 300, Unit.Nanoseconds));
					break;
				default:
					throw new Exception($"Unsupported X Unit {xUnit}.");
			}

			foreach (var error in errors)
			{
				if (error.Equals(ValidationError.StartXandStopXOverlapping))
				{
					result.Add(Strings.T("Error_StartXandStopXOverlapping"));
				}
				if (error.Equals(ValidationError.StartXOutOfRange))
				{
					result.Add(Strings.T("Error_StartXOutOfRange", range.Start, range.End, xUnit.ToString()));
				}
				if (error.Equals(ValidationError.StopXOutOfRange))
				{
					result.Add(Strings.T("Error_StopXOutOfRange", range.Start, range.End, xUnit.ToString()));
				}
				if (error.Equals(ValidationError.InvalidValue))
				{
					result.Add(Strings.T("Error_InvalidValue"));
				}
				if (error.Equals(ValidationError.VswrOutOfRange))
				{
					result.Add(Strings.T("Error_VswrOutOfRange"));
				}
			}

			return result;
		}
	}
}
