namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// A device's connection state. The order matters: states below Connecting may start a
    /// connection, Connecting and above are (being) connected.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Failed,
        Disconnecting,
        Connecting,
        Connected
    }
}
