namespace Gardezo.CaaCommon
{
    /// <summary>
    /// Hardware state an analyser is put in for a measurement or calibration. The protocol of
    /// each analyser carries the subset it supports. ReceiveHighPower, ReceiveLowPower and
    /// Transmitter are the names the instrument and its calibration use for the protocol's
    /// ReceiveHigh, ReceiveLow and Transmit states.
    /// </summary>
    public enum InstrumentState
    {
        Idle,
        Init,
        Standby,
        ReturnLoss,
        ReturnLossCal,
        ReceiveHigh,
        ReceiveLow,
        ReceiveHighPower = ReceiveHigh,
        ReceiveLowPower = ReceiveLow,
        Transmit,
        Transmitter = Transmit,
        Receiver,
        Transometer,
        TransferLoss,
        Transmission,
        OverPowerCal,
        IFFilterAlignment,
        Load,
        FactoryCalPort,
        PhaseDetectorCal,
        BandwidthCal,
        LoopbackCalibration,
        SourceAndReceiver,
        SourceAndReceiverPreamp,
        Spectrum,
        DualPort,
        SimpleRemote,
        AuxInput1,
        AuxInput2,
        Port3Absolute,
        Port4Absolute,
        Port5Absolute,
        Port6Absolute,
        xr_100,
        xrt_1a
    }
}
