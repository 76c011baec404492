namespace Gardezo.RTFCore
{
    /// <summary>
    /// Describes the communication interface utilized by RTF.
    /// </summary>
    public enum RTFCommMode : byte
    {
        RTFUSB,
        RTFPDP
    }
}
