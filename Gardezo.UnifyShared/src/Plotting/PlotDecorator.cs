/*
 * Manages the annotations that draw limit and power measurement results on one plot model. Binding
 * a result creates the decoration that matches its definition type, registers its stackable labels
 * and attaches its annotations to the plot. It also watches the definition's Type, so a type
 * change unbinds the result and binds it again. Unbinding reverses each step. Decorations read the
 * shared colours, display units, setpoints and axis keys from this object and call InvalidatePlot
 * after each change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using OxyPlot;
using OxyPlot.Annotations;

namespace Gardezo.UnifyShared.Plotting;
public class PlotDecorator : IDisposable
{
	public OxyColor PassColorSolid { get; set; }
	public OxyColor FailColorSolid { get; set; }
	public OxyColor PassColorTransparent { get; set; }
	public OxyColor FailColorTransparent { get; set; }
	public OxyColor PassColorHCSolid { get; set; }
	public OxyColor FailColorHCSolid { get; set; }
	public OxyColor PassColorHCTransparent { get; set; }
	public OxyColor FailColorHCTransparent { get; set; }
	public OxyColor LimitValidColorSolid { get; set; }
	public OxyColor LimitInvalidColorSolid { get; set; }
	public OxyColor LimitValidColorTransparent { get; set; }
	public OxyColor LimitInvalidColorTransparent { get; set; }

	private Dictionary<LimitResult, Decoration> LimitDecorations { get; set; }
	private Dictionary<PowerMeasurementResult, Decoration> PowerDecorations { get; set; }

	public PlotDecorator(PlotModel plotModel, string xAxisKey, string yAxisKey)
	{
		// Each transparent variant reuses its solid colour with a fixed alpha, so a shaded region
		// and its label share the same RGB.
		PassColorSolid = OxyColor.FromUInt32(0xFF6CB042);
		FailColorSolid = OxyColor.FromUInt32(0xFFCC0000);
		PassColorTransparent = OxyColor.FromAColor(0x32, PassColorSolid);
		FailColorTransparent = OxyColor.FromAColor(0x32, FailColorSolid);

		PassColorHCSolid = OxyColor.FromUInt32(0xFF4CFF00);
		FailColorHCSolid = OxyColor.FromUInt32(0xFFF60000);
		PassColorHCTransparent = OxyColor.FromAColor(0x5A, PassColorHCSolid);
		FailColorHCTransparent = OxyColor.FromAColor(0x5A, FailColorHCSolid);

		LimitValidColorSolid = OxyColor.FromUInt32(0xFF3DB7E4);
		LimitInvalidColorSolid = OxyColor.FromUInt32(0xFF990000);
		LimitValidColorTransparent = OxyColor.FromAColor(0x32, LimitValidColorSolid);
		LimitInvalidColorTransparent = OxyColor.FromAColor(0x32, LimitInvalidColorSolid);

		// The dictionaries must exist before XAxisKey and YAxisKey are set below, because those
		// setters walk every decoration.
		PlotModel = plotModel;
		LimitDecorations = new Dictionary<LimitResult, Decoration>();
		PowerDecorations = new Dictionary<PowerMeasurementResult, Decoration>();

		m_limitListStacker = new AnnotationStacker();
		m_powerListStacker = new AnnotationStacker();

		XAxisKey = xAxisKey;
		YAxisKey = yAxisKey;

		XDisplayUnit = Unit.kHz;
		YDisplayUnit = Unit.dBc;
		DecimalPrecision = 5;
		// This builds "0.00000", five decimal places to match DecimalPrecision; the two properties
		// are independent, so changing one does not update the other.
		NumberFormat = $"0.{new string('0', 5)}";
	}

	public void Dispose()
	{
		// Only the plot model is released; InvalidatePlot then finds it null and does nothing.
		PlotModel = null;
	}

	public PlotModel PlotModel { get; private set;}
	public void InvalidatePlot()
	{
		// Redraw requests go through the main thread dispatcher.
		AppResources.MainThreadDispatcher.Invoke(new Action(()=>
			{
				try
				{
					// Passing false re-renders without updating series data; if the model was
					// disposed, its view is detached instead.
					PlotModel?.InvalidatePlot(false);
				}
				catch (ObjectDisposedException)
				{
					((IPlotModel)PlotModel)?.AttachPlotView(null);
				}
			}));
	}

	public string XAxisKey
	{
		get { return m_xAxisKey; }
		set
		{
			// Setting the key retargets every existing limit and power annotation, so all
			// decorations stay on the named axis.
			m_xAxisKey = value;
			foreach (var decoration in LimitDecorations.Values)
			{
				foreach (var ann in decoration.Annotations)
				{
					ann.XAxisKey = value;
				}
			}
			foreach (var decoration in PowerDecorations.Values)
			{
				foreach (var ann in decoration.Annotations)
				{
					ann.XAxisKey = value;
				}
			}
		}
	}
	private string m_xAxisKey;

	/// <summary>
	/// Decorations read this unit each time they reposition, so a change shows after the next
	/// property change or RedrawDecorations.
	/// </summary>
	public Unit XDisplayUnit { get; set; }

	public string YAxisKey
	{
		get { return m_yAxisKey; }
		set
		{
			m_yAxisKey = value;
			foreach (var decoration in LimitDecorations.Values)
			{
				foreach (var ann in decoration.Annotations)
				{
					ann.YAxisKey = value;
				}
			}
			foreach (var decoration in PowerDecorations.Values)
			{
				foreach (var ann in decoration.Annotations)
				{
					ann.YAxisKey = value;
				}
			}
		}
	}
	private string m_yAxisKey;

	public Unit YDisplayUnit { get; set; }

	/// <summary>
	/// The setpoints are passed to the display-unit conversions of limit bounds and power ranges.
	/// </summary>
	public double? PowerSetpoint1_dBm { get; set; }
	public double? PowerSetpoint2_dBm { get; set; }

	public uint DecimalPrecision { get; set; }
	public string NumberFormat { get; set; }

	/// <summary>
	/// Replays position-related property names through each decoration's stored handler so bounds
	/// are recomputed with the current units and setpoints; a handler ignores names it has no case
	/// for.
	/// </summary>
	public void RedrawDecorations()
	{
		foreach (var dec in LimitDecorations.Values)
		{
			dec.LimitChangeHandler(null, new PropertyChangedEventArgs(nameof(Limit.X1)));
			dec.LimitChangeHandler(null, new PropertyChangedEventArgs(nameof(Limit.Y1)));
			dec.LimitChangeHandler(null, new PropertyChangedEventArgs(nameof(Limit.Ripple)));
		}

		foreach (var dec in PowerDecorations.Values)
		{
			dec.LimitChangeHandler(null, new PropertyChangedEventArgs(nameof(PowerMeasurement.Range_kHz)));
			dec.LimitChangeHandler(null, new PropertyChangedEventArgs(nameof(PowerMeasurement.Type)));
		}
	}

	/// <summary>
	/// A new read-only list is built on each access, limit annotations first, then power
	/// annotations.
	/// </summary>
	public ReadOnlyCollection<Annotation> AllAnnotations => LimitDecorations.Values.SelectMany((dec => dec.Annotations))
		.Concat(PowerDecorations.Values.SelectMany((dec => dec.Annotations))).ToList().AsReadOnly();


	public void BindPowerMeasurementResult(PowerMeasurementResult powerResult)
	{
		// A result that is already bound is ignored, so binding twice adds no second decoration.
		if (PowerDecorations.ContainsKey(powerResult))
			return;

		Decoration decoration = null;
		switch (powerResult.Definition.Type)
		{
			case PowerMeasurementType.CW:
			case PowerMeasurementType.Modulated:
				decoration = new PowerMeasurementDecoration(this, powerResult);
				break;

			default:
				// Only CW and Modulated measurements have a decoration; any other type throws.
				throw new InvalidEnumArgumentException("powerResult.Definition.Type", ((int) powerResult.Definition.Type), typeof(PowerMeasurementType));
		}

		foreach (var ann in decoration.Annotations)
		{
			if (!(ann is StackableAnnotation stackableAnnotation))
				continue;
			// Power labels are added to the power stacker and removed from it on
			// unbind.
			m_powerListStacker.Add(stackableAnnotation);
		}

		// On a Type change the result is unbound and bound again, which builds a decoration for
		// the new type and a fresh handler like this one.
		PropertyChangedEventHandler TypeChangeHandler = ((o, e) =>
			{
				switch (e.PropertyName)
				{
					case nameof(PowerMeasurement.Type):
						UnbindPowerMeasurementResult(powerResult);
						BindPowerMeasurementResult(powerResult);
						break;
				}
			} );
		powerResult.Definition.PropertyChanged += TypeChangeHandler;
		// The handler is stored on the decoration so unbinding can detach this exact delegate.
		decoration.TypeChangeHandler = TypeChangeHandler;

		decoration.BindToPlotModel(PlotModel, XAxisKey, YAxisKey);
		PowerDecorations.Add(powerResult, decoration);
		InvalidatePlot();
	}

	public void UnbindPowerMeasurementResult(PowerMeasurementResult powerResult)
	{
		if (!PowerDecorations.ContainsKey(powerResult))
			return;

		var decoration = PowerDecorations[powerResult];

		// Every handler the decoration holds is detached from the result and its definition before
		// the annotations leave the plot.
		powerResult.PropertyChanged -= decoration.ResultChangeHandler;
		powerResult.Definition.PropertyChanged -= decoration.LimitChangeHandler;
		powerResult.Definition.PropertyChanged -= decoration.TypeChangeHandler;
		decoration.UnbindFromPlotModel(PlotModel);

		foreach (var ann in decoration.Annotations)
		{
			if (!(ann is StackableAnnotation stackableAnnotation))
				continue;
			m_powerListStacker.Remove(stackableAnnotation);
		}
		PowerDecorations.Remove(powerResult);
		InvalidatePlot();
	}

	public void BindLimitResult(LimitResult limitResult)
	{
		if (LimitDecorations.ContainsKey(limitResult))
			return;

		Decoration decoration = null;
		// Maximum, Minimum, Tolerance and Ripple each map to their own decoration class; any other
		// type throws.
		switch (limitResult.Definition.Type)
		{
			case LimitType.Maximum:
				decoration = new MaximumLimitDecoration(this, limitResult);
				break;

			case LimitType.Minimum:
				decoration = new MinimumLimitDecoration(this, limitResult);
				break;

			case LimitType.Tolerance:
				decoration = new ToleranceLimitDecoration(this, limitResult);
				break;

			case LimitType.Ripple:
				decoration = new RippleLimitDecoration(this, limitResult);
				break;

			default:
				throw new InvalidEnumArgumentException("limitResult.Definition.Type", ((int) limitResult.Definition.Type), typeof(LimitType));
		}

		foreach (var ann in decoration.Annotations)
		{
			if (!(ann is StackableAnnotation stackableAnnotation))
				continue;
			m_limitListStacker.Add(stackableAnnotation);
		}

		PropertyChangedEventHandler TypeChangeHandler = ((o, e) =>
			{
				switch (e.PropertyName)
				{
					case nameof(Limit.Type):
						UnbindLimitResult(limitResult);
						BindLimitResult(limitResult);
						break;
				}
			} );
		limitResult.Definition.PropertyChanged += TypeChangeHandler;
		decoration.TypeChangeHandler = TypeChangeHandler;

		decoration.BindToPlotModel(PlotModel, XAxisKey, YAxisKey);
		LimitDecorations.Add(limitResult, decoration);
		InvalidatePlot();
	}

	public void UnbindLimitResult(LimitResult limitResult)
	{
		if (!LimitDecorations.ContainsKey(limitResult))
			return;

		var decoration = LimitDecorations[limitResult];

        limitResult.PropertyChanged -= decoration.ResultChangeHandler;
		limitResult.Definition.PropertyChanged -= decoration.LimitChangeHandler;
		limitResult.Definition.PropertyChanged -= decoration.TypeChangeHandler;
		// Limit unbinding also detaches the decoration's handler from the app's experimental
		// settings.
		AppResources.ConfigurationManager.AppState.ExperimentalSettings.PropertyChanged -= decoration.ExperimentalSettingsChangeHandler;
		decoration.UnbindFromPlotModel(PlotModel);

		foreach (var ann in decoration.Annotations)
		{
			if (!(ann is StackableAnnotation stackableAnnotation))
				continue;
			m_limitListStacker.Remove(stackableAnnotation);
		}
		LimitDecorations.Remove(limitResult);
		InvalidatePlot();
	}

	/// <summary>
	/// Limit and power labels are registered with separate stackers.
	/// </summary>
	private AnnotationStacker m_limitListStacker;
	private AnnotationStacker m_powerListStacker;
}
