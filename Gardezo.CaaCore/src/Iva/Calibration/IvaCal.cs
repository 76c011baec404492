namespace Gardezo.CaaCore.Iva.Calibration
{
    /// <summary>
    /// Receiver calibration sets of an iVA factory calibration.
    /// </summary>
    public enum IvaCal
    {
        ReceiveLowPower,
        ReceiveHighPower,
        ReturnLoss
    }
}
