namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// How the instrument handles its link.
    /// </summary>
    public enum CommunicationMode
    {
        Standard,
        Passthrough,
        iWRAPUpdate,
        iWRAPEcho,
        BtLeEcho
    }
}
