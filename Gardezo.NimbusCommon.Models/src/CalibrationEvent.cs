/*
 * Record of one calibration of a device: who did it, when, which calibration software and server
 * versions were used, whether it was signed, and optionally which verification and sections it
 * covers.
 */
using Gardezo.PimPalClient;
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class CalibrationEvent
    {
        public int Id { get; set; }
        public string DeviceSerialNumber { get; set; } = null!;
        public string DeviceModel { get; set; } = null!;
        public DateTime Date { get; set; }
        public bool IsSignedCalibration { get; set; }
        public int? PimPalVerificationId { get; set; }
        public string User { get; set; } = null!;
        public string CalibrationSoftware { get; set; } = null!;
        public string CalibrationSoftwareVersion { get; set; } = null!;
        public string ServerVersion { get; set; } = null!;
        public CalibrationSection? SectionsCalibrated { get; set; }
    }
}
