/*
 * Describes one connected instrument: its type, model and serial number, connection type and port,
 * state, calibration dates and status, charging flag, firmware version, battery and UnitOnTime_s.
 * Among the value-typed fields, only the port and the calibration fields may be null.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class Device
    {
        public InstrumentType InstrumentType { get; set; }
        public string InstrumentModel { get; set; }
        public string SerialNumber { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public DeviceState State { get; set; }
        public int? Port { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public DateTime? CalibrationDueDate { get; set; }
        public CalStatus? CalibrationStatus { get; set; }
        public bool Charging { get; set; }
        public string FirmwareVersion { get; set; }
        public Battery Battery { get; set; }
        public int UnitOnTime_s { get; set; }
    }
}
