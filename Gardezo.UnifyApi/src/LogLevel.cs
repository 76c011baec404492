namespace Gardezo.UnifyApi
{
    /// <summary>
    /// RPC framework log levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// No logging.
        /// </summary>
        Off,

        /// <summary>
        /// Only log errors.
        /// </summary>
        Error,

        /// <summary>
        /// Log errors and basic information.
        /// </summary>
        Info,

        /// <summary>
        /// Log errors, info, and debug information.
        /// </summary>
        Debug,
    }
}
