namespace Gardezo.McpUsb
{
    /// <summary>
    /// Set the mode of parity.  When set to odd, even, mark, or space
    /// The application shall also only read and write 7 bits.  The MCP driver
    /// appends a parity check and validates it upon read.
    /// </summary>
    public enum McpParity : byte
    {
        /// <summary>
        /// No parity
        /// </summary>
        McpParityNone = 0,

        /// <summary>
        /// Odd parity
        /// </summary>
        McpParityOdd = 1,

        /// <summary>
        /// Even parity
        /// </summary>
        McpParityEven = 2,

        /// <summary>
        /// Mark parity
        /// </summary>
        McpParityMark = 3,

        /// <summary>
        /// Space parity
        /// </summary>
        McpParitySpace = 4
    }
}
