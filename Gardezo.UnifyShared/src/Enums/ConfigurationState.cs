namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// How a trace, channel or mode's configuration stands.
    /// </summary>
    public enum ConfigurationState
    {
        Good,
        Warning,
        Error,
        FeatureLockError
    }
}
