namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// How the running version compares with the last one run.
    /// </summary>
    public enum VersionChange
    {
        New,
        Unchanged,
        Upgrade,
        Downgrade
    }
}
