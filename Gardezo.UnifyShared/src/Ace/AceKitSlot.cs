namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The four standards of an ACE kit; None where a step uses no standard.
    /// </summary>
    public enum AceKitSlot
    {
        None,
        Source1,
        Source2,
        Load1,
        Load2
    }
}
