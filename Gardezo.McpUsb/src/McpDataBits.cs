namespace Gardezo.McpUsb
{
    /// <summary>
    /// Number of bits per of data.
    /// </summary>
    public enum McpDataBits : byte
    {
        /// <summary>
        /// Bits == 8
        /// </summary>
        McpBits8 = 8,

        /// <summary>
        /// Bits == 7
        /// </summary>
        McpBits7 = 7
    }
}
