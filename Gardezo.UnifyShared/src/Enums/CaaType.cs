namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The cable and antenna analyser kinds.
    /// </summary>
    public enum CaaType
    {
        NONE,
        IVA,
        IWA
    }
}
