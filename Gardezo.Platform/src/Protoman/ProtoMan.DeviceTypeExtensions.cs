/*
 * Maps each DeviceType value to the label shown for it; Ipa covers two device names under one
 * label.
 */
using System;

namespace Gardezo.Platform.ProtoMan
{
    public static class DeviceTypeExtensions
    {
        public static string DisplayName(this DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Unknown:
                    return "Unknown";
                case DeviceType.Ipa:
                    return "iPA/iTA";
                case DeviceType.Iva:
                    return "iVA";
                case DeviceType.Iwa:
                    return "iWA";
                case DeviceType.Rtf:
                    return "RTF";
                case DeviceType.Iqa:
                    return "iQA";
                default:
                    // Any value without a case throws, including integers cast to DeviceType, so a
                    // new enum member needs a label here.
                    throw new NotImplementedException($"Unsupported device type {deviceType}.");
            }
        }
    }
}
