/*
 * Describes a fixed-frequency step whose PIM is traced over time.
 */
namespace Gardezo.BpimBackEnd.Production.Reports;

public class TimeModeModel : ReportItemModel
{
    public double Tx1Freq_kHz { get; set; }
    public double Tx2Freq_kHz { get; set; }
    public double RxFreq_kHz { get; set; }
}
