namespace Gardezo.McpUsb
{
    /// <summary>
    /// Enumeration of Mpc2221.BitMode values used to set the mode.
    /// </summary>
    public enum McpBitMode : byte
    {
        /// <summary>
        /// Reset
        /// </summary>
        McpBitModeReset = 0x00,

        /// <summary>
        /// Asynchronous bit-bang
        /// </summary>
        McpBitModeAsyncBitbang = 0x01,

        /// <summary>
        /// MPSSE
        /// </summary>
        McpBitModeMpsse = 0x02,

        /// <summary>
        /// Synchronous bit-bang
        /// </summary>
        McpBitModeSyncBitbang = 0x04,

        /// <summary>
        /// MCU host bus emulation
        /// </summary>
        McpBitModeMcuHost = 0x08,

        /// <summary>
        /// Fast opto-isolated serial
        /// </summary>
        McpBitModeFastSerial = 0x10,

        /// <summary>
        /// CBUS bit-bang
        /// </summary>
        McpBitModeCbusBitbang = 0x20,

        /// <summary>
        /// Sync FIFO
        /// </summary>
        McpBitModeSyncFifo = 0x40
    }
}
