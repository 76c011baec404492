namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Role of an instrument in an RF clock synchronisation.
    /// </summary>
    public enum SyncRole
    {
        Transmitter,
        Receiver
    }
}
