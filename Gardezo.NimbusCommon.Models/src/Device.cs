/*
 * Physical device with serial number, model string, manufacture and calibration dates, firmware
 * version, attached documents, organization registrations and purchased features. The Model string
 * is what the extension methods split to find the device series, so it must be set.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.NimbusCommon.Models
{
    public class Device
    {
        public int Id { get; set; }
        public string? SerialNumber { get; set; }

        public string Model { get; set; } = null!;
        public DateTime? ManufactureDate { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public DateTime? CalibrationDue { get; set; }
        public DateTime? CalibrationWarning { get; set; }
        public string? FirmwareVersion { get; set; }

        public List<DeviceDocument> Documents { get; set; } = null!;
        public List<DeviceRegistration> Registrations { get; set; } = null!;
        public List<PurchasedFeature> PurchasedFeatures { get; set; } = null!;

        /// <summary>
        /// Device Type
        /// </summary>
        public int ProductId { get; set; }

        public Product Product { get; set; } = null!;
    }
}
