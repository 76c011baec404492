namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// Whether a feature is open to the signed-in account.
    /// </summary>
    public enum FeatureLockStatus
    {
        Lockless,
        Unlocked,
        Locked
    }
}
