/*
 * Enumerates fourteen test kinds, from PIM through DRX.
 */
namespace Gardezo.Report.Version2
{
    public enum TestType
    {
        PIM,
        SweptPIM,
        Rx,
        RTF,
        RL,
        DTF,
        Tx,
        CableLoss,
        DTP,
        PIMFinder,
        VSWR,
        VSWRLoss,
        DTX,
        DRX
    }
}
