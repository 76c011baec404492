namespace Gardezo.CaaCommon
{
    /// <summary>
    /// Connection state of an analyser. The order matters: every state after Connecting counts as
    /// connected (Caa.IsConnected), every state before it as not connected.
    /// </summary>
    public enum CaaState
    {
        Disconnected,
        Off,
        Failed,
        Connecting,
        Connected,
        On,
        Started,
        Preparing,
        LoadingCalibration,
        Calibrating,
        Uncalibrated,
        ConfigurationError,
        Incompatible,
        VersionMismatch,
        ProtocolMismatch,
        FwRequiresUpgrade,
        NewFirmwareAvailable,
        UpgradeFirmware,
        AuthenticateTemporaryCal,
        Updating,
        Ready,
        Disconnecting
    }
}
