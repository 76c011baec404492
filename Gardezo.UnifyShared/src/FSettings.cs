namespace Gardezo.UnifyShared
{
    /// <summary>
    /// Flags the app holds while it runs.
    /// </summary>
    public static class FSettings
    {
        /// <summary>
        /// Whether the product last added to a trace's product list came through the API.
        /// </summary>
        public static bool IsApiProduct { get; set; }
    }
}
