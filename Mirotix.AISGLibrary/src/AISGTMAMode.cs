namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the different available AISG TMA mode values.
    /// </summary>
    public enum AISGTMAMode : byte
    {
        /// <summary>
        /// Normal 'on' operation mode.
        /// </summary>
        Normal = 0x00,

        /// <summary>
        /// Bypass mode.
        /// </summary>
        Bypass = 0x01
    }
}
