/*
 * Carries what one test step puts into the report: instrument, ports, band, powers, threshold,
 * pass state, peak point and raw traces. ReportPrinter reads it to draw plots and add results, and
 * handles only PimModeModel and TimeModeModel; any other subclass makes it throw
 * NotImplementedException.
 */
using System.Collections.Generic;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimBackEnd.Production.Reports;

public abstract class ReportItemModel
{
    public InstrumentModel Instrument { get; set; }
    public int StepNumber { get; set; } // 1-based
    public Product Product { get; set; }
    public int TxPortNumber { get; set; } // 1-based
    public int RxPortNumber { get; set; } // 1-based
    public string Band { get; set; }
    public double? PowerSetpoint { get; set; } // null means max power
    public double? Tx1Power_dBm { get; set; }
    public double? Tx2Power_dBm { get; set; }
    /// <summary>
    /// Kept in dBm; ReportPrinter converts it to the PIM unit for the red plot line but passes it
    /// unconverted to the result.
    /// </summary>
    public double PimThreshold_dBm { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// When false, the step is still added, but with a null plot model and null plot data.
    /// </summary>
    public bool CreatePlot { get; set; }
    public bool? Pass { get; set; }
    /// <summary>
    /// For swept steps X is divided by KHZ_PER_MHZ when plotted, for time steps it is used
    /// unchanged; Y is converted from dBm.
    /// </summary>
    public MeasurementPoint Peak { get; set; }

    /// <summary>
    /// Each inner list becomes one plot line and one TraceData; points may arrive unsorted or with
    /// repeated X, since the printer sorts them and drops repeats.
    /// </summary>
    public List<List<MeasurementPoint>> MeasurementPoints { get; set; }
}
