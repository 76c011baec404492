/*
 * Maps each DeviceType to the name shown to users. Any value without an arm throws
 * NotImplementedException instead of returning a fallback.
 */
namespace Gardezo.Platform.Protoman
{
    public static class DeviceTypeExtensions
    {
        public static string DisplayName(this DeviceType deviceType) => deviceType switch
        {
            DeviceType.Unknown => "Unknown",
            DeviceType.Ipa => "iPA/iTA",
            DeviceType.Iva => "iVA",
            DeviceType.Iwa => "iWA",
            DeviceType.Rtf => "RTF",
            DeviceType.Iqa => "iQA",
            _ => throw new NotImplementedException($"Unsupported device type {deviceType}."),
        };
    }
}
