/*
 * Holds process-wide settings for the core library: folder paths set by the host, a logging flag,
 * and the provider for resources embedded in this assembly. Firmware searches that provider for
 * one image for each listed pair of device type and boot version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Gardezo.CaaCore.IvaProtoMan;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Gardezo.Platform.Resources;

namespace Gardezo.CaaCore
{
    public static class CaaResources
    {
        #region Public Properties

        /// <summary>
        /// These static paths stay unset until the host assigns them. CaaReflectometer writes no
        /// sweep log while LOG_PATH is null or whitespace.
        /// </summary>
        public static string DATA_PATH;        
        public static string LOG_PATH;
        public static string CALIBRATION_PATH;
        public static string CONFIG_OVERRIDE_PATH;

        /// <summary>
        /// {DeviceType, Boot version} => Firmware path and version
        /// </summary>
        public static IReadOnlyDictionary<(DeviceType deviceType, string bootVersion), (string path, System.Version version)> Firmware
        {
            // Builds a new dictionary on every read by searching
            // "<DeviceType>/Firmware/<bootVersion>" and taking the first file found. If any pair
            // has no image, the read throws. The version is parsed from the text between the first
            // and second hyphens of the returned path.
            get
            {
                var firmware = new Dictionary<(DeviceType deviceType, string bootVersion), (string, System.Version)>();
                var types = new[]
                {
                    (DeviceType : DeviceType.Iva, BootVersion : "iVA-0727"),
                    (DeviceType : DeviceType.Iwa, BootVersion : "iWA-0140"),
                };
                foreach (var (deviceType, bootVersion) in types)
                {
                    var path = ResourceProvider.GetFiles(Path.Combine(deviceType.ToString(), "Firmware", bootVersion)).FirstOrDefault();
                    if (string.IsNullOrEmpty(path))
                    {
                        throw new System.Exception($"Firmware image for {deviceType} (boot version {bootVersion}) not found.");
                    }
                    var version = FirmwareInfo.ParseIvaVersion(path.Split('-')[1]);
                    firmware.Add((deviceType, bootVersion), (path, version));
                }
                return firmware;
            }
        }

        public static bool INCLUDE_FOWARD_POWER_IN_LOGS = false;

        #endregion

        #region Embedded Resources

        /// <summary>
        /// Replacing this field changes where Firmware looks for its images.
        /// </summary>
        public static IResourceProvider ResourceProvider = new EmbeddedResourceProvider(typeof(CaaResources).Assembly, "Gardezo.CaaCore");

        #endregion
    }
}
