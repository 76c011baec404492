/*
 * Describes a swept step: each transmitter's sweep range and the receive ranges, all in kHz.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimBackEnd.Production.Reports;

public class PimModeModel : ReportItemModel
{
    public Range Tx1SweepRange_kHz { get; set; }
    public Range Tx2SweepRange_kHz { get; set; }
    public List<Range> RxRanges_kHz { get; set; }
}
