/*
 * Describes one calibration: its id, the device serial numbers it covers, its status, date and
 * type, and its sweeps.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    public class Calibration
    {
        public string Id { get; set; }
        public IList<string> DeviceSerialNumbers { get; set; }
        public CalStatus? Status { get; set; }
        public DateTime? Date { get; set; }
        public CalibrationType? Type { get; set; }
        public IList<CalibrationSweep> Sweeps { get; set; }
    }
}
