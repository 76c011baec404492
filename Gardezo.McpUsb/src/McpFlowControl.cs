namespace Gardezo.McpUsb
{
    /// <summary>
    /// MCP flow control values to govern how data flow is handled.
    /// </summary>
    public enum McpFlowControl : ushort
    {
        /// <summary>
        /// No flow control
        /// </summary>
        McpFlowNone = 0x0000,

        /// <summary>
        /// Request To Send / Clear To Send
        /// </summary>
        McpFlowRtsCts = 0x0100,

        /// <summary>
        /// Data Terminal Ready / Data Set Ready
        /// </summary>
        McpFlowDtrDsr = 0x0200,

        /// <summary>
        /// Xon / Xoff
        /// </summary>
        McpFlowXonXoff = 0x0400
    }
}
