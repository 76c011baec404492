namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Clock synchronisation state of two transometers.
    /// </summary>
    public enum TransometerSyncState
    {
        Idle,
        Syncing,
        Synced
    }
}
