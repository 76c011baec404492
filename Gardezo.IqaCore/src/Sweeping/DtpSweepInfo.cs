/*
 * Carries one numbered sweep together with the receiver infos and power readings gathered for it.
 */
namespace Gardezo.IqaCore.Sweeping;
using System.Collections.Generic;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;

internal class DtpSweepInfo : CoreEvent
{

    // Constructor
    public DtpSweepInfo(int sweepNumber, DtpSweep dtpSweep)
    {
        SweepNumber = sweepNumber;
        DtpSweep = dtpSweep;
        // Both lists start empty. The properties are get-only, but the lists stay mutable, so
        // callers append results after construction.
        RtfInfos = new List<RtfCore.ReceiverInfo>();
        IqaPowers = new List<double>();
    }

    // Properties
    public int SweepNumber { get; }
    public DtpSweep DtpSweep { get; }
    public List<RtfCore.ReceiverInfo> RtfInfos { get; }
    public List<double> IqaPowers { get; }
}
