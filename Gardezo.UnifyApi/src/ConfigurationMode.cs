namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Configuration mode.
    /// </summary>
    public enum ConfigurationMode
    {
        /// <summary>
        /// Replace the entire configuration any further modifications.
        /// </summary>
        Recycle,

        /// <summary>
        /// Modify the current configuration with the incoming new test.
        /// </summary>
        Modify,

        /// <summary>
        /// Create a new configuration with the incoming new test.
        /// </summary>
        Create,
    }
}
