namespace Gardezo.McpUsb
{
    /// <summary>
    /// Number of stop bits.
    /// </summary>
    public enum McpStopBits : byte
    {
        /// <summary>
        /// Stop bits == 1
        /// </summary>
        McpStopBits1 = 0,
        
        /// <summary>
        /// Stop bits == 2
        /// </summary>
        McpStopBits2 = 2
    }
}
