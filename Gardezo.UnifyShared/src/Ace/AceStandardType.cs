namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The two kinds of ACE standard.
    /// </summary>
    public enum AceStandardType
    {
        Source,
        Load
    }
}
